// Test fixture: a marked class in an assembly that only the disk scan finds. Its step records into
// the list that the test put into AppContext, so the test reads it without loading this assembly.
using Mirinex.StartupSequenceRunner;

[InitStartupSequence]
public static class DiskSteps
{
    [StartupSequence(85)]
    public static void Disk() => (AppContext.GetData("Mirinex.Tests.Ran") as List<string>)?.Add("Disk");
}

// Runs the startup sequence of this program; "--disk" adds marked classes from assemblies on disk.
using Mirinex.StartupSequenceRunner;

await Main.CallStartupSequenceMethodsAsync(args.Contains("--disk"));

[InitStartupSequence]
static class Startup
{
    [StartupSequence(StartupSequenceAttribute.HighPriority)]
    static void ReadSettings() => Console.WriteLine("1. settings read");

    [StartupSequence(50, "Opening the cache")]
    static async Task OpenCache()
    {
        await Task.Delay(100);
        Console.WriteLine("2. cache opened");
    }

    [StartupSequence(StartupSequenceAttribute.LowPriority)]
    static ValueTask SayReady()
    {
        Console.WriteLine("3. ready");
        return ValueTask.CompletedTask;
    }
}

/*
 * Checks run order, awaiting, logging, error handling and cancellation, reading the names in
 * Steps.Ran and the captured console output. Parallel tests are turned off because the steps'
 * static state and Console.Out are shared by the whole process.
 */
using System.Globalization;
using System.Text.RegularExpressions;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Mirinex.StartupSequenceRunner.Tests;

public class RunnerTests
{
    /// <summary>
    /// This is the expected order by descending priority. Failing steps, TakesParameters and
    /// unmarked methods never record a name.
    /// </summary>
    private static readonly string[] AllSteps =
        ["Sync", "Named", "Delayed", "ValueTask", "ValueTaskOfT", "Awaitable", "Cancels", "Last"];

    /// <summary>
    /// xUnit builds a new instance for each test, so each one starts with an empty Ran, a failing
    /// ThrowsSync and no cancellation.
    /// </summary>
    public RunnerTests()
    {
        Steps.Ran.Clear();
        Steps.FailSync = true;
        Steps.CancelSource = null;
    }

    private static async Task<string> RunCapturingLog(Func<Task> run)
    {
        var console = Console.Out;
        var log = new StringWriter();
        Console.SetOut(log);
        // Console.Out is restored even when the run throws.
        try { await run(); }
        finally { Console.SetOut(console); }
        return log.ToString();
    }

    [Fact]
    public async Task LoadedAssemblies_RunEachMarkedStepOnceByPriority()
    {
        await Main.CallStartupSequenceMethodsAsync(false);

        Assert.Equal(AllSteps, Steps.Ran);
    }

    [Fact]
    public async Task AsyncSteps_AreAwaitedAndTimed()
    {
        var log = await RunCapturingLog(() => Main.CallStartupSequenceMethodsAsync(false));

        // Reads the seconds logged for Delayed, which waits 200 ms; the value is parsed with the
        // current culture, so a comma separator also matches.
        var seconds = Regex.Match(log, @"Done \S*Delayed""?\(\) in ([\d.,]+) s").Groups[1].Value;
        Assert.True(double.Parse(seconds, CultureInfo.CurrentCulture) >= 0.15, log);
    }

    [Fact]
    public async Task TextToLog_IsLoggedWhenTheStepStarts()
    {
        var log = await RunCapturingLog(() => Main.CallStartupSequenceMethodsAsync(false));

        // The step's text must appear, followed on the next line by the entry that Sync is
        // executing.
        Assert.Matches(@"Opening the cache\s+.*Executing \S*Sync", log);
    }

    [Fact]
    public async Task ContinueOnError_LogsAndSkipsFailingSteps()
    {
        var log = await RunCapturingLog(() => Main.CallStartupSequenceMethodsAsync(false, continueOnError: true));

        Assert.Contains("Failure: sync step failed", log);
        Assert.Contains("Failure: async step failed", log);
        Assert.Matches(@"error \S*TakesParameters""?\(\)", log);
        Assert.Equal(AllSteps, Steps.Ran);
    }

    [Fact]
    public async Task StopOnError_EndsTheRunWithTheStepsException()
    {
        var sync = await Assert.ThrowsAsync<InvalidOperationException>(() => Main.CallStartupSequenceMethodsAsync(false, continueOnError: false));
        Assert.Same(Steps.SyncError, sync.InnerException);
        // ThrowsSync stops the run, so only the six steps above it record.
        Assert.Equal(AllSteps[..6], Steps.Ran);

        Steps.FailSync = false;
        var fromTask = await Assert.ThrowsAsync<InvalidOperationException>(() => Main.CallStartupSequenceMethodsAsync(false, continueOnError: false));
        Assert.Same(Steps.AsyncError, fromTask.InnerException);
        // With FailSync off, ThrowsAsync fails next, before Cancels can run.
        Assert.DoesNotContain("Cancels", Steps.Ran);
    }

    [Fact]
    public async Task UnloadedAssembliesOnDisk_AreFoundLoadedAndRunInPriorityOrder()
    {
        AppContext.SetData("Mirinex.Tests.Ran", Steps.Ran);
        try
        {
            await Main.CallStartupSequenceMethodsAsync(false);
            Assert.Equal(AllSteps, Steps.Ran);

            Steps.Ran.Clear();
            await Main.CallStartupSequenceMethodsAsync(true);
            // Disk, at priority 85, falls between Named (90) and Delayed (80).
            Assert.Equal(["Sync", "Named", "Disk", .. AllSteps[2..]], Steps.Ran);
        }
        finally
        {
            // The fixture assembly stays loaded, so later runs call Disk again, but without this
            // data it records nothing.
            AppContext.SetData("Mirinex.Tests.Ran", null);
        }
    }

    [Fact]
    public async Task CancelledToken_StopsBeforeTheNextStep()
    {
        Steps.CancelSource = new CancellationTokenSource();

        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => Main.CallStartupSequenceMethodsAsync(false, true, Steps.CancelSource.Token));

        // Cancels records itself after cancelling, and Last never runs even with continueOnError
        // true.
        Assert.Equal(AllSteps[..7], Steps.Ran);
    }
}

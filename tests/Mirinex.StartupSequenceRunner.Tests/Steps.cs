// The one set of marked steps: the runner scans every loaded assembly, so these run in every call.
using System.Runtime.CompilerServices;

namespace Mirinex.StartupSequenceRunner.Tests;

[InitStartupSequence]
public static class Steps
{
    /// <summary>
    /// Each step adds its name here when it runs; DiskSteps also reaches this list through
    /// AppContext.
    /// </summary>
    public static readonly List<string> Ran = new();
    /// <summary>
    /// These fixed instances let tests assert that the runner's exception wraps exactly them.
    /// </summary>
    public static readonly FormatException SyncError = new("sync step failed");
    public static readonly TimeoutException AsyncError = new("async step failed");
    public static bool FailSync;
    public static CancellationTokenSource? CancelSource;

    /// <summary>
    /// Priority 100 is the highest, so this step runs first.
    /// </summary>
    [StartupSequence(100, "Opening the cache")]
    public static void Sync() => Ran.Add("Sync");

    /// <summary>
    /// The constructor gives 10, but the expected order places this step second, so Priority 90
    /// applies.
    /// </summary>
    [StartupSequence(10, Priority = 90)]
    public static void Named() => Ran.Add("Named");

    [StartupSequence(80)]
    public static async Task Delayed()
    {
        await Task.Delay(200);
        Ran.Add("Delayed");
    }

    /// <summary>
    /// This ties at 70 with ValueTaskOfT and is expected to run first; it records "ValueTask".
    /// </summary>
    [StartupSequence(70)]
    public static async ValueTask ValueTaskStep()
    {
        await Task.Delay(20);
        Ran.Add("ValueTask");
    }

    [StartupSequence(70)]
    public static async ValueTask<int> ValueTaskOfT()
    {
        await Task.Delay(20);
        Ran.Add("ValueTaskOfT");
        return 2;
    }

    /// <summary>
    /// Returns an awaitable that is not a Task; the name is added after the 20 ms delay.
    /// </summary>
    [StartupSequence(60)]
    public static ConfiguredTaskAwaitable Awaitable() => Task.Delay(20).ContinueWith(_ => Ran.Add("Awaitable")).ConfigureAwait(false);

    [StartupSequence(50)]
    public static void ThrowsSync()
    {
        if (FailSync) throw SyncError;
    }

    /// <summary>
    /// Task.Yield makes the exception surface through the returned task rather than during the
    /// call.
    /// </summary>
    [StartupSequence(48)]
    public static async Task ThrowsAsync()
    {
        await Task.Yield();
        throw AsyncError;
    }

    /// <summary>
    /// This step takes a parameter, so it is logged as an error and never records.
    /// </summary>
    [StartupSequence(45)]
    public static void TakesParameters(int value) => Ran.Add("TakesParameters");

    [StartupSequence(40)]
    public static void Cancels()
    {
        CancelSource?.Cancel();
        Ran.Add("Cancels");
    }

    /// <summary>
    /// Uses the default priority and runs after Cancels at 40.
    /// </summary>
    [StartupSequence]
    public static void Last() => Ran.Add("Last");

    public static void NotMarked() => Ran.Add("NotMarked");
}

/// <summary>
/// Its method never appears in Ran, despite priority 100, because the class lacks
/// InitStartupSequence.
/// </summary>
public static class UnmarkedClass
{
    [StartupSequence(100)]
    public static void MarkedInUnmarkedClass() => Steps.Ran.Add("MarkedInUnmarkedClass");
}

/*
 * Stand-in for the maker's Mirinex.DT library, which no registry serves. It holds only the members
 * that src/ calls, over System.Diagnostics.Stopwatch.
 */
using System.Diagnostics;

namespace Mirinex.DT
{
    /// <summary>
    /// Stopwatch that reports the elapsed time in milliseconds with fractions.
    /// </summary>
    public class StopWatchEx
    {
        private readonly Stopwatch _watch = new();

        public void Start() => _watch.Start();
        public void Stop() => _watch.Stop();

        /// <summary>
        /// Elapsed time in milliseconds.
        /// </summary>
        public double ExactElapsedMiliseconds => _watch.Elapsed.TotalMilliseconds;
    }
}

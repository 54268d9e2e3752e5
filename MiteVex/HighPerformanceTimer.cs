using System.Diagnostics;

namespace MiteVex
{
    /// <summary>
    /// Wraps the system's high-resolution counter (Stopwatch's). Divide a difference of CurrentTime values by
    /// Frequency to get seconds: 30000 ticks at a frequency of 10,000,000 is 3 ms.
    /// </summary>
    internal static class HighPerformanceTimer
    {
        private static readonly long freq;

        static HighPerformanceTimer()
        {
            // The frequency is read once, because it stays fixed while the system is running.
            freq = Stopwatch.Frequency;
        }

        /// <summary>
        /// Current value of the counter in system ticks.
        /// </summary>
        public static long CurrentTime
        {
            get
            {
                return Stopwatch.GetTimestamp();
            }
        }

        /// <summary>
        /// Return the frequency, in ticks per second, of the high-resolution performance counter.
        /// </summary>
        public static long Frequency
        {
            get { return freq; }
        }
    }
}

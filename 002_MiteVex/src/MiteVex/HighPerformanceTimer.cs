using System.ComponentModel;
using System.Runtime.InteropServices;

namespace MiteVex
{
    /// <summary>
    /// Wraps the Windows performance counter. Divide a difference of CurrentTime values by
    /// Frequency to get seconds: 30000 ticks at a frequency of 10,000,000 is 3 ms.
    /// </summary>
    internal static class HighPerformanceTimer
    {
        private static readonly long freq;

        static HighPerformanceTimer()
        {
            // The frequency is read once, because it stays fixed while the system is running.
            // Failure here makes any use of the class throw a type initialization error.
            if (!QueryPerformanceFrequency(out freq))
            {
                throw new Win32Exception("High performance timer is not supported");
            }
        }

        /// <summary>
        /// Current value of the counter in system ticks.
        /// </summary>
        public static long CurrentTime
        {
            get
            {
                QueryPerformanceCounter(out var tick);
                return tick;
            }
        }

        /// <summary>
        /// Return the frequency, in ticks per second, of the high-resolution performance counter.
        /// </summary>
        public static long Frequency
        {
            get { return freq; }
        }


        [DllImport("kernel32.dll", EntryPoint = "QueryPerformanceCounter")]
        private static extern bool QueryPerformanceCounter(out long lpPerformanceCount);

        [DllImport("kernel32.dll", EntryPoint = "QueryPerformanceFrequency")]
        private static extern bool QueryPerformanceFrequency(out long lpFrequency);
    }
}

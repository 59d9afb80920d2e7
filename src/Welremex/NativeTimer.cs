/*
 * Adds up Stopwatch ticks across Start and Stop pairs. Start and Stop ignore repeated calls, while
 * Restart zeroes the total and runs again.
 */
using System.Diagnostics;

namespace Welremex
{
    // Stopwatch over the high-resolution timestamp.
    public struct NativeTimer
    {
        private long start;
        private long elapsed;
        private bool running;

        public static long GetTimeStamp() => Stopwatch.GetTimestamp();

        /// <summary>
        /// Converts ticks to milliseconds, e.g. 5,000,000 ticks at a 10 MHz frequency give 500 ms.
        /// </summary>
        public static double MillisecondsSince(long timeStamp, long start) => (timeStamp - start) * 1000.0 / Stopwatch.Frequency;

        public void Start()
        {
            if (!running)
            {
                start = GetTimeStamp();
                running = true;
            }
        }

        public void Stop()
        {
            if (running)
            {
                elapsed += GetTimeStamp() - start;
                running = false;
            }
        }

        public void Restart()
        {
            elapsed = 0;
            start = GetTimeStamp();
            running = true;
        }
    }
}

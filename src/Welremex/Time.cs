/*
 * Measures time from a stopwatch started when this class is initialized, and snapshots it once per
 * update into the "ThisFrame" fields so code in the same frame reads one consistent value.
 * SetThisFrame runs at update start with order -1000; it records the last frame's length, shifts
 * the millisecond snapshots, and warns about frames over one second.
 */
using System;
using System.Diagnostics;

namespace Welremex
{
    [ModLoader.ModManager]
    public static class Time
    {
        /// <summary>
        /// Every "since start" property reads this stopwatch, so they all count from class
        /// initialization, not from world load.
        /// </summary>
        private static readonly Stopwatch startTimer = Stopwatch.StartNew();
        public static double SecondsSinceStartDoubleThisFrame = 0.0;
        public static long MillisecondsSinceStartThisFrame = 0L;
        public static long MillisecondsSinceStartPreviousFrame = 0L;
        public static double SecondsLastFrame = 0.0;
        public static bool WasBeforeWorldLoad = true;

        public static string FullTimeStamp()
        {
            string text = DateTime.Now.ToString("yyyy-MM-dd_HH-mm-ss");
            return text;
        }

        public static long MillisecondsSinceStart
        {
            get
            {
                return startTimer.ElapsedMilliseconds;
            }
        }

        public static double SecondsSinceStartDouble
        {
            get
            {
                return startTimer.Elapsed.TotalSeconds;
            }
        }

        public static int SecondsSinceStartInt
        {
            get
            {
                return (int)startTimer.Elapsed.TotalSeconds;
            }
        }

        public static long TicksSinceStart
        {
            get
            {
                return startTimer.Elapsed.Ticks;
            }
        }

        public static int FrameLengthMS
        {
            get
            {
                // Difference of the two snapshots, e.g. 1516 - 1500 gives 16; after only one
                // update the previous value is still 0, so the result is the whole first snapshot.
                return (int)(MillisecondsSinceStartThisFrame - MillisecondsSinceStartPreviousFrame);
            }
        }

        [ModLoader.ModCallback(ModLoader.EModCallbackType.OnUpdateStart, "welremex.server.setsecondsthisframe", -1000f)]
        [ModLoader.ModDocumentationAttribute("Updates the 'ThisFrame' fields from Welremex.Time")]
        private static void SetThisFrame()
        {
            double secondsSinceStartDouble = SecondsSinceStartDouble;
            // Zero means no earlier snapshot exists, so a nominal 0.02 is used instead of the full
            // time since start.
            if (SecondsLastFrame == 0)
            {
                SecondsLastFrame = 0.02;
            }
            else
            {
                SecondsLastFrame = secondsSinceStartDouble - SecondsSinceStartDoubleThisFrame;
            }
            SecondsSinceStartDoubleThisFrame = secondsSinceStartDouble;
            MillisecondsSinceStartPreviousFrame = MillisecondsSinceStartThisFrame;
            MillisecondsSinceStartThisFrame = MillisecondsSinceStart;

            // E.g. snapshots 10.0 then 11.5 give 1.5, which is over the limit; only the first such
            // frame seen once a world name is set is exempt from the warning.
            if (SecondsLastFrame > 1)
            {
                // Prevents warnings about the first long frames or the loading stage.
                if (Time.WasBeforeWorldLoad && ServerManager.WorldName != null)
                    Time.WasBeforeWorldLoad = false;
                else
                    Log.WriteWarning(string.Format("Frame took {0}", SecondsLastFrame));
            }
        }
    }
}

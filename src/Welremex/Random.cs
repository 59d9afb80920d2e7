/*
 * Forwards to System.Random.Shared, one instance used by all threads. The float and double ranges
 * scale a [0, 1) sample, e.g. 0.25 in [2, 6) gives 3.
 */
namespace Welremex
{
    // Thread-safe shared random numbers; upper bounds are exclusive for ints.
    public static class Random
    {
        public static int Next(int max) => System.Random.Shared.Next(max);

        public static int Next(int min, int max) => System.Random.Shared.Next(min, max);

        public static float NextFloat(float min, float max) => min + System.Random.Shared.NextSingle() * (max - min);

        public static double NextDouble() => System.Random.Shared.NextDouble();

        public static double NextDouble(double min, double max) => min + System.Random.Shared.NextDouble() * (max - min);
    }
}

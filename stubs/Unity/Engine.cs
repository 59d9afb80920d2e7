// Stands in for the Unity engine's runtime state, attributes and profiling hooks, holding only what the server calls.
using System;

namespace UnityEngine
{
    // Engine-held frame values; the server's own loop advances and honours them.
    public static class Time
    {
        public static int frameCount;
        public static float timeScale = 1f;
    }

    public static class Application
    {
        public static int targetFrameRate = -1;
    }

    public static class Random
    {
        public static float Range(float minInclusive, float maxInclusive) => minInclusive + (float)System.Random.Shared.NextDouble() * (maxInclusive - minInclusive);
    }

    public static class Debug
    {
    }

    [AttributeUsage(AttributeTargets.Field)]
    public class RangeAttribute : Attribute
    {
        public readonly float min;
        public readonly float max;

        public RangeAttribute(float min, float max)
        {
            this.min = min;
            this.max = max;
        }
    }
}

namespace UnityEngine.Scripting
{
    [AttributeUsage(AttributeTargets.All)]
    public class PreserveAttribute : Attribute
    {
    }
}

namespace UnityEngine.Profiling
{
    public class CustomSampler
    {
        public static CustomSampler Create(string name) => new CustomSampler();
    }

    // No engine heap here: every figure reads zero.
    public static class Profiler
    {
        public static long GetMonoUsedSizeLong() => 0;
        public static long GetMonoHeapSizeLong() => 0;
        public static long GetTotalAllocatedMemoryLong() => 0;
        public static long GetTotalReservedMemoryLong() => 0;
    }
}

namespace Unity.Profiling
{
    public readonly struct ProfilerMarker
    {
        public ProfilerMarker(string name)
        {
        }
    }
}

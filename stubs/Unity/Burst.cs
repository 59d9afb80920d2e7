// Stands in for the Unity engine's Burst compiler and AOT attributes, holding only what the server calls.
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace Unity.Burst
{
    public enum OptimizeFor
    {
        Performance = 1,
    }

    public enum FloatMode
    {
        Fast = 3,
    }

    // Code runs as plain .NET here; the attribute does nothing.
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Struct | AttributeTargets.Method)]
    public class BurstCompileAttribute : Attribute
    {
        public OptimizeFor OptimizeFor { get; set; }
        public FloatMode FloatMode { get; set; }
    }

    [AttributeUsage(AttributeTargets.Parameter | AttributeTargets.Field | AttributeTargets.ReturnValue)]
    public class NoAliasAttribute : Attribute
    {
    }

    // A native function pointer; Invoke gives back the delegate behind it.
    public readonly struct FunctionPointer<T>
    {
        private readonly IntPtr _ptr;

        public FunctionPointer(IntPtr ptr)
        {
            _ptr = ptr;
        }

        public bool IsCreated => _ptr != IntPtr.Zero;

        public T Invoke => Marshal.GetDelegateForFunctionPointer<T>(_ptr);
    }

    public static class BurstCompiler
    {
        private static readonly List<Delegate> kept = new List<Delegate>();

        public static FunctionPointer<T> CompileFunctionPointer<T>(T delegateMethod) where T : class
        {
            var d = (Delegate)(object)delegateMethod;
            lock (kept)
            {
                kept.Add(d);
            }
            // Nothing is compiled to native code here: the pointer leads to a thunk for the
            // managed delegate, and kept holds that delegate so the collector cannot free it.
            return new FunctionPointer<T>(Marshal.GetFunctionPointerForDelegate(d));
        }
    }
}

namespace Unity.Burst.CompilerServices
{
    public static class Hint
    {
        public static bool Likely(bool condition) => condition;

        public static bool Unlikely(bool condition) => condition;
    }

    [AttributeUsage(AttributeTargets.Parameter | AttributeTargets.ReturnValue)]
    public class AssumeRangeAttribute : Attribute
    {
        public AssumeRangeAttribute(long min, long max)
        {
        }

        public AssumeRangeAttribute(ulong min, ulong max)
        {
        }
    }
}

namespace AOT
{
    [AttributeUsage(AttributeTargets.Method)]
    public class MonoPInvokeCallbackAttribute : Attribute
    {
        public MonoPInvokeCallbackAttribute(Type type)
        {
        }
    }
}

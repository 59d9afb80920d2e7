/*
 * Keeps a delegate alive with a GCHandle and exposes a Burst FunctionPointer built from
 * Marshal.GetFunctionPointerForDelegate. The pointer is usable only while the handle is held.
 * Dispose frees the handle and clears Pointer.
 */
using System;
using System.Runtime.InteropServices;
using Unity.Burst;

namespace Welremex.Jobs
{
    // Pins a delegate and hands out a function pointer to it until disposed.
    public sealed class FunctionPointerHelper<TDelegate> : IDisposable where TDelegate : Delegate
    {
        private GCHandle handle;

        public FunctionPointer<TDelegate> Pointer { get; private set; }

        public FunctionPointerHelper(TDelegate function)
        {
            handle = GCHandle.Alloc(function);
            Pointer = new FunctionPointer<TDelegate>(Marshal.GetFunctionPointerForDelegate(function));
        }

        public void Dispose()
        {
            if (handle.IsAllocated)
            {
                handle.Free();
            }
            Pointer = default;
        }
    }
}

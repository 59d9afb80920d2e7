/*
 * Bulk copies of unmanaged items between managed arrays, UnsafeNativeArray and NativeArray, each
 * done as one raw MemCpy of SizeOf<T> times itemCount bytes. Only the start indexes of managed
 * arrays are checked by the runtime, so callers must keep every range inside both buffers.
 */
using System.Collections.Concurrent;
using System.Runtime.CompilerServices;
using Unity.Burst.CompilerServices;
using Unity.Collections;
using Unity.Collections.LowLevel.Unsafe;

namespace Welremex.Collections.Native
{
    public static class UnsafeNativeArrayUtility
    {
        public static unsafe void Copy<T, TAlloc>(T[] source, int sourceIndex,
            UnsafeNativeArray<T, TAlloc> goal, int goalIndex,
            int itemCount)
            where T : unmanaged
            where TAlloc : struct, IUnsafeAllocator
        {

            // Pinning the array keeps the collector from moving it during the raw copy; indexing
            // the start element throws if sourceIndex is outside the array, even when itemCount is
            // zero.
            fixed (T* arrayPointer = &source[sourceIndex])
            {
                void* dst = UnsafeUtility.AddressOf<T>(ref goal.GetRef(goalIndex));
                // Byte count, e.g. an 8-byte T with itemCount 10 copies 80 bytes.
                long count = UnsafeUtility.SizeOf<T>() * itemCount;
                UnsafeUtility.MemCpy(dst, arrayPointer, count);
            }
        }

        public static unsafe void Copy<T, TAlloc>(UnsafeNativeArray<T, TAlloc> source, int sourceIndex,
            T[] goal, int goalIndex,
            int itemCount)
            where T : unmanaged
            where TAlloc : struct, IUnsafeAllocator
        {

            // Pinned for the same reason as above; an out-of-range goalIndex throws here before
            // any byte is written.
            fixed (T* arrayPointer = &goal[goalIndex])
            {
                void* dst = arrayPointer;
                void* src = UnsafeUtility.AddressOf<T>(ref source.GetRef(sourceIndex));
                long count = UnsafeUtility.SizeOf<T>() * itemCount;
                UnsafeUtility.MemCpy(dst, src, count);
            }
        }

        public static unsafe void Copy<T, TAllocA, TAllocB>(UnsafeNativeArray<T, TAllocA> source, int sourceIndex,
            UnsafeNativeArray<T, TAllocB> goal, int goalIndex,
            int itemCount)
            where T : unmanaged
            where TAllocA : struct, IUnsafeAllocator
            where TAllocB : struct, IUnsafeAllocator
        {

            // Both ends are addressed by element index, so the two allocator types never matter to
            // the copy.
            void* dst = UnsafeUtility.AddressOf<T>(ref goal.GetRef(goalIndex));
            void* src = UnsafeUtility.AddressOf<T>(ref source.GetRef(sourceIndex));
            long count = UnsafeUtility.SizeOf<T>() * itemCount;
            UnsafeUtility.MemCpy(dst, src, count);
        }

        public static unsafe void Copy<T, TAlloc>(UnsafeNativeArray<T, TAlloc> source, int sourceIndex,
            NativeArray<T> goal, int goalIndex,
            int itemCount)
            where T : unmanaged
            where TAlloc : struct, IUnsafeAllocator
        {

            // Wraps the NativeArray's own buffer with its length so the native-to-native overload
            // can write straight into it.
            var goalCast = new UnsafeNativeArray<T, UnsafeDummyAllocator>((T*)NativeArrayUnsafeUtility.GetUnsafePtr<T>(goal), goal.Length);
            Copy(source, sourceIndex, goalCast, goalIndex, itemCount);
        }
    }
}

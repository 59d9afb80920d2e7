/*
 * Holds a raw pointer to one or more unmanaged T values, with allocation and release done by the
 * static members of the TAlloc type. The counted constructor sizes and optionally zeroes the
 * block, and the other constructors either fill one slot with a value or adopt an existing
 * pointer. GetRef and GetPointer reach the first element. Dispose returns the block through TAlloc
 * and nulls this copy's field.
 */
using System;
using System.Runtime.CompilerServices;
using Unity.Collections;
using Unity.Collections.LowLevel.Unsafe;

namespace Welremex.Collections.Native
{
    /// <summary>
    /// A pointer to one or more T in memory from TAlloc. Copies share the memory; dispose one of them.
    /// </summary>
    public unsafe struct UnsafeReference<T, TAlloc> : IDisposable
        where T : unmanaged
        where TAlloc : struct, IUnsafeAllocator
    {
        /// <summary>
        /// Null until a constructor allocates or adopts memory; Dispose sets it back to null, which
        /// is what IsAllocated reports.
        /// </summary>
        private T* pointer;

        /// <summary>
        /// Allocates without clearing because the value overwrites the slot straight away.
        /// </summary>
        public UnsafeReference(T value) : this(1, NativeArrayOptions.UninitializedMemory)
        {
            *this.pointer = value;
        }

        public UnsafeReference(NativeArrayOptions options) : this(1, options) { }

        public UnsafeReference(int count, NativeArrayOptions options)
        {
            // A count below 1 still reserves one element, e.g. count 0 with a 4-byte T gives 4
            // bytes; the long multiply keeps large counts from overflowing int.
            long size = (long)UnsafeUtility.SizeOf<T>() * (count < 1 ? 1 : count);
            // Always requests 16-byte alignment, whatever the size of T.
            this.pointer = (T*)TAlloc.Allocate(size, 16);
            if (options == NativeArrayOptions.ClearMemory)
            {
                UnsafeUtility.MemClear(this.pointer, size);
            }
        }

        /// <summary>
        /// The pointer is stored as is, and Dispose will pass it to TAlloc.Free, so it should come
        /// from the same allocator.
        /// </summary>
        public UnsafeReference(T* existing)
        {
            this.pointer = existing;
        }

        public bool IsAllocated
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get => this.pointer != null;
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public ref T GetRef()
        {
            // Dereferences without a null check, so the reference must be allocated.
            return ref *this.pointer;
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public T* GetPointer()
        {
            return this.pointer;
        }

        public void Dispose()
        {
            // The null check makes a second Dispose on the same copy do nothing.
            if (this.pointer != null)
            {
                TAlloc.Free(this.pointer);
                this.pointer = null;
            }
        }
    }
}

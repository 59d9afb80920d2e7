using System;
using System.Runtime.CompilerServices;
using Unity.Burst.CompilerServices;
using Unity.Collections;
using Unity.Collections.LowLevel.Unsafe;
using Unsafe = System.Runtime.CompilerServices.Unsafe;

namespace Welremex.Collections.Native
{
    /// <summary>
    /// Simple mirror of NativeArray but lets you provide custom allocators.<br />
    /// NB: OOM errors cannot be caught by C# try/catch
    /// </summary>
    /// <typeparam name="T">the type of item being stored</typeparam>
    public unsafe partial struct UnsafeNativeArray<T, TAlloc> : IDisposable
        where T : unmanaged
        where TAlloc : struct, IUnsafeAllocator
    {
        private UnsafeReference<T, TAlloc> pointer;
        private int length;

        public UnsafeNativeArray(int length, NativeArrayOptions clearOptions)
        {
            this.pointer = new UnsafeReference<T, TAlloc>(length, clearOptions);
            this.length = length;
        }

        /// <summary>
        /// This wraps memory that was allocated elsewhere. Length is taken on trust and is never
        /// checked against the real size of the block.
        /// </summary>
        public UnsafeNativeArray(T* existingArray, int length)
        {
            this.pointer = new UnsafeReference<T, TAlloc>(existingArray);
            this.length = length;
        }

        //copies the array given to a new one
        public UnsafeNativeArray(T[] existingItems, int length = -1)
        {
            // A negative length means the whole managed array is used. A length larger than
            // existingItems.Length throws on the managed read partway through the copy, after the
            // block has already been allocated.
            if (length < 0)
            {
                length = existingItems.Length;
            }
            this.pointer = new UnsafeReference<T, TAlloc>(length, NativeArrayOptions.UninitializedMemory);
            this.length = length;

            for (int i = 0; i < length; i++)
                this.GetRef(i) = existingItems[i];
        }

        /// <summary>
        /// Will copy all of the provided array's data to the newly created one, with optional changing of the allocator.
        /// </summary>
        public static UnsafeNativeArray<T, TAlloc> CreateCopyFrom<TAllocExisting>(UnsafeNativeArray<T, TAllocExisting> existingArray, int startIndex, int itemCount)
            where TAllocExisting : struct, IUnsafeAllocator
        {
            // The new array is left uninitialized because CopyTo fills all itemCount slots
            // straight away.
            var arr = new UnsafeNativeArray<T, TAlloc>(itemCount, NativeArrayOptions.UninitializedMemory);
            existingArray.CopyTo<TAlloc>(arr, startIndex, itemCount, 0);
            return arr;
        }

        /// <summary>
        /// Gets the number of elements of the passed allocated memory,
        /// or the number of elements passed in the constructor for a manually defined block.
        /// </summary>
        public int Length
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            [return: AssumeRange(0, int.MaxValue)]
            get
            {
                return this.length;
            }
        }

        /// <summary>
        /// Convenience-method to track whether the underlying pointer has been allocated
        /// </summary>
        public bool IsAllocated
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get
            {
                return this.pointer.IsAllocated;
            }
        }

        /// <summary>
        /// Gets a reference to the element index provided.
        /// </summary>
        public T this[[AssumeRange(0, int.MaxValue)] int index]
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get => this.pointer.GetPointer()[index];
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            set => this.pointer.GetPointer()[index] = value;
        }

        /// <summary>
        /// Gets a reference to the element index provided.
        /// </summary>
        public T this[[AssumeRange(0, int.MaxValue)] long index]
        {
            // The byte offset is computed by hand as index * sizeof(T) and added to the address,
            // rather than by indexing the pointer with a long.
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get => *(T*)((nint)this.pointer.GetPointer() + (nint)(index * sizeof(T)));
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            set => *(T*)((nint)this.pointer.GetPointer() + (nint)(index * sizeof(T))) = value;
        }

        /// <summary>
        /// Gets a reference to the element index provided.
        /// </summary>
        public T this[[AssumeRange(0UL, int.MaxValue)] uint index]
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get => *(T*)((nint)this.pointer.GetPointer() + (nint)(index * sizeof(T)));
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            set => *(T*)((nint)this.pointer.GetPointer() + (nint)(index * sizeof(T))) = value;
        }

        /// <summary>
        /// Gets a reference to the element index provided.
        /// </summary>
        public T this[[AssumeRange(0UL, int.MaxValue)] ulong index]
        {
            // The ulong index is cast to long before it is scaled by sizeof(T), so the offset
            // arithmetic is done as signed 64-bit.
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get => *(T*)((nuint)(nint)this.pointer.GetPointer() + (nuint)((long)index * sizeof(T)));
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            set => *(T*)((nuint)(nint)this.pointer.GetPointer() + (nuint)((long)index * sizeof(T))) = value;
        }

        public int BinarySearch<TComp>(ref T val)
            where TComp: IUnsafeComparer<T>
        {
            return this.BinarySearch<TComp>(0, this.Length, ref val);
        }

        public int BinarySearch<TComp>(int count, ref T val)
            where TComp : IUnsafeComparer<T>
        {
            return this.BinarySearch<TComp>(0, count, ref val);
        }

        public int BinarySearch<TComp>(int start, int count, ref T val)
            where TComp : IUnsafeComparer<T>
        {
            // The search covers only the elements from start through start + count - 1, and those
            // elements must already be sorted under TComp.
            return UnsafeNativeHelper.BinarySearch<T, TComp>(pointer.GetPointer(), start, count, ref val);
        }

        /// <summary>
        /// Valid only as long as the pointer has not been freed.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public BorrowedNativeArray BorrowNativeArray()
        {
            return this.BorrowNativeArray(this.Length);
        }

        /// <summary>
        /// Valid only as long as the pointer has not been freed.
        /// </summary>
        public BorrowedNativeArray BorrowNativeArray(int length)
        {
            return new BorrowedNativeArray()
            {
                Array = NativeArrayUnsafeUtility.ConvertExistingDataToNativeArray<T>((void*)this.pointer.GetPointer(), length, Allocator.None),
            };
        }

        /// <summary>
        /// Valid only as long as the pointer has not been freed.
        /// </summary>
        public BorrowedNativeSlice BorrowNativeSlice(int start, int count)
        {
            return new BorrowedNativeSlice()
            {
                Slice = NativeSliceUnsafeUtility.ConvertExistingDataToNativeSlice<T>((void*)(this.pointer.GetPointer() + start), UnsafeUtility.SizeOf<T>(), count),
            };
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public T* GetPointer()
        {
            return this.pointer.GetPointer();
        }

        public void Clear()
        {
            // The byte size is SizeOf<T>() * Length, worked out in int, so it overflows for blocks
            // of 2 GiB or more.
            UnsafeUtility.MemClear(
                (void*)this.pointer.GetPointer(),
                UnsafeUtility.SizeOf<T>() * Length
            );
        }

        public void Clear(int start, int count)
        {
            UnsafeUtility.MemClear(
                (void*)(this.pointer.GetPointer() + start),
                UnsafeUtility.SizeOf<T>() * count
            );
        }

        public void SortUnstable<TComp>(int start, int count, TComp comparer)
            where TComp : IUnsafeComparer<T>
        {
            // The sort is done in place and is not stable: elements that compare equal may end up
            // in any order.
            UnsafeNativeHelper.QuickSort<T, TComp>(this.pointer.GetPointer(), comparer, start, count);
        }
        
        /// <summary>
        /// Shifts the given items left.
        /// </summary>
        /// <param name="distance">the distance to shift the items left</param>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void ShiftLeft(int itemIndex, int itemCount, int distance)
        {
            // MemMove is used because the source and destination overlap whenever distance is less
            // than itemCount. The caller must keep itemIndex - distance at zero or above; no check
            // is made here.
            UnsafeUtility.MemMove(
                (void*)(this.pointer.GetPointer() + itemIndex - distance),
                (void*)(this.pointer.GetPointer() + itemIndex),
                UnsafeUtility.SizeOf<T>() * itemCount
            );
        }
        /// <summary>
        /// Shifts the given items right.
        /// </summary>
        /// <param name="distance">the distance to shift the items right</param>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void ShiftRight(int itemIndex, int itemCount, int distance)
        {
            // The caller must keep itemIndex + distance + itemCount within Length, since nothing
            // here grows or checks the block.
            UnsafeUtility.MemMove(
                (void*)(this.pointer.GetPointer() + itemIndex + distance),
                (void*)(this.pointer.GetPointer() + itemIndex),
                UnsafeUtility.SizeOf<T>() * itemCount
            );
        }

        public void CopyTo<TAllocOther>(UnsafeNativeArray<T, TAllocOther> goal)
            where TAllocOther : struct, IUnsafeAllocator
        {
            this.CopyTo<TAllocOther>(goal, 0, Length, 0);
        }

        //copies from the literal memory block of this object
        public void CopyTo<TAllocOther>(UnsafeNativeArray<T, TAllocOther> goal, int startIndex, int itemCount, int goalIndex)
            where TAllocOther : struct, IUnsafeAllocator
        {
            int sizeofT = UnsafeUtility.SizeOf<T>();

            // Only the raw bytes are copied, with no length check on either side, and both arrays
            // may use different allocators. The ranges must not overlap; ShiftLeft and ShiftRight
            // exist for moving data within one array.
            UnsafeUtility.MemCpy(
                (void*)((byte*)(goal.pointer.GetPointer()) + (sizeofT * goalIndex)),
                (void*)((byte*)this.pointer.GetPointer() + (sizeofT * startIndex)),
               sizeofT * itemCount
            );
        }

        /// <summary>Casts a <seealso cref="UnsafeNativeArray{T, TAlloc}"/> into <seealso cref="Span{T}"/>.</summary>
        /// <returns>Span representation</returns>
        public Span<U> AsSpan<U>()
            where U: unmanaged
        {
            return AsSpan<U>(0, length);
        }

        /// <summary>Casts a <seealso cref="UnsafeNativeArray{T, TAlloc}"/> into <seealso cref="Span{T}"/>.</summary>
        /// <returns>Span representation</returns>
        public Span<T> AsSpan()
        {
            return AsSpan(0, length);
        }

        /// <summary>Casts a <seealso cref="UnsafeNativeArray{T, TAlloc}"/> into <seealso cref="ReadOnlySpan{T}"/>.</summary>
        /// <returns>Span representation</returns>
        public ReadOnlySpan<U> AsReadOnlySpan<U>()
            where U : unmanaged
        {
            return AsReadOnlySpan<U>(0, length);
        }

        /// <summary>Casts a <seealso cref="UnsafeNativeArray{T, TAlloc}"/> into <seealso cref="ReadOnlySpan{T}"/>.</summary>
        /// <returns>Span representation</returns>
        public ReadOnlySpan<T> AsReadOnlySpan()
        {
            return AsReadOnlySpan(0, length);
        }

        /// <summary>
        /// <typeparamref name="U"/> is the type of the new <seealso cref="Span{T}"/>.
        /// </summary>
        /// <param name="tStart">the item index in the given array to begin the span at</param>
        /// <param name="tCount">the item count of the given array to resolve with the new span of type <typeparamref name="U"/></param>
        /// <returns>Span representation</returns>
        public Span<U> AsSpan<U>(int tStart, int tCount) 
            where U: unmanaged
        {
            int sizeTypeT = UnsafeUtility.SizeOf<T>();
            int sizeTypeU = UnsafeUtility.SizeOf<U>();

            int finalCount;
            // The ratio is found with integer division, so the count is exact only when one size
            // is a multiple of the other. For example, 10 items of 8 bytes viewed as 4-byte U give
            // 20 elements, while 10 items of 4 bytes viewed as 8-byte U give 5.
            if (sizeTypeT > sizeTypeU)
            {
                int diff = sizeTypeT / sizeTypeU;
                finalCount = tCount * diff;
            }
            else if (sizeTypeT < sizeTypeU)
            {
                // When U is larger, any leftover T items that cannot make up a whole U are
                // dropped; for example, a tCount of 3 with a ratio of 2 gives 1.
                finalCount = (int)((long)tCount * sizeTypeT / sizeTypeU);
            }
            else
            {
                finalCount = tCount;
            }

            // Unlike AsSpan(start, count), there is no early return when the count is zero, so
            // GetRef(tStart) is still evaluated.
            return new Span<U>(UnsafeUtility.AddressOf<T>(ref this.GetRef(tStart)), finalCount);
        }

        /// <summary>
        /// Returns a span where the index and count are at the type of <seealso cref="T"/>
        /// </summary>
        /// <param name="start">the t index as the start of the span</param>
        /// <param name="count">the t count of the span</param>
        /// <returns></returns>
        public Span<T> AsSpan(int start, int count)
        {
            // Returning the empty span here means GetRef(start) is never evaluated, so an empty
            // request also works when start equals Length.
            if (count == 0)
            {
                return Span<T>.Empty;
            }
            return new Span<T>(UnsafeUtility.AddressOf<T>(ref this.GetRef(start)), count);
        }

        /// <summary>
        /// <typeparamref name="U"/> is the type of the new <seealso cref="ReadOnlySpan{T}"/>.
        /// </summary>
        /// <param name="tStart">the item index in the given array to begin the span at</param>
        /// <param name="tCount">the item count of the given array to resolve with the new span of type <typeparamref name="U"/></param>
        /// <returns>Span representation</returns>
        public ReadOnlySpan<U> AsReadOnlySpan<U>(int tStart, int tCount)
            where U : unmanaged
        {
            int sizeTypeT = UnsafeUtility.SizeOf<T>();
            int sizeTypeU = UnsafeUtility.SizeOf<U>();

            int finalCount;
            // This uses the same size-ratio arithmetic as AsSpan<U>(int, int), so the two must be
            // changed together.
            if (sizeTypeT > sizeTypeU)
            {
                int diff = sizeTypeT / sizeTypeU;
                finalCount = tCount * diff;
            }
            else if (sizeTypeT < sizeTypeU)
            {
                finalCount = (int)((long)tCount * sizeTypeT / sizeTypeU);
            }
            else
            {
                finalCount = tCount;
            }

            return new ReadOnlySpan<U>(UnsafeUtility.AddressOf<T>(ref this.GetRef(tStart)), finalCount);
        }

        /// <summary>
        /// Returns a span where the index and count are at the type of <seealso cref="T"/>
        /// </summary>
        /// <param name="start">the t index as the start of the span</param>
        /// <param name="count">the t count of the span</param>
        /// <returns></returns>
        public ReadOnlySpan<T> AsReadOnlySpan(int start, int count)
        {

            if (count == 0)
            {
                return ReadOnlySpan<T>.Empty;
            }
            return new ReadOnlySpan<T>(UnsafeUtility.AddressOf<T>(ref this.GetRef(start)), count);
        }

        /// <summary>
        /// the returned array is of type <typeparamref name="U"/> and is only valid for as long as the pointer is not freed
        /// </summary>
        public UnsafeNativeArray<U, UnsafeDummyAllocator> BorrowInterpretedAs<U>()
            where U : unmanaged
        {
            // The division truncates, so trailing bytes that do not fill a whole U are left out;
            // for example, 3 items of 4 bytes viewed as 8-byte U give 12 / 8 = 1 element. The view
            // has no allocator of its own and must not outlive this array.
            int finalCount = UnsafeUtility.SizeOf<T>() * Length / UnsafeUtility.SizeOf<U>();
            var arr = new UnsafeNativeArray<U, UnsafeDummyAllocator>((U*)(this.pointer.GetPointer()), finalCount);
            return arr;
        }

        public void Dispose()
        {
            // Because this is a struct, copies share the same pointer. Only one of them should be
            // disposed, and any borrowed arrays, slices or views become invalid once it is.
            pointer.Dispose();
        }

        public struct BorrowedNativeArray : IDisposable
        {
            public NativeArray<T> Array;

            public void Dispose() { }
        }

        public struct BorrowedNativeSlice : IDisposable
        {
            public NativeSlice<T> Slice;

            public void Dispose() { }
        }
    }
}

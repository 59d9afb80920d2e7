/*
 * Keeps items in the first count slots of one TAlloc-backed array. It grows by allocating a larger
 * array, copying count items into it and disposing the old one. Adds can either reserve room first
 * or, with the NoResize variant, assume EnsureSpareCapacity already reserved it. Removals only
 * move count and at most one item, so nothing is cleared.
 */
using System;
using Unity.Collections;

namespace Welremex.Collections.Native
{
    /// <summary>Growable list in TAlloc memory. Copies share storage but each keeps its own Count.</summary>
    public struct UnsafeNativeList<T, TAlloc> : IDisposable
        where T : unmanaged
        where TAlloc : struct, IUnsafeAllocator
    {
        UnsafeNativeArray<T, TAlloc> data;
        int count;

        public UnsafeNativeList(int capacity)
        {
            data = new UnsafeNativeArray<T, TAlloc>(capacity, NativeArrayOptions.UninitializedMemory);
            count = 0;
        }

        public int Count => count;
        public bool IsAllocated => data.IsAllocated;

        public T this[int index] => data[index];

        public ref T GetRef(int index)
        {
            return ref data.GetRef(index);
        }

        public ref T PrepareAdd()
        {
            EnsureSpareCapacity(1);
            // count is bumped before the caller writes through the ref, so the slot counts as an
            // item even if the caller never writes it.
            return ref data.GetRef(count++);
        }

        public ref T PrepareAddNoResize()
        {
            // No capacity check: the caller must have reserved room, for example with
            // EnsureSpareCapacity.
            return ref data.GetRef(count++);
        }

        public void Add(T item) => PrepareAdd() = item;

        public void Add(ref T item) => PrepareAdd() = item;

        public void Insert(int index, T item)
        {
            EnsureSpareCapacity(1);
            // Moves the count - index items at and after index up one slot; an index equal to
            // count appends.
            data.ShiftRight(index, count - index, 1);
            data.GetRef(index) = item;
            count++;
        }

        public void Clear()
        {
            count = 0;
        }

        public T RemoveLast()
        {
            return data[--count];
        }

        public void RemoveSwapBackVoid(int index)
        {
            // Order is not kept: the last item moves into index. Removing the last item copies it
            // onto itself.
            data.GetRef(index) = data[--count];
        }

        public void EnsureSpareCapacity(int spare)
        {
            if (count + spare <= data.Length)
            {
                return;
            }
            // Example: length 4, count 4 and spare 1 give max(8, 5) = 8; an empty list asking for
            // 10 gets 10.
            int capacity = Math.Max(Math.Max(4, data.Length * 2), count + spare);
            var grown = new UnsafeNativeArray<T, TAlloc>(capacity, NativeArrayOptions.UninitializedMemory);
            // Only the first count items are copied; slots beyond that hold no items.
            data.CopyTo(grown, 0, count, 0);
            data.Dispose();
            data = grown;
        }

        /// <summary>Sets Count without touching the items; capacity must already be there.</summary>
        public void SetCountUnsafe(int newCount)
        {
            count = newCount;
        }

        /// <summary>A new array (same allocator) holding a copy of the items.</summary>
        public UnsafeNativeArray<T, TAlloc> ToArray()
        {
            var array = new UnsafeNativeArray<T, TAlloc>(count, NativeArrayOptions.UninitializedMemory);
            data.CopyTo(array, 0, count, 0);
            return array;
        }

        public bool Contains<TEq, TOther>(ref TOther value, out int index)
            where TEq : struct, IUnsafeEquals<T, TOther>
        {
            TEq eq = default;
            for (index = 0; index < count; index++)
            {
                // Returns the first match in index order. TEq may compare against another type,
                // such as a key held inside T.
                if (eq.Equals(ref data.GetRef(index), ref value))
                {
                    return true;
                }
            }
            index = -1;
            return false;
        }

        public void SortUnstable<TComp>(TComp comparer)
            where TComp : struct, IUnsafeComparer<T>
        {
            data.SortUnstable(0, count, comparer);
        }

        public void Dispose()
        {
            data.Dispose();
            data = default;
            count = 0;
        }
    }
}

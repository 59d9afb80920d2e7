/*
 * Keeps keys and values in two parallel arrays of equal capacity. The first count keys are sorted
 * by TComp, and each value sits at the same index as its key. Add binary-searches for the position
 * and shifts both arrays up to insert there, RemoveAt shifts both down, and every lookup is a
 * binary search over the first count keys.
 */
using System;
using System.Collections.Generic;
using Unity.Collections;

namespace Welremex.Collections.Native
{
    /// <summary>Keys kept sorted by TComp, with a value per key; equal keys may repeat.</summary>
    public struct UnsafeNativeSortedList<K, V, TComp, TAlloc> : IDisposable
        where K : unmanaged
        where V : unmanaged
        where TComp : struct, IUnsafeComparer<K>
        where TAlloc : struct, IUnsafeAllocator
    {
        UnsafeNativeArray<K, TAlloc> keys;
        UnsafeNativeArray<V, TAlloc> values;
        int count;

        public UnsafeNativeSortedList(int capacity)
        {
            keys = new UnsafeNativeArray<K, TAlloc>(capacity, NativeArrayOptions.UninitializedMemory);
            values = new UnsafeNativeArray<V, TAlloc>(capacity, NativeArrayOptions.UninitializedMemory);
            count = 0;
        }

        public int Count => count;

        public void Add(K key, V value)
        {
            if (count == keys.Length)
            {
                // Example: a list built with capacity 0 grows to 4 on the first add, then to 8, 16
                // and so on.
                int capacity = Math.Max(4, count * 2);
                var newKeys = new UnsafeNativeArray<K, TAlloc>(capacity, NativeArrayOptions.UninitializedMemory);
                var newValues = new UnsafeNativeArray<V, TAlloc>(capacity, NativeArrayOptions.UninitializedMemory);
                keys.CopyTo(newKeys, 0, count, 0);
                values.CopyTo(newValues, 0, count, 0);
                keys.Dispose();
                values.Dispose();
                keys = newKeys;
                values = newValues;
            }
            // Searches after growing, so the shift below has room.
            int index = keys.BinarySearch<TComp>(count, ref key);
            if (index < 0)
            {
                // A miss gives the complement of the insertion point. A hit inserts at the matched
                // slot, in front of the key it matched.
                index = ~index;
            }
            keys.ShiftRight(index, count - index, 1);
            values.ShiftRight(index, count - index, 1);
            keys[index] = key;
            values[index] = value;
            count++;
        }

        public void RemoveAt(int index)
        {
            // Moves the count - index - 1 items after index down one slot, over the removed one.
            keys.ShiftLeft(index + 1, count - index - 1, 1);
            values.ShiftLeft(index + 1, count - index - 1, 1);
            count--;
        }

        public void Clear()
        {
            // Storage is kept; only count resets.
            count = 0;
        }

        public bool Contains(K key)
        {
            return keys.BinarySearch<TComp>(count, ref key) >= 0;
        }

        /// <summary>index is the found position; otherwise ~insertion position.</summary>
        public bool Contains(ref K key, out int index)
        {
            index = keys.BinarySearch<TComp>(count, ref key);
            return index >= 0;
        }

        public ref K GetKeyAtIndex(ref int index) => ref keys.GetRef(index);

        public ref K GetKeyAtIndex(int index) => ref keys.GetRef(index);

        public ref V GetValueAtIndex(ref int index) => ref values.GetRef(index);

        public ref V GetValueAtIndex(int index) => ref values.GetRef(index);

        public ref V GetValue(K key)
        {
            int index = keys.BinarySearch<TComp>(count, ref key);
            if (index < 0)
            {
                throw new KeyNotFoundException();
            }
            return ref values.GetRef(index);
        }

        public void Dispose()
        {
            keys.Dispose();
            values.Dispose();
            keys = default;
            values = default;
            count = 0;
        }
    }
}

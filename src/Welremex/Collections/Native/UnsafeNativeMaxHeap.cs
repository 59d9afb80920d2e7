/*
 * Stores key-value pairs in an UnsafeNativeList laid out as an implicit binary tree: the children
 * of slot i are 2i + 1 and 2i + 2, and no child has a larger key than its parent. Add appends a
 * pair and sifts it up. RemoveMaximal moves the last pair into the root and sifts it down, and the
 * TryExtract methods read the root before calling it.
 */
using System;

namespace Welremex.Collections.Native
{
    /// <summary>Binary heap in an array: the largest key per TComp sits at index 0 and comes out first.</summary>
    public struct UnsafeNativeMaxHeap<K, V, TComp, TAlloc> : IDisposable
        where K : unmanaged
        where V : unmanaged
        where TComp : struct, IUnsafeComparer<K>
        where TAlloc : struct, IUnsafeAllocator
    {
        public struct KeyValue
        {
            public K key;
            public V value;
        }

        UnsafeNativeList<KeyValue, TAlloc> items;

        public UnsafeNativeMaxHeap(int capacity)
        {
            items = new UnsafeNativeList<KeyValue, TAlloc>(capacity);
        }

        public int Count => items.Count;

        public void Add(K key, V value) => Add(ref key, ref value);

        public void Add(ref K key, ref V value)
        {
            TComp comparer = default;
            // Captured before PrepareAdd, so it is the index of the new slot.
            int index = items.Count;
            ref KeyValue added = ref items.PrepareAdd();
            added.key = key;
            added.value = value;
            while (index > 0)
            {
                // Example: slot 5 has parent 2, and slots 1 and 2 have parent 0.
                int parent = (index - 1) >> 1;
                // Stops on equal keys too, so equal keys never swap.
                if (comparer.Compare(ref items.GetRef(parent).key, ref items.GetRef(index).key) >= 0)
                {
                    break;
                }
                Swap(parent, index);
                index = parent;
            }
        }

        /// <summary>
        /// Reads slot 0 without a count check; the heap must not be empty.
        /// </summary>
        public KeyValue PeekMax() => items[0];

        public ref K PeekMaxKeyRef() => ref items.GetRef(0).key;

        public KeyValue PeekAtIndex(int index) => items[index];

        public bool TryPeekMaxValue(out V value)
        {
            // On an empty heap the value is default.
            value = items.Count > 0 ? items.GetRef(0).value : default;
            return items.Count > 0;
        }

        public bool TryExtractMax(out KeyValue pair)
        {
            if (items.Count == 0)
            {
                pair = default;
                return false;
            }
            pair = items[0];
            RemoveMaximal();
            return true;
        }

        public bool TryExtractMaxValue(out V value)
        {
            bool found = TryExtractMax(out KeyValue pair);
            value = pair.value;
            return found;
        }

        public void RemoveMaximal()
        {
            TComp comparer = default;
            // The heap must not be empty. With one pair, count becomes 0 and the loop below
            // returns at once.
            items.GetRef(0) = items.RemoveLast();
            int count = items.Count;
            int index = 0;
            while (true)
            {
                int largest = index;
                int child = index * 2 + 1;
                // Checks the children that exist below count, at most two, and keeps the larger.
                for (int c = child; c < count && c <= child + 1; c++)
                {
                    if (comparer.Compare(ref items.GetRef(c).key, ref items.GetRef(largest).key) > 0)
                    {
                        largest = c;
                    }
                }
                if (largest == index)
                {
                    return;
                }
                Swap(index, largest);
                index = largest;
            }
        }

        void Swap(int a, int b)
        {
            KeyValue temp = items[a];
            items.GetRef(a) = items[b];
            items.GetRef(b) = temp;
        }

        public void Clear() => items.Clear();

        public void Dispose() => items.Dispose();
    }
}

/*
 * A binary min-heap stored in an array of key and value pairs. Add sifts up and extraction sifts
 * down, both moving a hole rather than swapping, and comparisons use the given comparer or the
 * default one.
 */
using System;
using System.Collections.Generic;

namespace Welremex.Collections
{
    /// <summary>
    /// Min-heap of values keyed by K; the smallest key comes out first.
    /// </summary>
    public class BinaryHeap<K, V>
    {
        (K Key, V Value)[] items;
        int count;
        readonly IComparer<K> comparer;

        public BinaryHeap(int capacity, IComparer<K> comparer = null)
        {
            // The capacity is at least 1, so doubling in Add never stays at zero.
            items = new (K, V)[System.Math.Max(capacity, 1)];
            this.comparer = comparer ?? Comparer<K>.Default;
        }

        public int Count => count;
        public bool IsNotEmpty => count > 0;

        public K PeekMinKey() => items[0].Key;

        public void Add(K key, V value)
        {
            if (count == items.Length)
            {
                Array.Resize(ref items, count * 2);
            }
            int i = count++;
            while (i > 0)
            {
                int parent = (i - 1) >> 1;
                // Parents with a larger key move down into the hole until the parent's key is not
                // larger.
                if (comparer.Compare(items[parent].Key, key) <= 0)
                {
                    break;
                }
                items[i] = items[parent];
                i = parent;
            }
            items[i] = (key, value);
        }

        public V ExtractValueMin()
        {
            TryExtractKeyValueMin(out _, out V value);
            return value;
        }

        public bool TryExtractKeyValueMin(out K key, out V value)
        {
            if (count == 0)
            {
                key = default;
                value = default;
                return false;
            }
            (key, value) = items[0];
            // The last item fills the root hole, which then moves down toward the smaller child.
            var last = items[--count];
            items[count] = default;
            int i = 0;
            while (true)
            {
                int child = i * 2 + 1;
                if (child >= count)
                {
                    break;
                }
                if (child + 1 < count && comparer.Compare(items[child + 1].Key, items[child].Key) < 0)
                {
                    child++;
                }
                if (comparer.Compare(last.Key, items[child].Key) <= 0)
                {
                    break;
                }
                items[i] = items[child];
                i = child;
            }
            // When count reaches 0, the removed root was the last item, so nothing is placed.
            if (count > 0)
            {
                items[i] = last;
            }
            return true;
        }

        public void Clear()
        {
            // Clearing the used slots releases their references; the capacity is kept.
            Array.Clear(items, 0, count);
            count = 0;
        }
    }
}

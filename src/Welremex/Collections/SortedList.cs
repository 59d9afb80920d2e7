using System;
using System.Collections.Generic;

namespace Welremex.Collections
{
    /// <summary>
    /// Keys kept sorted in an array with their values beside them; lookups are binary searches.
    /// </summary>
    public class SortedList<K, V>
    {
        K[] keys;
        /// <summary>The values by index; only the first Count are in use.</summary>
        public V[] ValsRaw;
        int count;
        readonly IComparer<K> comparer;

        public SortedList(int capacity, IComparer<K> comparer = null)
        {
            keys = new K[capacity];
            ValsRaw = new V[capacity];
            this.comparer = comparer ?? Comparer<K>.Default;
        }

        public int Count => count;

        /// <summary>When the key is absent, index is where it would be inserted.</summary>
        public bool Contains(K key, out int index)
        {
            int low = 0, high = count - 1;
            while (low <= high)
            {
                int mid = (low + high) >> 1;
                int order = comparer.Compare(keys[mid], key);
                if (order == 0)
                {
                    index = mid;
                    return true;
                }
                if (order < 0)
                {
                    low = mid + 1;
                }
                else
                {
                    high = mid - 1;
                }
            }
            index = low;
            return false;
        }

        public bool TryGetValue(K key, out V value)
        {
            bool found = Contains(key, out int index);
            value = found ? ValsRaw[index] : default;
            return found;
        }

        /// <summary>Equal keys are allowed; the new one goes next to them.</summary>
        public void Add(K key, V value)
        {
            Contains(key, out int index);
            Add(key, value, index);
        }

        public bool AddIfUnique(K key, V value)
        {
            if (Contains(key, out int index))
            {
                return false;
            }
            Add(key, value, index);
            return true;
        }

        /// <summary>Adds at the end; the key must not sort before the last one.</summary>
        public void Append(K key, V value) => Add(key, value, count);

        /// <summary>Inserts at index, which must keep the keys sorted (as Contains gives it).</summary>
        public void Add(K key, V value, int index)
        {
            if (count == keys.Length)
            {
                int size = System.Math.Max(4, count * 2);
                Array.Resize(ref keys, size);
                Array.Resize(ref ValsRaw, size);
            }
            Array.Copy(keys, index, keys, index + 1, count - index);
            Array.Copy(ValsRaw, index, ValsRaw, index + 1, count - index);
            keys[index] = key;
            ValsRaw[index] = value;
            count++;
        }

        public K GetKeyAtIndex(int index) => keys[index];
        public ref K GetKeyAtIndexRef(int index) => ref keys[index];
        public V GetValueAtIndex(int index) => ValsRaw[index];
        public ref V GetValueAtIndexRef(int index) => ref ValsRaw[index];
        public void SetValueAtIndex(int index, V value) => ValsRaw[index] = value;
        public (K, V) GetAtIndex(int index) => (keys[index], ValsRaw[index]);

        public void RemoveAt(int index) => RemoveAt(index, 1);

        public void RemoveAt(int start, int removeCount)
        {
            int end = start + removeCount;
            Array.Copy(keys, end, keys, start, count - end);
            Array.Copy(ValsRaw, end, ValsRaw, start, count - end);
            count -= removeCount;
            Array.Clear(keys, count, removeCount);
            Array.Clear(ValsRaw, count, removeCount);
        }

        public void Clear()
        {
            Array.Clear(keys, 0, count);
            Array.Clear(ValsRaw, 0, count);
            count = 0;
        }
    }
}

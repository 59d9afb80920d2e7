/*
 * A struct that holds only a reference to a Storage object with the array and count, so each copy
 * works on the same data. Add doubles capacity, with a minimum of 4, when full. RemoveAt shifts
 * later items down and RemoveSwapback moves the last item into the gap. Removals reset vacated
 * slots to default. Every member except Count, Capacity and IsAllocated dereferences storage, so
 * the list must be built with the capacity constructor first.
 */
using System;

namespace Welremex.Collections
{
    /// <summary>
    /// Growable list whose copies share one storage; a default list is unallocated with Count 0.
    /// </summary>
    public readonly struct StructList<T>
    {
        /// <summary>
        /// A reference type, so the readonly struct can still change the array and count through
        /// it.
        /// </summary>
        sealed class Storage
        {
            public T[] Items;
            public int Count;
        }

        readonly Storage storage;

        public StructList(int capacity)
        {
            storage = new Storage { Items = new T[capacity] };
        }

        public bool IsAllocated => storage != null;
        public int Count => storage == null ? 0 : storage.Count;
        public int Capacity => storage == null ? 0 : storage.Items.Length;

        public T this[int index] => storage.Items[index];

        public ref T GetAt(int index) => ref storage.Items[index];

        public T[] GetArrayUnsafe() => storage.Items;

        /// <summary>
        /// Count is left as is, so capacity must not be set below Count.
        /// </summary>
        public void SetCapacity(int capacity) => Array.Resize(ref storage.Items, capacity);

        public void Add(T item) => Add(ref item);

        public void Add(ref T item)
        {
            if (storage.Count == storage.Items.Length)
            {
                // Growth from 0 goes to 4, then 8, 16 and so on.
                SetCapacity(System.Math.Max(4, storage.Count * 2));
            }
            AddNoResize(item);
        }

        /// <summary>
        /// No capacity check; the caller must make sure Count is below Capacity.
        /// </summary>
        public void AddNoResize(T item)
        {
            storage.Items[storage.Count] = item;
            storage.Count++;
        }

        public void RemoveAt(int index)
        {
            int last = --storage.Count;
            // Moves the items after index down one, e.g. Count 5 and index 1 move items 2 to 4
            // into slots 1 to 3.
            Array.Copy(storage.Items, index + 1, storage.Items, index, last - index);
            // Clears the vacated last slot so it keeps no stale reference.
            storage.Items[last] = default;
        }

        public void Remove(T item)
        {
            int index = Array.IndexOf(storage.Items, item, 0, storage.Count);
            if (index >= 0)
            {
                RemoveAt(index);
            }
        }

        /// <summary>
        /// Constant-time removal that changes order: the last item takes index's place.
        /// </summary>
        public void RemoveSwapback(int index)
        {
            int last = --storage.Count;
            storage.Items[index] = storage.Items[last];
            storage.Items[last] = default;
        }

        public T RemoveLast()
        {
            // Requires a non-empty list.
            int last = --storage.Count;
            T item = storage.Items[last];
            storage.Items[last] = default;
            return item;
        }

        public void Clear()
        {
            // Clears only the used slots before resetting the count.
            Array.Clear(storage.Items, 0, storage.Count);
            storage.Count = 0;
        }

        /// <summary>For items without references: resets the count, leaving the slots as they are.</summary>
        public void ClearBlittables() => storage.Count = 0;

        public T[] ToArray() => storage.Items.AsSpan(0, storage.Count).ToArray();

        public void CopyAdditiveTo(ref StructList<T> other)
        {
            for (int i = 0; i < storage.Count; i++)
            {
                // Appends in order through other's Add, which grows other as needed.
                other.Add(ref storage.Items[i]);
            }
        }
    }
}

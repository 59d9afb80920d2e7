/*
 * A key-value map that chains each bucket through index + 1 links inside one entries array.
 * Removed slots go onto a free list that Insert reuses first, and only when no slot is free does
 * the array grow by doubling, which relinks every entry. RawEnumerator and ValueEnumerator scan
 * the array by index, skipping entries whose Hash is -1.
 */
using System;
using System.Collections.Generic;

namespace Welremex.Collections
{
    /// <summary>
    /// Chained hash map over one entries array. An entry keeps its index until it is removed, and
    /// a free entry has Hash -1, so enumerators survive removals.
    /// </summary>
    public class Hashmap<K, V>
    {
        public struct Entry
        {
            /// <summary>
            /// Live entries hold a non-negative hash from HashOf, and -1 marks a free slot.
            /// </summary>
            public int Hash;
            /// <summary>Index + 1 of the next entry in the bucket or free list; 0 ends it.</summary>
            public int Next;
            public K Key;
            public V Value;
        }

        static readonly IEqualityComparer<K> comparer = EqualityComparer<K>.Default;

        Entry[] entries;
        /// <summary>Index + 1 of each bucket's first entry; 0 for none.</summary>
        int[] buckets;
        int used;
        /// <summary>
        /// This is the index + 1 of the most recently freed entry, and the free entries are chained
        /// through Next.
        /// </summary>
        int free;

        public Hashmap(int capacity)
        {
            // The capacity is at least 1, so the modulo by bucket count and the doubling in Insert
            // are both valid.
            Resize(System.Math.Max(capacity, 1));
        }

        public int EntriesCapacity => entries.Length;

        /// <summary>
        /// No check is made that the slot is live. Any returned ref is stale after a Resize,
        /// because Resize replaces the array.
        /// </summary>
        public ref Entry UnsafeGet(int index) => ref entries[index];

        public ref V UnsafeGetValue(int index) => ref entries[index].Value;

        public bool TryFindInternalEntryIndex(K key, out int index)
        {
            index = Find(key, HashOf(key));
            return index >= 0;
        }

        public bool Contains(K key) => Find(key, HashOf(key)) >= 0;

        public bool TryGetValue(K key, out V value)
        {
            int index = Find(key, HashOf(key));
            value = index >= 0 ? entries[index].Value : default;
            return index >= 0;
        }

        public void Insert(K key, V value) => InsertReturnRef(key, value);

        /// <summary>Adds or overwrites the value and returns a reference to the stored one.</summary>
        public ref V InsertReturnRef(K key, V value)
        {
            int hash = HashOf(key);
            int index = Find(key, hash);
            if (index < 0)
            {
                if (free > 0)
                {
                    // Freed slots are reused last-freed first.
                    index = free - 1;
                    free = entries[index].Next;
                }
                else
                {
                    if (used == entries.Length)
                    {
                        // Entries and buckets double together, and every live entry is relinked
                        // into its new bucket.
                        Resize(used * 2);
                    }
                    index = used++;
                }
                entries[index].Hash = hash;
                entries[index].Key = key;
                Link(index);
            }
            // An existing key keeps its slot and only has its value overwritten.
            entries[index].Value = value;
            return ref entries[index].Value;
        }

        public bool Remove(K key) => Remove(key, out _);

        public bool Remove(K key, out V value)
        {
            int hash = HashOf(key);
            // link refers to whichever int points at the current entry, either the bucket head or
            // the previous entry's Next, so the match can be unlinked in place.
            ref int link = ref buckets[hash % buckets.Length];
            while (link > 0)
            {
                int index = link - 1;
                ref Entry entry = ref entries[index];
                if (entry.Hash == hash && comparer.Equals(entry.Key, key))
                {
                    value = entry.Value;
                    link = entry.Next;
                    // Resetting the entry drops its key and value references and pushes the slot
                    // onto the free list.
                    entry = new Entry { Hash = -1, Next = free };
                    free = index + 1;
                    return true;
                }
                link = ref entry.Next;
            }
            value = default;
            return false;
        }

        public void Clear()
        {
            Array.Clear(buckets);
            for (int i = 0; i < used; i++)
            {
                entries[i] = new Entry { Hash = -1 };
            }
            used = 0;
            free = 0;
        }

        public ValueEnumerator GetValueEnumerator() => new ValueEnumerator { Raw = GetRawEnumerator() };

        public RawEnumerator GetRawEnumerator() => new RawEnumerator { map = this, index = -1 };

        /// <summary>
        /// Clearing the sign bit keeps hashes at 0 or above, so a live entry can never look free.
        /// For example, -5 becomes 2147483643.
        /// </summary>
        static int HashOf(K key) => comparer.GetHashCode(key) & int.MaxValue;

        int Find(K key, int hash)
        {
            for (int i = buckets[hash % buckets.Length]; i > 0; i = entries[i - 1].Next)
            {
                if (entries[i - 1].Hash == hash && comparer.Equals(entries[i - 1].Key, key))
                {
                    return i - 1;
                }
            }
            return -1;
        }

        void Link(int index)
        {
            ref int bucket = ref buckets[entries[index].Hash % buckets.Length];
            entries[index].Next = bucket;
            // A new entry is put at the front of its bucket's chain.
            bucket = index + 1;
        }

        /// <summary>Only called while no entry is free.</summary>
        void Resize(int size)
        {
            Array.Resize(ref entries, size);
            buckets = new int[size];
            for (int i = used; i < size; i++)
            {
                // The new slots past used start out marked free.
                entries[i].Hash = -1;
            }
            for (int i = 0; i < used; i++)
            {
                Link(i);
            }
        }

        public struct RawEnumerator
        {
            internal Hashmap<K, V> map;
            internal int index;

            public bool MoveNext()
            {
                while (++index < map.used)
                {
                    // Only slots below used are scanned, and free slots are skipped, so an entry
                    // removed during enumeration is simply passed over.
                    if (map.entries[index].Hash >= 0)
                    {
                        return true;
                    }
                }
                return false;
            }

            public K CurrentKey => map.entries[index].Key;
            public ref V CurrentValue => ref map.entries[index].Value;
        }

        public struct ValueEnumerator
        {
            internal RawEnumerator Raw;

            public bool MoveNext() => Raw.MoveNext();
            public V Current => Raw.CurrentValue;
            public int CurrentInternalIndex => Raw.index;
        }
    }
}

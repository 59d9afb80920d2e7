/*
 * Keeps keys and values in one entry array and chains them per bucket through one-based links, so
 * a zeroed bucket array means every bucket is empty. Add takes a slot from the free list when
 * there is one and otherwise appends at used, growing only when the free list is empty. Remove
 * unlinks an entry and pushes its index onto the free list. Lookups, Insert and Remove all start
 * from Bucket, which needs the bucket array length to be a power of two, and the enumerator walks
 * the slots below used and skips free ones by their negative Next.
 */
using System;
using Unity.Collections;

namespace Welremex.Collections.Native
{
    /// <summary>
    /// Chained hash map. An entry keeps its index until removed, and a removed entry keeps its value until the next add.
    /// </summary>
    public struct UnsafeNativeDictionary<K, V, THash, TAlloc> : IDisposable
        where K : unmanaged
        where V : unmanaged
        where THash : struct, IUnsafeHashing<K>, IUnsafeEquals<K>
        where TAlloc : struct, IUnsafeAllocator
    {
        // Next is the next entry in the bucket plus one (0 ends it); a free entry holds -1 - (next free plus one).
        private struct Entry
        {
            public K Key;
            public V Value;
            public int Next;
        }

        public struct Optional
        {
            public bool HasValue;
            public V Value;

            public void Deconstruct(out bool hasValue, out V value)
            {
                hasValue = this.HasValue;
                value = this.Value;
            }
        }

        public struct Pair
        {
            public K key;
            public V value;
        }

        // Each bucket holds its first entry plus one, 0 when empty.
        private UnsafeNativeArray<int, TAlloc> buckets;
        private UnsafeNativeArray<Entry, TAlloc> entries;
        /// <summary>
        /// Slots below used have each been written by Add since the last Clear; slots at or above
        /// it have not been handed out.
        /// </summary>
        private int used;
        private int count;
        /// <summary>
        /// Head of the free list as index plus one, 0 when the list is empty.
        /// </summary>
        private int free;

        public UnsafeNativeDictionary(int capacity)
        {
            // Length is the smallest power of two that is at least 8 and at least capacity: 20
            // gives 32, and 0 gives 8. Buckets and entries share this length.
            int length = 8;
            while (length < capacity)
                length *= 2;
            this.buckets = new UnsafeNativeArray<int, TAlloc>(length, NativeArrayOptions.ClearMemory);
            // Entries need no clearing, because a slot is only read after Add has written it.
            this.entries = new UnsafeNativeArray<Entry, TAlloc>(length, NativeArrayOptions.UninitializedMemory);
            this.used = 0;
            this.count = 0;
            this.free = 0;
        }

        public int Count => this.count;

        public bool TryFindInternalEntryIndex(K key, out int index)
        {
            // An empty map skips hashing; the result is the same as a miss.
            if (this.count != 0)
            {
                var hasher = default(THash);
                // Walks the chain from the bucket head. Links are one-based, so subtracting one
                // turns an end-of-chain 0 into -1, which ends the loop.
                for (index = this.buckets[this.Bucket(ref key)] - 1; index >= 0; index = this.entries.GetRef(index).Next - 1)
                {
                    if (hasher.Equals(ref this.entries.GetRef(index).Key, ref key))
                        return true;
                }
            }
            index = -1;
            return false;
        }

        /// <summary>
        /// The index comes from TryFindInternalEntryIndex. Add can replace the entry array when it
        /// grows, so a ref returned here should not be kept across an add.
        /// </summary>
        public ref V GetInternalValueRef(int index)
        {
            return ref this.entries.GetRef(index).Value;
        }

        public bool TryGetValue(K key, out V value)
        {
            if (this.TryFindInternalEntryIndex(key, out int index))
            {
                value = this.entries.GetRef(index).Value;
                return true;
            }
            value = default;
            return false;
        }

        /// <summary>
        /// Adds or overwrites; returns the value that was there before, if any.
        /// </summary>
        public Optional Insert(K key, V value)
        {
            if (this.TryFindInternalEntryIndex(key, out int index))
            {
                // Overwrites in place, so the entry keeps its index and its place in the chain.
                ref V stored = ref this.entries.GetRef(index).Value;
                var previous = new Optional { HasValue = true, Value = stored };
                stored = value;
                return previous;
            }
            this.Add(ref key, ref value);
            return default;
        }

        public bool TryInsert(K key, V value)
        {
            if (this.TryFindInternalEntryIndex(key, out _))
                return false;
            this.Add(ref key, ref value);
            return true;
        }

        /// <summary>
        /// Adds without looking: the key must not be present.
        /// </summary>
        public void InsertNewInline(K key, V value)
        {
            // A duplicate key would get a second entry at the head of its chain, which later
            // lookups find first.
            this.Add(ref key, ref value);
        }

        public Optional Remove(K key)
        {
            if (this.count != 0)
            {
                var hasher = default(THash);
                // link is a ref to whichever int points at the current entry: first the bucket
                // slot, then the previous entry's Next. Unlinking is therefore a single store.
                ref int link = ref this.buckets.GetRef(this.Bucket(ref key));
                while (link != 0)
                {
                    int index = link - 1;
                    ref Entry entry = ref this.entries.GetRef(index);
                    if (hasher.Equals(ref entry.Key, ref key))
                    {
                        // Reads entry.Next before the next line overwrites it with the free-list
                        // encoding.
                        link = entry.Next;
                        // Example: with free at 0, removing index 3 stores -1 and sets free to 4;
                        // removing index 5 next stores -5 and sets free to 6. Key and Value are
                        // left untouched.
                        entry.Next = -1 - this.free;
                        this.free = index + 1;
                        this.count--;
                        return new Optional { HasValue = true, Value = entry.Value };
                    }
                    link = ref entry.Next;
                }
            }
            return default;
        }

        public void RemoveNoReturn(K key)
        {
            this.Remove(key);
        }

        public void Clear()
        {
            // Only buckets are zeroed. Entries keep their old data, but with used at 0 no slot
            // counts as written, and Add overwrites each slot before it is read.
            this.buckets.Clear();
            this.used = 0;
            this.count = 0;
            this.free = 0;
        }

        public void Dispose()
        {
            this.buckets.Dispose();
            this.entries.Dispose();
            // Resetting the struct makes Count read 0 afterwards.
            this = default;
        }

        public Enumerator GetEnumerator()
        {
            // index starts at -1 because MoveNext increments before it tests.
            return new Enumerator { dictionary = this, index = -1 };
        }

        public Enumerator GetEnumeratorRaw()
        {
            return this.GetEnumerator();
        }

        /// <summary>
        /// Removing entries while enumerating is allowed; adding is not.
        /// </summary>
        public struct Enumerator
        {
            /// <summary>
            /// A copy of the dictionary fields taken at creation, so the used bound is fixed for
            /// the walk. Remove only rewrites Next in place, which MoveNext then sees as negative.
            /// </summary>
            internal UnsafeNativeDictionary<K, V, THash, TAlloc> dictionary;
            internal int index;

            public bool MoveNext()
            {
                while (++this.index < this.dictionary.used)
                {
                    // Live entries have a Next of 0 or more; free ones hold a negative value.
                    if (this.dictionary.entries.GetRef(this.index).Next >= 0)
                        return true;
                }
                return false;
            }

            public Pair Current
            {
                get
                {
                    ref Entry entry = ref this.dictionary.entries.GetRef(this.index);
                    return new Pair { key = entry.Key, value = entry.Value };
                }
            }

            public K GetCurrentKey()
            {
                return this.dictionary.entries.GetRef(this.index).Key;
            }
        }

        private int Bucket(ref K key)
        {
            // The multiply and fold spread hashes, such as the identity hash of UnsafeIntHasher,
            // over the low bits that the mask keeps.
            uint hash = (uint)default(THash).GetHashCode(ref key) * 0x9E3779B1u;
            return (int)(hash ^ (hash >> 16)) & (this.buckets.Length - 1);
        }

        private void Add(ref K key, ref V value)
        {
            int index;
            if (this.free != 0)
            {
                index = this.free - 1;
                // Decodes the next free slot from the popped entry's Next: -5 gives 4, and -1
                // gives 0 for an empty list.
                this.free = -1 - this.entries.GetRef(index).Next;
            }
            else
            {
                // No free entries: all of [0, used) are live.
                if (this.used == this.entries.Length)
                    this.Grow();
                index = this.used++;
            }
            ref Entry entry = ref this.entries.GetRef(index);
            entry.Key = key;
            entry.Value = value;
            // New entries go to the front of the chain, so Add never walks it.
            ref int head = ref this.buckets.GetRef(this.Bucket(ref key));
            entry.Next = head;
            head = index + 1;
            this.count++;
        }

        private void Grow()
        {
            // Doubling keeps the length a power of two, which Bucket relies on.
            int length = Math.Max(8, this.entries.Length * 2);
            var newEntries = new UnsafeNativeArray<Entry, TAlloc>(length, NativeArrayOptions.UninitializedMemory);
            this.buckets.Dispose();
            this.buckets = new UnsafeNativeArray<int, TAlloc>(length, NativeArrayOptions.ClearMemory);
            // Every slot below used is relinked as live. This holds because Grow only runs when
            // the free list is empty.
            for (int i = 0; i < this.used; i++)
            {
                ref Entry entry = ref newEntries.GetRef(i);
                // The whole entry is copied, then Next is rebuilt for the new bucket array.
                entry = this.entries.GetRef(i);
                ref int head = ref this.buckets.GetRef(this.Bucket(ref entry.Key));
                entry.Next = head;
                head = i + 1;
            }
            this.entries.Dispose();
            this.entries = newEntries;
        }
    }
}

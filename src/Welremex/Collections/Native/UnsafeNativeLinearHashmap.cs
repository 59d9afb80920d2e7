/*
 * Stores keys and values inline in one entry array, with a parallel byte array marking which slots
 * are in use. Every lookup and insert goes through FindSlot, which probes forward from the hashed
 * slot until it finds the key or an empty slot. Claim grows the table first so that at most half
 * the slots are ever used, which leaves an empty slot for the probe to stop at. Grow rebuilds both
 * arrays at double length and reinserts every set slot.
 */
using System;
using Unity.Collections;

namespace Welremex.Collections.Native
{
    /// <summary>
    /// Open addressing with linear probing; no removal. Growing moves entries, so indices and refs go stale.
    /// </summary>
    public struct UnsafeNativeLinearHashmap<K, V, THash, TAlloc> : IDisposable
        where K : unmanaged
        where V : unmanaged
        where THash : struct, IUnsafeHashing<K>, IUnsafeEquals<K>
        where TAlloc : struct, IUnsafeAllocator
    {
        public struct Entry
        {
            public K Key;
            public V Value;
        }

        /// <summary>
        /// Nonzero where _Entries holds an entry.
        /// </summary>
        public UnsafeNativeArray<byte, TAlloc> _IsSet;
        /// <summary>
        /// Only slots whose _IsSet byte is nonzero hold meaningful data.
        /// </summary>
        public UnsafeNativeArray<Entry, TAlloc> _Entries;
        private int count;

        public UnsafeNativeLinearHashmap(int capacity)
        {
            // At most half full, and a power of two so the probe can mask.
            int length = 8;
            // Example: capacity 5 needs more than 10 slots, so length is 16; capacity 0 gives 8.
            while (length < capacity * 2)
                length *= 2;
            this._IsSet = new UnsafeNativeArray<byte, TAlloc>(length, NativeArrayOptions.ClearMemory);
            // Entries stay uninitialised; FindSlot reads an entry only after _IsSet shows it was
            // written.
            this._Entries = new UnsafeNativeArray<Entry, TAlloc>(length, NativeArrayOptions.UninitializedMemory);
            this.count = 0;
        }

        public bool IsAllocated => this._IsSet.IsAllocated;

        public int Count => this.count;

        public bool TryFindInternalEntryIndex(K key, out int index)
        {
            // On a miss, index is negative: -1 for an empty map, otherwise the complement of the
            // empty slot where the probe stopped.
            index = this.count == 0 ? -1 : this.FindSlot(ref key);
            return index >= 0;
        }

        public bool HasKey(K key)
        {
            return this.TryFindInternalEntryIndex(key, out _);
        }

        public bool TryGetValue(K key, out V value)
        {
            if (this.TryFindInternalEntryIndex(key, out int index))
            {
                value = this._Entries.GetRef(index).Value;
                return true;
            }
            value = default;
            return false;
        }

        /// <summary>
        /// Adds the pair unless the key is present; an existing value is kept.
        /// </summary>
        public bool TryInsertNew(ref K key, ref V value)
        {
            // Claim stores the key but not the value, so an existing entry's value is left alone.
            int index = this.Claim(ref key, out bool isNew);
            if (isNew)
                this._Entries.GetRef(index).Value = value;
            return isNew;
        }

        public bool TryInsertNew(K key, V value)
        {
            return this.TryInsertNew(ref key, ref value);
        }

        public void Insert(K key, V value)
        {
            this.InsertReturnIndex(key, value);
        }

        /// <summary>
        /// Adds or overwrites, and returns the entry's index.
        /// </summary>
        public int InsertReturnIndex(K key, V value)
        {
            // Claim may grow the table before it searches, even when the key is already present,
            // so the returned index is only valid until the next insert.
            int index = this.Claim(ref key, out _);
            this._Entries.GetRef(index).Value = value;
            return index;
        }

        public void Clear()
        {
            // Entries are left as they are; with every _IsSet byte at zero, none of them is read
            // again.
            this._IsSet.Clear();
            this.count = 0;
        }

        public void Dispose()
        {
            this._IsSet.Dispose();
            this._Entries.Dispose();
            this = default;
        }

        // The key's index, or the complement of the empty slot where it belongs.
        private int FindSlot(ref K key)
        {
            var hasher = default(THash);
            uint hash = (uint)hasher.GetHashCode(ref key) * 0x9E3779B1u;
            int mask = this._IsSet.Length - 1;
            // Uses the same multiply and fold as the chained dictionary, then masks; the mask
            // works because the length is a power of two.
            int i = (int)(hash ^ (hash >> 16)) & mask;
            while (this._IsSet[i] != 0)
            {
                if (hasher.Equals(ref this._Entries.GetRef(i).Key, ref key))
                    return i;
                // Wraps from the last slot back to 0.
                i = (i + 1) & mask;
            }
            // The complement is always negative, even for slot 0 (~0 is -1), so callers tell a hit
            // from a miss by the sign.
            return ~i;
        }

        private int Claim(ref K key, out bool isNew)
        {
            // Example: with length 16, the eighth insert finds (7 + 1) * 2 = 16, which is not
            // above 16, and proceeds; the ninth finds 18 and grows to 32 first.
            if ((this.count + 1) * 2 > this._IsSet.Length)
                this.Grow();
            int index = this.FindSlot(ref key);
            isNew = index < 0;
            if (isNew)
            {
                index = ~index;
                this._IsSet[index] = 1;
                this._Entries.GetRef(index).Key = key;
                this.count++;
            }
            return index;
        }

        private void Grow()
        {
            var oldIsSet = this._IsSet;
            var oldEntries = this._Entries;
            // Passing the old length as the capacity yields exactly double the length. It also
            // resets count to 0 for the reinsertion loop.
            this = new UnsafeNativeLinearHashmap<K, V, THash, TAlloc>(oldIsSet.Length);
            for (int i = 0; i < oldIsSet.Length; i++)
            {
                if (oldIsSet[i] != 0)
                {
                    ref var entry = ref oldEntries.GetRef(i);
                    // Keys in the old table are distinct, so FindSlot misses every time here and
                    // its complement is a free slot.
                    int index = ~this.FindSlot(ref entry.Key);
                    this._IsSet[index] = 1;
                    this._Entries.GetRef(index) = entry;
                    this.count++;
                }
            }
            oldIsSet.Dispose();
            oldEntries.Dispose();
        }
    }
}

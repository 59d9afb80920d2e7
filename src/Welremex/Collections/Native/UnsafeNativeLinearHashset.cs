/*
 * Stores each item as a key of an UnsafeNativeLinearHashmap with a one-byte value of 0. Only add,
 * membership test, clear and dispose are exposed.
 */
using System;

namespace Welremex.Collections.Native
{
    /// <summary>
    /// A set over UnsafeNativeLinearHashmap: add and look up, no removal.
    /// </summary>
    public struct UnsafeNativeLinearHashset<T, THash, TAlloc> : IDisposable
        where T : unmanaged
        where THash : struct, IUnsafeHashing<T>, IUnsafeEquals<T>
        where TAlloc : struct, IUnsafeAllocator
    {
        private UnsafeNativeLinearHashmap<T, byte, THash, TAlloc> items;

        public UnsafeNativeLinearHashset(int capacity)
        {
            this.items = new UnsafeNativeLinearHashmap<T, byte, THash, TAlloc>(capacity);
        }

        public bool TryInsertNew(T item)
        {
            // Returns false when the item is already present; the map keeps its existing entry.
            return this.items.TryInsertNew(item, 0);
        }

        public bool HasKey(T item)
        {
            // Hashes the item and probes the map; an empty set answers false without hashing.
            return this.items.HasKey(item);
        }

        public void Clear()
        {
            this.items.Clear();
        }

        public void Dispose()
        {
            this.items.Dispose();
        }
    }
}

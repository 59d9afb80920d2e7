/*
 * Stores each item as a key of an UnsafeNativeDictionary with a one-byte value of 0, and passes
 * add, remove, clear and dispose straight through. Enumeration walks the dictionary's entries and
 * yields only their keys. The order is slot order, and items removed during the walk are skipped.
 */
using System;

namespace Welremex.Collections.Native
{
    /// <summary>
    /// A set over UnsafeNativeDictionary, with removal and foreach.
    /// </summary>
    public struct UnsafeNativeHashset<T, THash, TAlloc> : IDisposable
        where T : unmanaged
        where THash : struct, IUnsafeHashing<T>, IUnsafeEquals<T>
        where TAlloc : struct, IUnsafeAllocator
    {
        private UnsafeNativeDictionary<T, byte, THash, TAlloc> items;

        public UnsafeNativeHashset(int capacity)
        {
            this.items = new UnsafeNativeDictionary<T, byte, THash, TAlloc>(capacity);
        }

        public int Count => this.items.Count;

        public bool TryInsert(T item)
        {
            // Returns false and leaves the set unchanged when the item is already present.
            return this.items.TryInsert(item, 0);
        }

        public void Remove(T item)
        {
            // Removing an absent item does nothing.
            this.items.RemoveNoReturn(item);
        }

        public void Clear()
        {
            this.items.Clear();
        }

        public void Dispose()
        {
            this.items.Dispose();
        }

        public Enumerator GetEnumerator()
        {
            return new Enumerator { inner = this.items.GetEnumeratorRaw() };
        }

        public struct Enumerator
        {
            internal UnsafeNativeDictionary<T, byte, THash, TAlloc>.Enumerator inner;

            public bool MoveNext() => this.inner.MoveNext();

            public T Current => this.inner.GetCurrentKey();
        }
    }
}

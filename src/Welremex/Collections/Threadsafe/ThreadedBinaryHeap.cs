/*
 * Places a public ReadWriteSpinLock in front of a BinaryHeap. Add and Clear take the writer side
 * and release it in finally, so an exception thrown inside the heap does not leave the lock held.
 */
using System.Collections.Generic;
using Welremex.Threading;

namespace Welremex.Collections.Threadsafe
{
    /// <summary>
    /// BinaryHeap behind a spin lock; readers take both fields by ref and hold the lock themselves.
    /// </summary>
    public class ThreadedBinaryHeap<K, V>
    {
        /// <summary>
        /// Must stay a field used in place; any copy of this struct carries its own state and would
        /// not exclude the other holders.
        /// </summary>
        public ReadWriteSpinLock UnsafeInternalSpinLock;
        public BinaryHeap<K, V> UnsafeInternalBinaryHeap;

        public ThreadedBinaryHeap(int capacity, IComparer<K> comparer)
        {
            UnsafeInternalBinaryHeap = new BinaryHeap<K, V>(capacity, comparer);
        }

        public void Add(K key, V value)
        {
            UnsafeInternalSpinLock.EnterWriter();
            try
            {
                UnsafeInternalBinaryHeap.Add(key, value);
            }
            finally
            {
                UnsafeInternalSpinLock.ExitWriter();
            }
        }

        public void Clear()
        {
            UnsafeInternalSpinLock.EnterWriter();
            try
            {
                UnsafeInternalBinaryHeap.Clear();
            }
            finally
            {
                UnsafeInternalSpinLock.ExitWriter();
            }
        }
    }
}

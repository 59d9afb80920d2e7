using System;

using Unity.Burst.CompilerServices;

namespace Welremex.Collections.Native
{
    /// <summary>
    /// Ring-buffer deque. The capacity must be a power of two, because the masked wrapping and
    /// Count rely on it. One slot always stays empty so that head == tail means empty.
    /// </summary>
    public struct UnsafeNativeDeque<T, TAlloc> : IDisposable where T : unmanaged where TAlloc : struct, IUnsafeAllocator
    {
        UnsafeNativeArray<T, TAlloc> data;
        /// <summary>
        /// Tail is the index of the first item. Head is one past the last item.
        /// </summary>
        int tail;
        int head;

        public UnsafeNativeDeque(int capacity)
        {
            data = new UnsafeNativeArray<T, TAlloc>(capacity, Unity.Collections.NativeArrayOptions.UninitializedMemory);
            head = 0;
            tail = 0;
        }

        public UnsafeNativeArray<T, TAlloc> RawArray => data;
        /// <summary>
        /// The mask turns a wrapped negative difference into the count. For length 8, head 1 and
        /// tail 6 gives (1-6)&amp;7 = 3.
        /// </summary>
        public int Count => (head - tail) & (data.Length - 1);
        public int Capacity => data.Length;

        public void Clear()
        {
            head = 0;
            tail = 0;
        }
        /// <summary>
        /// Returns the item as a ref return at the requested index
        /// </summary>
        /// <remarks>
        /// Will throw outside a checking environment if an invalid index is specified, but may not in builds.
        /// </remarks>
        public ref T GetAt(int index)
        {
            // The index is relative to the front, so 0 is the item at tail.
            return ref data.GetRef(WrapAdd(tail, index));
        }

        /// <summary>
        /// Pushes a value to the back of the deque. Will automatically resize the underlying array if necessary.
        /// </summary>
        public void PushBack(ref T value)
        {
            GrowIfNecessary();

            // The value is written to the slot head pointed at before the advance.
            var headBefore = head;
            head = WrapAdd(head, 1);
            data.GetRef(headBefore) = value;
        }

        public void PushBack(T value) => PushBack(ref value);

        /// <summary>
        /// Pushes a value to the back of the deque. Undefined behaviour if the value doesn't fit.
        /// </summary>
        public void PushBackKnownFits(ref T value)
        {
            var headBefore = head;
            head = WrapAdd(head, 1);
            data.GetRef(headBefore) = value;
        }

        public void PushBackKnownFits(T value) => PushBackKnownFits(ref value);

        /// <summary>
        /// Pushes a value to the front of the deque. Will automatically resize the underlying array if necessary.
        /// </summary>
        public void PushFront(ref T value)
        {
            GrowIfNecessary();
            // Tail steps back first because it points at an occupied slot, unlike head.
            tail = WrapSub(tail, 1);
            data.GetRef(tail) = value;
        }

        /// <summary>
        /// Pops an item from the back of the list.
        /// </summary>
        /// <remarks>
        /// Will throw outside a checking environment if used illegally, but may not throw in builds.
        /// </remarks>
        public T PopBack()
        {
            // Head steps back first because it points one past the last item.
            head = WrapSub(head, 1);
            return data[head];
        }

        /// <summary>
        /// Pops an item from the front fo the list.
        /// </summary>
        /// <remarks>
        /// Will throw outside a checking environment if used illegally, but may not throw in builds.
        /// </remarks>
        public T PopFront()
        {
            var before = tail;
            tail = WrapAdd(tail, 1);
            return data[before];
        }

        public bool TryPopBack(out T value)
        {
            if (head == tail)
            {
                value = default;
                return false;
            }

            value = PopBack();
            return true;
        }

        public bool TryPopFront(out T value)
        {
            if (head == tail)
            {
                value = default;
                return false;
            }

            value = PopFront();
            return true;
        }

        public void Enqueue(ref T item) => PushBack(ref item);
        public void Enqueue(T item) => Enqueue(ref item);

        public T Dequeue() => PopFront();
        public bool TryDequeue(out T item) => TryPopFront(out item);

        int WrapSub(int a, int b) => (a - b) & (data.Length - 1);
        int WrapAdd(int a, int b) => (a + b) & (data.Length - 1);

        void GrowIfNecessary()
        {
            // data has a length one bigger than necessary. (i.e. 4 if you need to store 3). Because it's power of 2 this reduced to data.length - count = 1.

            if (Hint.Unlikely(data.Length - Count == 1))
            {
                var oldLength = data.Length;

                // Doubling keeps the length a power of two.
                var newData = new UnsafeNativeArray<T, TAlloc>(data.Length * 2, Unity.Collections.NativeArrayOptions.UninitializedMemory);

                data.CopyTo<TAlloc>(newData);

                data.Dispose();
                data = newData;

                HandleCapacityIncrease(oldLength);
            }
        }

        void GrowIfNecessary(int spareCapacity)
        {
            // This keeps more than spareCapacity + 1 slots free after growing, looping until they
            // fit.
            while (Hint.Unlikely(data.Length - Count <= spareCapacity + 1))
            {
                var oldLength = data.Length;

                var newData = new UnsafeNativeArray<T, TAlloc>(data.Length * 2, Unity.Collections.NativeArrayOptions.UninitializedMemory);

                data.CopyTo<TAlloc>(newData);

                data.Dispose();
                data = newData;

                HandleCapacityIncrease(oldLength);
            }
        }

        void HandleCapacityIncrease(int oldLength)
        {
            var newLength = data.Length;

            // After the copy into a doubled array, a wrapped range splits, with [tail, oldLength)
            // at one end and [0, head) at the other. Only the wrapped case needs work.
            if (tail > head)
            {
                // If the head precedes the tail:
                /*
                 *  tail  head
                 *  x y z . . .
                 *
                 */

                // Then if the following is true we want to move the head elements behind the tail.
                if (head < oldLength - tail)
                {
                    data.CopyTo<TAlloc>(data, 0, head, oldLength);

                    head += oldLength;
                }
                else
                {
                    // We want to move the tail to the end.
                    var newTail = newLength - (oldLength - tail);

                    // Transfer [tail, oldLength] to the back.
                    data.CopyTo<TAlloc>(data, tail, oldLength-tail, newTail);

                    // Set new tail to the copied data.
                    tail = newTail;
                }
            }
        }

        /// <inheritdoc/>
        public void Dispose()
        {
            data.Dispose();
        }

        public void EnsureSpareCapacity(int v)
        {
            GrowIfNecessary(v);
        }
    }
}

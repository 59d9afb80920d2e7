/*
 * Pool of reusable objects shared across threads. The lock on the stack covers only each push and
 * pop; creating a new object and running onGet and onReturn happen outside it. Get falls back to
 * create, or new T(), when the stack is empty.
 */
using System;
using System.Collections.Generic;

namespace Welremex
{
    /// <summary>
    /// ObjectPool that any thread may use at once; onGet runs on each object handed out.
    /// </summary>
    public class ThreadedObjectPool<T> where T : class, new()
    {
        readonly Stack<T> items;
        readonly Func<T> create;
        readonly Action<T> onReturn;
        readonly Action<T> onGet;

        public ThreadedObjectPool(Func<T> create, int capacity, Action<T> onReturn, Action<T> onGet = null)
        {
            items = new Stack<T>(capacity);
            this.create = create;
            this.onReturn = onReturn;
            this.onGet = onGet;
        }

        public T Get()
        {
            T item;
            lock (items)
            {
                items.TryPop(out item);
            }
            // TryPop leaves item null on an empty stack, which selects the fallback.
            item ??= create != null ? create() : new T();
            onGet?.Invoke(item);
            return item;
        }

        public void Return(T item)
        {
            onReturn?.Invoke(item);
            lock (items)
            {
                items.Push(item);
            }
        }
    }
}

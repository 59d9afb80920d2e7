using System;
using System.Collections.Generic;

namespace Welremex
{
    /// <summary>
    /// Keeps returned objects for reuse; Get makes a new one (create, or new T()) when none is kept.
    /// </summary>
    public class ObjectPool<T> where T : class, new()
    {
        readonly Stack<T> items;
        readonly Func<T> create;
        readonly Action<T> onReturn;

        public ObjectPool(Func<T> create, int capacity = 0, Action<T> onReturn = null)
        {
            items = new Stack<T>(capacity);
            this.create = create;
            this.onReturn = onReturn;
        }

        public T Get()
        {
            if (items.TryPop(out T item))
            {
                return item;
            }
            return create != null ? create() : new T();
        }

        public void Return(T item)
        {
            onReturn?.Invoke(item);
            items.Push(item);
        }
    }
}

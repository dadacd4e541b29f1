using System;
using System.Collections.Generic;

namespace Velrovia.Util
{
    /// <summary>
    /// A fixed set of objects created up front and reused: Fetch takes one, Insert gives it back.
    /// </summary>
    public class Cache<T>
        where T : class, new()
    {
        private readonly Stack<T> _free;

        public Cache(int size)
        {
            _free = new Stack<T>(size);
            for (var i = 0; i < size; i++)
            {
                _free.Push(new T());
            }
        }

        /// <summary>
        /// Returns null when none is free.
        /// </summary>
        public T Fetch()
        {
            if (_free.Count > 0)
            {
                return _free.Pop();
            }

            return null;
        }

        public void Insert(T item)
        {
            _free.Push(item);
        }
    }
}

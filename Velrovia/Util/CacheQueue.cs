using System;
using System.Collections;
using System.Collections.Generic;

namespace Velrovia.Util
{
    /// <summary>
    /// A pool of reusable objects handed out oldest-returned first. Count is the number free;
    /// enumerating goes over every object the pool holds, whether free or handed out.
    /// </summary>
    public class CacheQueue<T> : IEnumerable<T>
        where T : class
    {
        private readonly Queue<T> _free;
        private readonly List<T> _all;

        public CacheQueue()
        {
            _free = new Queue<T>();
            _all = new List<T>();
        }

        public CacheQueue(int size, Func<T> createFunction)
        {
            _free = new Queue<T>(size);
            _all = new List<T>(size);
            for (var i = 0; i < size; i++)
            {
                var item = createFunction.Invoke();
                _all.Add(item);
                _free.Enqueue(item);
            }
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        public IEnumerator<T> GetEnumerator()
        {
            return _all.GetEnumerator();
        }

        public int Count
        {
            get { return _free.Count; }
        }

        /// <summary>
        /// Returns null when none is free.
        /// </summary>
        public T Fetch()
        {
            if (_free.Count > 0)
            {
                return _free.Dequeue();
            }

            return null;
        }

        public void Insert(T item)
        {
            if (!_all.Contains(item))
            {
                _all.Add(item);
            }

            _free.Enqueue(item);
        }
    }
}

/*
 * Keeps a pool of reusable objects: the sized constructor fills it up front, Fetch takes items off
 * the end and Insert returns them. Nothing limits the pool's size or rejects duplicates.
 */
using System;
using System.Collections;
using System.Collections.Generic;

namespace Velrovia.Util
{
    /// <summary>
    /// A list for objects that are frequently created and destroyed (generational garbage)
    /// </summary>
    public class CacheList<T> : IEnumerable<T>
        where T : class, new()
    {
        private List<T> _list;

        public CacheList()
        {
            _list = new List<T>();
        }

        /// <summary>
        /// When createFunction is null, each slot gets the parameterless constructor instead; a
        /// size of 0 leaves the pool empty.
        /// </summary>
        public CacheList(int size, Func<T> createFunction)
        {
            _list = new List<T>(size);
            for (var i = 0; i < size; i++)
            { 
                if (createFunction == null)
                {
                    _list.Add(new T());
                }
                else
                {
                    _list.Add(createFunction.Invoke());
                }
            }
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        public IEnumerator<T> GetEnumerator()
        {
            return _list.GetEnumerator();
        }

        public int Count
        {
            get { return _list.Count; }
        }

        /// <summary>
        /// Taking the last item avoids shifting the list; with two items, two calls return them and
        /// the third returns null.
        /// </summary>
        public T Fetch()
        {
            var last = _list.Count - 1;

            if (last >= 0)
            {
                var value = _list[last];

                _list.RemoveAt(last);

                return value;
            }

            return null;
        }

        /// <summary>
        /// Removes only the first match found by Equals.
        /// </summary>
        public bool RemoveSpecificObject(T objToRemove)
        {
            return _list.Remove(objToRemove);
        }

        public void Insert(T item)
        {
            _list.Add(item);
        }

        public bool Contains(T item)
        {
            return _list.Contains(item);
        }
    }
}

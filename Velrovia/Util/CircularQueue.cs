using System;
using System.Collections.Generic;

namespace Velrovia.Util
{
    /// <summary>
    /// Keeps the last Capacity items added; once full, each Add overwrites the oldest.
    /// </summary>
    public class CircularQueue<T>
    {
        private readonly T[] _items;
        private int _next;
        private int _count;

        /// <summary>
        /// capacity must be at least 1; with 0, Add indexes an empty array and throws.
        /// </summary>
        public CircularQueue(int capacity)
        {
            _items = new T[capacity];
        }

        public void Add(T item)
        {
            _items[_next] = item;
            // With capacity 3, _next runs 0, 1, 2, 0, and so on.
            _next = (_next + 1) % _items.Length;
            if (_count < _items.Length)
            {
                _count++;
            }
        }

        public bool Contains(T item)
        {
            // Slots fill from 0 before wrapping, so the first _count slots are exactly the filled
            // ones.
            for (var i = 0; i < _count; i++)
            {
                if (EqualityComparer<T>.Default.Equals(_items[i], item))
                {
                    return true;
                }
            }

            return false;
        }
    }
}

// Stand-in for the maker's Obtanix.Utility priority queue: smaller numbers first, equal numbers in arrival order.
using System.Collections.Generic;

namespace Obtanix.Utility
{
    public class PriorityQueue<T>
    {
        private readonly List<KeyValuePair<int, T>> _items = new List<KeyValuePair<int, T>>();

        public int Count { get { return _items.Count; } }

        public void Enqueue(T item, int priority)
        {
            int index = _items.FindIndex(entry => entry.Key > priority);
            _items.Insert(index < 0 ? _items.Count : index, new KeyValuePair<int, T>(priority, item));
        }

        public T Dequeue()
        {
            T item = _items[0].Value;
            _items.RemoveAt(0);
            return item;
        }

        public bool Remove(T item)
        {
            return _items.RemoveAll(entry => EqualityComparer<T>.Default.Equals(entry.Value, item)) > 0;
        }
    }
}

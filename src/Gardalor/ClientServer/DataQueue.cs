using System.Collections.Generic;
using System.Threading;

namespace Gardalor.ClientServer
{
    /// <summary>
    /// A bounded queue of items waiting to be sent to a client.
    /// </summary>
    public class DataQueue<T>
    {
        private readonly Queue<T> _items = new Queue<T>();
        private readonly int _capacity;
        private readonly bool _dropOldestWhenFull;
        private readonly bool _throwWhenFull;

        public DataQueue(int capacity, bool dropOldestWhenFull, bool throwWhenFull)
        {
            _capacity = capacity;
            _dropOldestWhenFull = dropOldestWhenFull;
            _throwWhenFull = throwWhenFull;
        }

        public int Count
        {
            get
            {
                lock (_items)
                {
                    return _items.Count;
                }
            }
        }

        /// <summary>
        /// Adds an item. When the queue is full, the oldest item or the new one is dropped, or the
        /// call throws, as the queue was made.
        /// </summary>
        public void Enqueue(T item)
        {
            lock (_items)
            {
                if (_items.Count >= _capacity)
                {
                    if (_throwWhenFull)
                    {
                        throw new System.InvalidOperationException("The queue is full");
                    }
                    if (!_dropOldestWhenFull)
                    {
                        return;
                    }
                    _items.Dequeue();
                }
                _items.Enqueue(item);
                Monitor.PulseAll(_items);
            }
        }

        public bool TryDequeue(out T item)
        {
            lock (_items)
            {
                return _items.TryDequeue(out item);
            }
        }

        /// <summary>
        /// Waits until the queue holds an item or the time runs out.
        /// </summary>
        public bool WaitForData(int milliseconds)
        {
            lock (_items)
            {
                return _items.Count > 0 || Monitor.Wait(_items, milliseconds);
            }
        }
    }
}

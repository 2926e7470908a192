using System.Collections.Generic;

namespace Galdabex.Lansario.Framework.Common.Queue
{
    /// <summary>
    /// File FIFO partagée entre threads. Dequeue sur une file vide rend default(T).
    /// </summary>
    public class QueueThreadSafe<T>
    {
        private readonly Queue<T> m_Queue = new Queue<T>();

        public int Count
        {
            get { lock (m_Queue) { return m_Queue.Count; } }
        }

        public void Enqueue(T item)
        {
            lock (m_Queue) { m_Queue.Enqueue(item); }
        }

        public T Dequeue()
        {
            lock (m_Queue)
            {
                // For a value type, an empty queue and an enqueued zero both give 0. Testing Count
                // first is not atomic with this call.
                return m_Queue.Count > 0 ? m_Queue.Dequeue() : default(T);
            }
        }

        public void Clear()
        {
            lock (m_Queue) { m_Queue.Clear(); }
        }
    }
}

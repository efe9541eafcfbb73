/*
 * Wraps a ConcurrentQueue: each Enqueue adds items, then drops the oldest until Count is within
 * Limit. Reads return copies or the newest item.
 */
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;

namespace VALRITO.Models.Generic.Queues
{
    /// <summary>
    /// A thread-safe queue that keeps only the newest Limit items; the BizTalk and Windows Server
    /// agents use it.
    /// </summary>
    public class FixedSizedQueue<T>
    {
        private int limit;
        ConcurrentQueue<T> q = new ConcurrentQueue<T>();

        public FixedSizedQueue(int limit)
        {
            this.Limit = limit;
        }

        /// <summary>
        /// Changing Limit trims nothing until the next Enqueue.
        /// </summary>
        public int Limit { get => limit; set => limit = value; }

        public void Enqueue(T obj)
        {
            q.Enqueue(obj);
            // Only this locked loop dequeues, so concurrent trimmers can't cut below Limit. With
            // Limit 3 and 5 items, the two oldest go.
            lock (this)
            {
                T overflow;
                while (q.Count > Limit && q.TryDequeue(out overflow)) ;
            }
        }

        public void Enqueue(List<T> objs)
        {
            // The items are all added before one trim. With Limit 2, enqueuing [a,b,c] into an
            // empty queue keeps b and c.
            foreach(T item in objs)
            {
                q.Enqueue(item);
            }
            lock (this)
            {
                T overflow;
                while (q.Count > Limit && q.TryDequeue(out overflow)) ;
            }
        }

        public int Count
        {
            get
            {
                return q.Count;
            }
        }

        public List<T> GetData()
        {
            // The copy runs oldest to newest and doesn't change on later enqueues.
            return q.ToArray().ToList();
        }

        public T GetLastOrDefault()
        {
            // This is the newest item, or default(T) when the queue is empty.
            return this.q.LastOrDefault();
        }
    }

}

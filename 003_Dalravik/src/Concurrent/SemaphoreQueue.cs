/*
 * Blocking producer-consumer queue: each Enqueue adds an item and releases one semaphore permit,
 * so the permit count tracks items no reader has claimed yet. A reader takes a permit first, then
 * removes an item in Pull under the shared lock. Clear holds that same lock, so no enqueue can
 * interleave while it drains permits.
 */
using System.Collections.Generic;
using System.Threading;
using Dalravik.LINQ;
using Dalravik.Logging;


namespace Dalravik.Concurrent
{
    internal class SemaphoreQueue<T> : IEnumerable<T>
    {
        private readonly Queue<T> queue;
        /// <summary>
        /// Lets an int capacity be assigned where a queue is expected, e.g.
        /// SemaphoreQueue&lt;string&gt; q = 16.
        /// </summary>
        public static implicit operator SemaphoreQueue<T>(int capacity) { return new SemaphoreQueue<T>(capacity); }

        public SemaphoreQueue() : this(1024) { }


        /// <summary>
        /// Starts with zero permits, so a reader blocks until an item is enqueued.
        /// </summary>
        Semaphore sem = new Semaphore(0, int.MaxValue);
        private readonly object lock1 = new object();

        public SemaphoreQueue(int capacity) { queue = new Queue<T>(capacity); }

        public void Enqueue(T o)
        {
            lock (lock1)
            {
                queue.Enqueue(o);
                // The permit is released after the item is added, so a woken reader always finds
                // an item to Pull.
                sem.Release();
            }
        }

        public T Dequeue()
        {
            try
            {
                sem.WaitOne();
                return Pull();
            }
            catch (ThreadInterruptedException e)
            {
                Clear();
                throw e;
            }
            catch (ThreadAbortException e)
            {
                Clear();
                throw e;
            }
        }

        /// <summary>
        /// Seconds become milliseconds, e.g. 1.5f gives 1500.
        /// </summary>
        protected internal T Dequeue(float second) { return Dequeue(NumberExt.intOf(second * 1000)); }
        public T Dequeue(int ms)
        {
            try
            {
                // On timeout no permit was taken, so nothing is removed and default(T) is
                // returned.
                return (sem.WaitOne(ms)) ? Pull() : default;
            }
            catch (ThreadInterruptedException e)
            {
                Clear();
                throw e;
            }
            catch (ThreadAbortException e)
            {
                Clear();
                throw e;
            }
        }

        /// <summary>
        /// Expects the caller to hold a permit already.
        /// </summary>
        protected internal T Pull() { lock (lock1) { return queue.Dequeue(); } }

        private static Logging.Logger logger = Logger.GetLogger();

        public void Clear()
        {
            lock (lock1)
            {
                if (Size > 0) logger.I("TsQueue ready to clear, count ({0})", Size);
                // Each permit taken within 50 ms counts as one item to remove.
                int drained = 0;
                while (sem.WaitOne(50)) drained++;
                // Only items whose permits were drained are removed; the rest belong to readers already woken.
                while (drained-- > 0 && queue.Count > 0) queue.Dequeue();
            }
        }

        public int Size { get { return queue.Count; } }
        /// <summary>
        /// Returns a snapshot copied under the lock.
        /// </summary>
        public IEnumerator<T> GetEnumerator() { lock (lock1) { return new List<T>(queue).GetEnumerator(); } }
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() { return GetEnumerator(); }
    }
}

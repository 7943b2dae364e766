/*
 * A FIFO queue over BlockingCollection with an optional bound. Enqueue blocks while the queue is
 * full, and Dequeue blocks while it is empty or waits up to a timeout. Consume and ConsumeEnd let
 * a consumer loop until producers declare that adding is finished.
 */
using System;
using System.Linq;
using System.Collections.Concurrent;
using System.Collections.Generic;
using Dalravik.Logging;

namespace Dalravik.Concurrent {
    public class TsQueue<T> {

        private static readonly Logger logger = Logger.GetLogger();

        private readonly BlockingCollection<T> bc;

        public DateTime LastEnqueueTime { get; private set; } = DateTime.Now;

        public TsQueue(int boundedCapacity = int.MaxValue) {
            // Zero or a negative value means unbounded.
            if (boundedCapacity <= 0) boundedCapacity = int.MaxValue;
            bc = new BlockingCollection<T>(boundedCapacity);
        }

        public void Enqueue(T o) {
            // Blocks while the bound is reached and throws once ConsumeEnd has been called.
            bc.Add(o);
            LastEnqueueTime = DateTime.Now;
        }

        public T Dequeue() => bc.Take();

        public T Dequeue(int millis) {
            // Returns default(T) on timeout; -1 waits indefinitely and 0 returns at once.
            bc.TryTake(out var out1, millis);
            return out1;
        }

        /// Clear queue
        public void Clear() {
            if (!IsEmpty) {
                var items = bc.ToArray();
                // More than ten items logs the total and the first five; otherwise every item is
                // logged.
                if (items.Length > 10) logger.Ictx($"Queue clear Total={items.Length} First {items.Take(5).logOf(",")}");
                else logger.Ictx("Queue clear " + items.logOf(","));
            }
            while (bc.TryTake(out var _)) ;
        }

        /// IsEmpty
        public bool IsEmpty => Count == 0;

        /// Count
        public int Count => bc.Count;

        /// Capacity > 0 이상 입력시에만 사용할 것
        public int Capacity => bc.BoundedCapacity - Count;

        public T[] ToArray => bc.ToArray();

        /// -- 소비자 : foreach를 돌면서 계속 처리
        public IEnumerable<T> Consume() => bc.GetConsumingEnumerable();

        /// -- 소비자 : 큐의 소비자 반복 종료 - IsAddingCompleted =true
        public void ConsumeEnd() => bc.CompleteAdding();

    }
}

using Dalravik.Logging;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using Dalravik.LINQ;

namespace Dalravik.Concurrent {
    /// <summary>
    /// Only multiple producers or-and single consumer, multiple-producer异步多线程写入，顺序消费
    /// Around stream concept: InputStream, OutputStream 
    /// It's thread-safe but lock-free, not allow multi-consumer!
    /// 灵活指定容量size，否则当生产速度大于消费速度的时候，内存会大量膨胀直至内存被耗尽
    /// </summary>
    public class TsQueue<T> {
        private static readonly Logger logger = Logger.GetLogger();
        readonly BlockingCollection<T> bc;
        public DateTime LastEnqueueTime { get; private set; } = DateTime.Now;
        public TsQueue(int boundedCapacity = int.MaxValue) {
            // Zero or a negative capacity means unbounded; BlockingCollection does not accept a
            // capacity below 1.
            if (boundedCapacity <= 0) {
                boundedCapacity = Int32.MaxValue;
            }

            bc = new BlockingCollection<T>(boundedCapacity);
        }
        /// <summary>
        /// 生产者入队,block if queue's storage busy
        /// </summary>
        public void Enqueue(T o) {
            // Blocks while the queue is full and throws once ConsumeEnd has been called. The time
            // is set only after the add returns.
            bc.Add(o);
            LastEnqueueTime = DateTime.Now;
        }

        /// <summary>
        /// 出队，取得一个对象，block filter it's empty;
        /// 请自动处理o 为null的时候
        /// </summary>
        /// <returns></returns>
        public T Dequeue() => bc.Take();
        /// <summary>
        /// 出队，取得一个对象，block filter it's empty;
        /// 请自动处理o 为null的时候
        /// </summary>
        /// <returns></returns>
        public T Dequeue(int millis) {
            // Gives default(T) on timeout, such as null or 0, so a stored default cannot be told
            // apart from a timeout; -1 waits without limit.
            bc.TryTake(out var item,millis);
            return item;
        }

        /// <summary>
        /// Clear recently addElement containers to empty state.
        /// </summary>
        public void Clear() {
            // The logged snapshot can differ from what the loop removes, because producers keep
            // adding. Above 10 items only the first 5 are logged.
            if (!IsEmpty) {
                var snap=bc.ToArray();
                if(snap.Length>10){
                    logger.Ictx($"Queue clear Total={snap.Length} First {snap.Take(5).logOf(",")}");
                }else{
                    logger.Ictx($"Queue clear "+snap.logOf(","));
                }
            }
            // Non-blocking drain until empty; items added while it runs may be removed as well.
            while (bc.TryTake(out var item)) {}
        }

        public bool IsEmpty => this.Count == 0;
        /// <summary>
        /// size of queue
        /// </summary>
        public int Count => bc.Count;
        /// <summary>
        ///  remaining capacity of queue
        /// </summary>
        public int Capacity => bc.BoundedCapacity - this.Count;
        public T[] ToArray => bc.ToArray();

        /// <summary>
        /// .Net定式 -- 
        /// BlockingCollection.Take方法实际上完成了BlockingCollection.TryTake方法的功能，只不过没有超时限制。
        /// 当collection在take资源而collection.IsCompleted=true的时候，收到异常
        /// Use it like this,the get Thread will be blocked if the collection is Empty:
        /// foreach (string item in collection.GetConsumingEnumerable()) { ...
        /// </summary>
        /// <returns>阻塞获得枚举</returns>
        public IEnumerable<T> Consume() => bc.GetConsumingEnumerable();

        /// <summary>
        /// Set queue non-append mode ,that mean no more element append later.
        /// All that to not need to let consumer wait
        /// only call once
        /// 调用此方法，队列的枚举会自动结束
        /// </summary>
        public void ConsumeEnd() => bc.CompleteAdding();
    }
}

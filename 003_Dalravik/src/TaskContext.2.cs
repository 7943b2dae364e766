/*
 * Provides task helpers. Settings reports and raises ThreadPool worker counts, and the startFunc
 * extensions on TaskContext.Default run a function through Task.Run, logging any exception before
 * it propagates to the awaiting code.
 */
using System.ComponentModel;
using System.Threading;
using System.Threading.Tasks;
using Dalravik.Logging;
using Dalravik.LINQ;

namespace Dalravik
{
    public static class TaskContext
    {
        /// <summary>Task相關操作的主要入口</summary>
        public static _Default Default { get; } = new _Default();
        public sealed class _Default { }

        /// <summary>Task相關操作的主要入口</summary>
        public static _WithLock WithLock { get; } = new _WithLock();
        public sealed class _WithLock { }

        /// <summary>Task Settings.</summary>
        public static _Settings Settings { get; } = new _Settings();

        [EditorBrowsable(EditorBrowsableState.Never)]
        public sealed class _Settings
        {
            static readonly Logger logger = Logger.GetLogger();

            /// <summary>取得目前正在使用的ThreadPool Thread數</summary>
            public int ActivePoolWorkers
            {
                get
                {
                    ThreadPool.GetAvailableThreads(out int availableWorkers, out int _);
                    ThreadPool.GetMaxThreads(out int maxWorkers, out int _);
                    // Busy workers are the maximum minus those still available, so a maximum of
                    // 32767 with 32760 available returns 7.
                    return maxWorkers - availableWorkers;
                }
            }
            /// <summary>由於ASP.NET會隨著時間讓能夠使用的ThreadPool數量降低，若需要大量Threads時需要主動調高
            /// 但請注意程式內其它可能也有操作ThreadPool，也有可能被增加非常多的Thread
            /// 另外，若程式中有共享Thread，建議,除非單執行緒，否則不要設定該值，會影響所有共享的部分</summary>
            public void SetMinPoolWorkers(int minWorker)
            {
                // Only the worker minimum changes, because the current I/O completion-thread
                // minimum is read here and passed back unchanged.
                ThreadPool.GetMinThreads(out int oldMinWorker, out int minIoThreads);
                // SetMinThreads returns false when it rejects the value, for example a worker
                // count above the pool maximum, and the assertion then reports the failure.
                bool rs = ThreadPool.SetMinThreads(minWorker, minIoThreads);
                LINQ.AssertExt.assertTrue(rs, "Min pool size change fail");
                logger.Ictx($"ThreadPool MinWorkerThreads change {oldMinWorker}->{minWorker}");
            }
        }
    }

    // 方便把一些普通的函式轉成task無需多加using，NEW不作為task一般使用不給intellisense
    [EditorBrowsable(EditorBrowsableState.Never)]
    public static class _ExtTask
    {
        public static Task<TResult> startFunc<T, TResult>(this TaskContext._Default a, System.Func<T, TResult> function, T arg)
            => a.startFunc(() => function.Invoke(arg));

        public static Task<TResult> startFunc<TResult>(this TaskContext._Default a, System.Func<TResult> function)
        {
            return Task.Run(() =>
            {
                try
                {
                    return function.Invoke();
                }
                catch (System.Exception ex)
                {
                    // The exception is logged inside the task, so it is recorded even if no caller
                    // ever observes the faulted task.
                    logger.E(ex);
                    ex.throwOriginStack();
                    throw;
                }
            });
        }
        static readonly Logger logger = Logger.GetLogger();
    }
}

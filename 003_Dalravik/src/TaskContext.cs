/*
 * Default and WithLock are empty marker objects that extension methods attach to, so calls read as
 * TaskContext.Default.startFunc(...). Settings reports how many thread-pool workers are in use and
 * can raise the minimum worker count. startFunc runs a function on the thread pool and logs any
 * exception before rethrowing it, so the returned Task faults with that exception.
 */
using Dalravik.LINQ;
using Dalravik.Logging;
using System;
using System.ComponentModel;
using System.Threading.Tasks;

namespace Dalravik
{
    public static class TaskContext
    {
        public static _Default Default { get; } = new _Default();
        /// <summary>
        /// Has no members of its own; it only serves as the receiver type for extension methods.
        /// </summary>
        public sealed class _Default
        {
        }

        public static _WithLock WithLock { get; } = new _WithLock();
        public sealed class _WithLock
        {
        }

        public static _Settings Settings { get; } = new _Settings();

        [EditorBrowsable(EditorBrowsableState.Never)]
        public sealed class _Settings
        {
            static readonly Logger logger = Logger.GetLogger();

            public int ActivePoolWorkers
            {
                get
                {
                    System.Threading.ThreadPool.GetAvailableThreads(out var nWorker_left, out _);
                    System.Threading.ThreadPool.GetMaxThreads(out var nWorker_max, out _);
                    // Max minus available gives the workers in use: with a maximum of 32767 and
                    // 32760 available, the result is 7.
                    return nWorker_max - nWorker_left;
                }
            }

            public void SetMinPoolWorkers(int minWorker)
            {
                System.Threading.ThreadPool.GetMinThreads(out var nCurMinWorker, out var nCurCompletionThreads);
                // The minimum for completion-port threads is passed back unchanged; SetMinThreads
                // returns false for a negative value or one above the maximum, and the assertion
                // then fails.
                System.Threading.ThreadPool.SetMinThreads(minWorker, nCurCompletionThreads)
                    .assertTrue("Min pool size change fail");
                logger.Ictx($"ThreadPool MinWorkerThreads change {nCurMinWorker}->{minWorker}");
            }
        }
    }

    [EditorBrowsable(EditorBrowsableState.Never)]
    public static class _ExtTask
    {
        static readonly Logger logger = Logger.GetLogger();

        public static Task<TResult> startFunc<T, TResult>(this TaskContext._Default _, Func<T, TResult> function, T arg)
            => startFunc(_, () => function(arg));

        public static Task<TResult> startFunc<TResult>(this TaskContext._Default _, Func<TResult> function)
            => Task.Run(() =>
            {
                try
                {
                    return function();
                }
                catch (Exception ex)
                {
                    // The exception is logged inside the task, so it shows up in the log even if
                    // nobody awaits the task.
                    logger.E(ex);
                    ex.throwOriginStack();
                    throw;
                }
            });
    }
}

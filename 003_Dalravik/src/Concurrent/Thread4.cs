using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

using Dalravik.Logging;
using Dalravik.LINQ;

namespace Dalravik.Concurrent {
    public static class Thread4 {
        private static Logger logger = Logger.GetLogger();
        /// <summary>
        /// Background threads do not keep the process alive. An unhandled exception in action ends
        /// the process.
        /// </summary>
        public static Thread Go(Action action, bool background = true) {
            Thread th = new Thread(new ThreadStart(() => {
                action();
            }));

            th.IsBackground = background;
            th.Start();

            return th;
        }

        /// <summary>
        /// Same as Go, but exceptions are logged instead of ending the process.
        /// </summary>
        public static Thread GoEx(Action action, bool background = true) {
            return Go(() => {
                try {
                    action();
                }
                catch (Exception ex) {
                    logger.E(ex);
                }
            }, background);
        }

        /// <summary>
        /// A null thread counts as not pooled.
        /// </summary>
        public static bool Pooled(this Thread source) => source != null && source.IsThreadPoolThread;

        /// <summary>
        /// Interrupt takes effect only when the thread blocks in a wait, sleep or join. A null
        /// thread returns true.
        /// </summary>
        public static bool Stop(this Thread source) {
            try {
                if (source != null)
                    source.Interrupt();
                return true;

            }
            catch (Exception ex) {
                logger.W(ex.Message);
            }

            return false;
        }
    }

    /// <summary>(EN) Helper to join newly created threads and wait for completion with a timeout.\n(KR) 새로 생성한 스레드들을 조인하고 타임아웃으로 완료 대기하는 도우미입니다.</summary>
    internal class ThreadGroup {
        readonly List<Thread> _threads = new List<Thread>();

        public int Count => _threads.Count;

        public Thread Start(Action action) {
            var t = ThreadContext.Default.start(action);
            _threads.Add(t);
            return t;
        }

        /// <summary>(EN) Joins every started thread with the timeout and clears the list.\n(KR) 시작된 모든 스레드를 타임아웃으로 조인한 뒤 목록을 비웁니다.</summary>
        /// <param name="timeout">timeout / 대기할 때 사용할 TimeSpan.</param>
        /// <returns>All signaled true / 모두 완료되었으면 true.</returns>
        public bool JoinClear(TimeSpan timeout) {
            // ToList forces every join before All runs, so a failed join does not skip joining the
            // remaining threads.
            bool r = _threads
                .Select(x => x.joinWait(timeout))
                .ToList()
                .All(x => x);
            // The list is cleared even when some joins timed out; those threads are no longer
            // tracked. An empty group returns true.
            _threads.Clear();
            return r;
        }
    }
}

/*
 * Starts work either on the thread pool or on dedicated threads, and offers thin helpers to size
 * the pool and to stop threads. The Ex variants wrap the action in a try/catch that logs the
 * exception, while the plain variants let it escape. Generic overloads capture their arguments in
 * a closure at call time and pass through to the single-Action forms. Each pool submission first
 * logs a warning when no worker or IO threads are free.
 */
using Dalravik.LINQ;
using Dalravik.Logging;
using System;
using System.Threading;
using Dalravik.Utils;

namespace Dalravik.Concurrent {
    public static class ThreadUtils {
        private static readonly Logger logger = Logger.GetLogger();
        // =========== Thread Utils ============
        public static bool ThBgMode { get; set; } = true;  // Auto stop when main Thread exit
        public static int GetCurrThreadID() => Interop32.GetCurrentThreadId();
        /// <summary>
        /// After call this,worker Thread will reuse idle Thread instead.
        /// </summary>
        private static bool PoolSizeMin(int min) {
            // The current minimums are read only so the IO completion minimum can be passed back
            // unchanged while the worker minimum changes.
            ThreadPool.GetMinThreads(out var workerMin, out var iocpMin);
            var okMin = ThreadPool.SetMinThreads(min, iocpMin);
            AssertExt.assertTrue(okMin, $"ThreadUtils InitPoolSize[{min}] Error");
            return okMin;
        }

        /// <summary>
        /// DescU:线程池并不需要扩大或缩小，它会创建最合理的数量，并且只保留一定时间的空闲线程
        /// Use Task instead
        /// </summary>
        [Obsolete("Use Task4.PoolSize(min)")]
        public static bool InitPoolSize(int min, int max) {
            var okMin = PoolSizeMin(min);
            ThreadPool.GetMaxThreads(out var workerMax, out var iocpMax);
            var okMax = ThreadPool.SetMaxThreads(max, iocpMax);
            // Both setters have already run at this point; the non-short-circuit & only combines
            // their results.
            var ok = okMin & okMax;
            AssertExt.assertTrue(ok, $"Thread pool size min({min}), max({max}) error");
            logger.I($"ThreadPool min({min}), max({max}) changed");
            return ok;
        }
        private static void ChkPoolsize() {
            ThreadPool.GetAvailableThreads(out var availWork, out var availIo);
            // Zero in either pool means new work items will queue until a thread frees up.
            if (availWork == 0 || availIo == 0) {
                logger.W($"ThreadPool starvation, avail work({availWork})/io({availIo})");
            }
        }
        public static int PoolSizeUse {
            get
            {
                ThreadPool.GetAvailableThreads(out var availWork, out var availIo);
                // Busy worker threads are the maximum minus the available count; with a maximum of
                // 32767 and 32760 available this gives 7.
                return PoolSizeMax - availWork;
            }
        }
        public static int PoolSizeMax {
            get
            {
                ThreadPool.GetMaxThreads(out var max, out var iocp);
                return max;
            }
        }

        // After call this,worker will reuse Thread.
        public static void InvokePoolEx(Action method) => InvokePool(() => {
            // Catching here keeps an exception from leaving a pool thread, where an unhandled
            // exception ends the process.
            try { method.Invoke(); } catch (Exception ex) { logger.E(ex); }
        });
        public static void InvokePoolEx<T>(Action<T> method, T arg) => InvokePoolEx(() => method.Invoke(arg));
        public static void InvokePoolEx<T1, T2>(Action<T1, T2> method, T1 arg1, T2 arg2) => InvokePoolEx(() => method.Invoke(arg1, arg2));
        public static void InvokePoolEx<T1, T2, T3>(Action<T1, T2, T3> method, T1 arg1, T2 arg2, T3 arg3) => InvokePoolEx(() => method.Invoke(arg1, arg2, arg3));
        public static void InvokePoolEx<T1, T2, T3, T4>(Action<T1, T2, T3, T4> method, T1 arg1, T2 arg2, T3 arg3, T4 arg4) => InvokePoolEx(() => method.Invoke(arg1, arg2, arg3, arg4));
        public static void InvokePool(Action method) {
            ChkPoolsize();
            // The state argument is unused; the action is captured in the lambda.
            ThreadPool.QueueUserWorkItem(_ => method.Invoke());
        }

        public static void InvokePool<T>(Action<T> method, T arg) => InvokePool(() => method.Invoke(arg));
        public static void InvokePool<T1, T2>(Action<T1, T2> method, T1 arg1, T2 arg2) => InvokePool(() => method.Invoke(arg1, arg2));
        public static void InvokePool<T1, T2, T3>(Action<T1, T2, T3> method, T1 arg1, T2 arg2, T3 arg3) => InvokePool(() => method.Invoke(arg1, arg2, arg3));
        public static void InvokePool<T1, T2, T3, T4>(Action<T1, T2, T3, T4> method, T1 arg1, T2 arg2, T3 arg3, T4 arg4) => InvokePool(() => method.Invoke(arg1, arg2, arg3, arg4));
        public static Thread InvokeEx(Action method) => Invoke(() => {
            try { method.Invoke(); } catch (Exception ex) { logger.E(ex); }
        });
        public static Thread InvokeEx<T>(Action<T> method, T arg) => InvokeEx(() => method.Invoke(arg));
        public static Thread InvokeEx<T1, T2>(Action<T1, T2> method, T1 arg1, T2 arg2) => InvokeEx(() => method.Invoke(arg1, arg2));
        public static Thread InvokeEx<T1, T2, T3>(Action<T1, T2, T3> method, T1 arg1, T2 arg2, T3 arg3) => InvokeEx(() => method.Invoke(arg1, arg2, arg3));
        public static Thread InvokeEx<T1, T2, T3, T4>(Action<T1, T2, T3, T4> method, T1 arg1, T2 arg2, T3 arg3, T4 arg4) => InvokeEx(() => method.Invoke(arg1, arg2, arg3, arg4));
        public static Thread Invoke(Action method) {
            // Runs on a new dedicated thread rather than on the pool, and returns the Thread so
            // callers can Join, Interrupt or Kill it.
            var th = new Thread(() => method.Invoke()) { IsBackground = ThBgMode };
            th.Start();
            return th;
        }
        public static Thread Invoke<T>(Action<T> method, T arg) => Invoke(() => method.Invoke(arg));
        public static Thread Invoke<T1, T2>(Action<T1, T2> method, T1 arg1, T2 arg2) => Invoke(() => method.Invoke(arg1, arg2));
        public static Thread Invoke<T1, T2, T3>(Action<T1, T2, T3> method, T1 arg1, T2 arg2, T3 arg3) => Invoke(() => method.Invoke(arg1, arg2, arg3));
        public static Thread Invoke<T1, T2, T3, T4>(Action<T1, T2, T3, T4> method, T1 arg1, T2 arg2, T3 arg3, T4 arg4) => Invoke(() => method.Invoke(arg1, arg2, arg3, arg4));

        public static bool Kill(Thread th) {
            if (th == null) { return false; }
            try {
                // Any exception raised by Abort is logged as a warning and reported as false.
                th.Abort();  // throw System.Threading.ThreadAbortException if abort self Thread
                return true;
            }
            catch (Exception ex) {
                logger.W(ex.Message);
                return false;
            }
        }

        [Obsolete("Use Interrupt")]
        public static bool Stop(Thread th) {
            if (th == null) {
                return false;
            }

            try {
                th.Interrupt(); // 调用该方法，使线程放弃所有等待以继续其他工作。
                // Join's result is only logged. The return value comes from IsAlive, so a thread
                // that ends just after the 50 ms still counts as not stopped.
                var ok = th.Join(50);  // 阻塞调用线程，直到正在终止的线程终止或经过指定的毫秒数
                logger.Dctx($"{th.Name}'s join result:{ok}");
                return !th.IsAlive;
            }
            catch (Exception ex) {
                logger.W(ex.Message);
                return false;
            }
        }
        public static bool Interrupt(Thread th) {
            if (th == null) { return false; }
            try {
                // This only posts a request: the target throws ThreadInterruptedException the next
                // time it blocks in a wait, sleep or join. A true result means the request was
                // made, not that the thread stopped.
                th.Interrupt();
                return true;
            }
            catch (Exception ex) {
                logger.W(ex.Message);
                return false;
            }
        }
        public static bool IsAlive(Thread th) {
            return th != null && th.IsAlive;
        }
    }
}

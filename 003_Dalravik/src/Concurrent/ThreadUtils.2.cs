/*
 * Static helpers that run delegates on the thread pool or on new dedicated threads, adjust and
 * inspect thread-pool worker counts, and interrupt or abort threads. The generic Invoke,
 * InvokePool and Ex overloads capture their arguments in a closure and pass it to the
 * single-Action version. The Ex variants wrap the call in a try/catch that logs the exception
 * instead of letting it escape the thread. ThBgMode is read each time Invoke creates a thread, so
 * changing it affects only threads started later.
 */
using System;
using System.Runtime.Remoting.Messaging;
using System.Threading;
using Dalravik.Logging;
using Spring.Threading;
using static Dalravik.LINQ.AssertExt;

namespace Dalravik.Concurrent {

	public static class ThreadUtils {

		private static readonly Logger logger = Logger.GetLogger();

		/// 백그라운드
		public static bool ThBgMode { get; set; } = true;

		public static int GetCurrThreadID() {
			return Interop32.GetCurrentThreadId();
		}

        /// Thread Pool - 작업쓰레드 최솟값
        private static bool PoolSizeMin(int min) {
            // The current I/O completion-thread minimum is read back so that only the worker
            // minimum changes; SetMinThreads returns false for a negative value or one above the
            // current maximum.
            ThreadPool.GetMinThreads(out int _, out int minIO);
            var setMinValue = ThreadPool.SetMinThreads(min, minIO);
            assertTrue(setMinValue, "ThreadUtils InitPoolSize[{0}] Error", min);
            return setMinValue;
        }

        /// Thread Pool - 작업쓰레드 최소/최대 할당
        [Obsolete("Use Task4.PoolSize(min)")]
        public static bool InitPoolSize(int min, int max) {
            // 스레드풀 최소 수량 설정
            var setMinValue = PoolSizeMin(min);

			// The minimum is set before the maximum, so a maximum below the new minimum makes
			// SetMaxThreads return false; for example, min 8 and max 4 leaves the maximum
			// unchanged and the result false.
			ThreadPool.GetMaxThreads(out int  _, out int maxIO);
			bool setMaxValue = ThreadPool.SetMaxThreads(max, maxIO); // 스레드풀 최대 수량 설정
			// The result is true only when both calls succeeded.
			var result = setMinValue & setMaxValue;
            assertTrue(result, "Thread pool size min({0}), max({1}) error", min, max);

            logger.I("ThreadPool min({0}), max({1}) changed", min, max);
            return result;
        }

        private static void ChkPoolsize() {
            ThreadPool.GetAvailableThreads(out int availThr, out int availIO);
            // Only a warning: the work item is still queued even when no worker or I/O thread is
            // available.
            if (availThr == 0 || availIO == 0) logger.W("ThreadPool starvation, avail work({0})/io({1})", availThr, availIO);
        }

		/// ThreadPool에서 사용 중인 작업쓰레드 수
		public static int PoolSizeUse {
			get {
				ThreadPool.GetAvailableThreads(out var activeWork, out _);
				// Busy workers are the maximum minus those still available; with a maximum of
				// 32767 and 32760 available, this returns 7.
				return PoolSizeMax - activeWork;
			}
		}
		public static int PoolSizeMax {
			get {
                ThreadPool.GetMaxThreads(out var maxWork, out _); 
				return maxWork;
			}
        }

        //=== [select one] InvokePool.. vs doTask..
        /// 실시간 인보크(non-blocking), 예외는 로깅
        public static void InvokePoolEx(Action method) => InvokePool(() => {
            try {
                method();
            } catch (Exception ex) {
                logger.E(ex);
            }
        });
        public static void InvokePoolEx<T>(Action<T> method, T arg) => InvokePoolEx(() => method(arg));
        public static void InvokePoolEx<T1, T2>(Action<T1, T2> method, T1 arg1, T2 arg2) => InvokePoolEx(() => method(arg1, arg2));
        public static void InvokePoolEx<T1, T2, T3>(Action<T1, T2, T3> method, T1 arg1, T2 arg2, T3 arg3) => InvokePoolEx(() => method(arg1, arg2, arg3));
        public static void InvokePoolEx<T1, T2, T3, T4>(Action<T1, T2, T3, T4> method, T1 arg1, T2 arg2, T3 arg3, T4 arg4) => InvokePoolEx(() => method(arg1, arg2, arg3, arg4));

        /// 실시간 인보크(non-blocking)
        public static void InvokePool(Action method) {
            // The starvation check runs once per queued item, before queueing.
            ChkPoolsize();
            // An exception escaping here goes unhandled on a pool thread and ends the process,
            // which is why the InvokePoolEx variants catch and log.
            ThreadPool.QueueUserWorkItem(_ => {
                method();
            });
		}		
		public static void InvokePool<T>(Action<T> method, T arg) => InvokePool(() => method(arg));
		public static void InvokePool<T1, T2>(Action<T1, T2> method, T1 arg1, T2 arg2) => InvokePool(() => method(arg1, arg2));
        public static void InvokePool<T1, T2, T3>(Action<T1, T2, T3> method, T1 arg1, T2 arg2, T3 arg3) => InvokePool(() => method(arg1, arg2, arg3));
		public static void InvokePool<T1, T2, T3, T4>(Action<T1, T2, T3, T4> method, T1 arg1, T2 arg2, T3 arg3, T4 arg4) => InvokePool(() => method(arg1, arg2, arg3, arg4));

        //=== Thread
        public static Thread InvokeEx(Action method) => Invoke(() => {
            try {
                method();
            } catch (Exception ex) {
                logger.E(ex);
            }
        });
        public static Thread InvokeEx<T>(Action<T> method, T arg) => InvokeEx(() => method(arg));
        public static Thread InvokeEx<T1, T2>(Action<T1, T2> method, T1 arg1, T2 arg2) => InvokeEx(() => method(arg1, arg2));
        public static Thread InvokeEx<T1, T2, T3>(Action<T1, T2, T3> method, T1 arg1, T2 arg2, T3 arg3) => InvokeEx(() => method(arg1, arg2, arg3));
        public static Thread InvokeEx<T1, T2, T3, T4>(Action<T1, T2, T3, T4> method, T1 arg1, T2 arg2, T3 arg3, T4 arg4) => InvokeEx(() => method(arg1, arg2, arg3, arg4));

        /// 새 스레드 생성
        public static Thread Invoke(Action method) {
            // A background thread does not keep the process alive at exit; ThBgMode defaults to
            // true.
            var t = new Thread(() => method()) { IsBackground = ThBgMode };
            t.Start(); // start thread. - non-blocking
            return t;
		}

        /// 새 스레드 생성
        public static Thread Invoke<T>(Action<T> method, T arg) => Invoke(() => method(arg));
        /// 새 스레드 생성
        public static Thread Invoke<T1, T2>(Action<T1, T2> method, T1 arg1, T2 arg2) => Invoke(() => method(arg1, arg2));
        /// 새 스레드 생성
        public static Thread Invoke<T1, T2, T3>(Action<T1, T2, T3> method, T1 arg1, T2 arg2, T3 arg3) => Invoke(() => method(arg1, arg2, arg3));
        /// 새 스레드 생성
        public static Thread Invoke<T1, T2, T3, T4>(Action<T1, T2, T3, T4> method, T1 arg1, T2 arg2, T3 arg3, T4 arg4) => Invoke(() => method(arg1, arg2, arg3, arg4));

        //=== kill vs stop - !!자원 점유(monitor pool 반환 누락)로 다른 스레드 blocking 문제!!

        /// <summary>Thread 강제종료</summary>
        public static bool Kill(Thread th) {
            if (th == null) return false;
            try {
                // Any exception raised by Abort is logged as a warning and reported as false.
                th.Abort();
                return true;
            } catch(Exception ex) {
                logger.W(ex.Message);
                return false;
            }
        }

        /// <summary>Thread 인터럽트 후 종료 대기</summary>
        /// <returns>if killed</returns>
        [Obsolete("Use Interrupt")]
        public static bool Stop(Thread th) {
            if (th == null) return false;
            try {
                // Interrupt only takes effect once the thread blocks in a wait, sleep or join;
                // after at most 50 ms of joining, the result is taken from IsAlive, not from the
                // join value.
                th.Interrupt();
                bool join = th.Join(50);
                logger.Dctx($"{th.Name}'s join result:{join}");
                return !th.IsAlive;
            } catch(Exception ex) {
                logger.W(ex.Message);
                return false;
            }
		}

        /// <summary>
        /// True only means the interrupt was requested; the thread may keep running until it next
        /// blocks.
        /// </summary>
        public static bool Interrupt(Thread th) {
            if (th == null) return false;
            try {
                th.Interrupt();
                return true;
            } catch (Exception ex) {
                logger.W(ex.Message);
                return false;
            }
        }

        public static bool IsAlive(Thread th) {
            // A null thread counts as not alive.
            return th != null && th.IsAlive;
        }
    }

}

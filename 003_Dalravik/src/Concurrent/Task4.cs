using Dalravik.Common;
using Dalravik.LINQ;
using Dalravik.Logging;
using System;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;

namespace Dalravik.Concurrent {
    public static class Task4 {
        private static Logger logger = Logger.GetLogger();
        /// <summary>
        /// Shared counter across all threads that call Idle.
        /// </summary>
        static private int idle = 1;

        [DllImport("kernel32.dll")]
        private static extern int GetCurrentThreadId();

        /// <summary> 
        /// CPU Fairness Yield as much as tick or so.
        /// </summary>
        public static void Idle(int tick = 100) {
            // Guards against modulo by zero or a negative tick.
            if (tick < 1) return;
            Interlocked.Increment(ref idle);
            // With tick = 100, about one call in 100 across all callers sleeps for 1 ms.
            if (idle % tick == 0)
                Thread.Sleep(1);
        }

        /// <summary>
        /// Native thread id, used by Affinity to match ProcessThread.Id.
        /// </summary>
        public static int ThreadId => GetCurrentThreadId();

        [Obsolete("Use TaskContext.Settings.SetMinPoolWorkers")]
        public static void PoolSize(int min) => TaskContext.Settings.SetMinPoolWorkers(min);

        [Obsolete("Use TaskContext.Settings.ActivePoolWorkers")]
        public static int UsePoolCount => TaskContext.Settings.ActivePoolWorkers;

        [Obsolete("Use TaskContext.Settings.SetMinPoolWorkers")]
        public static void PoolSize(int min, int max) => ThreadUtils.InitPoolSize(min, max);

        /// <summary>
        /// (EN) Exception-safe action wrapper. On exception, logger.E() is called and continue.\n(KR) 예외 안전 액션 래퍼. 예외 발생 시 logger.E() 호출 후 계속 진행.
        /// </summary>
        private static Action newActionEx(Action action) {
            // Exceptions are logged and swallowed, so Parallel.Invoke in WaitClone never sees
            // them.
            return new Action(() => {
                try {
                    action.Invoke();
                }
                catch (Exception ex) {
                    logger.E(ex);
                }
            });
        }

        public static Task Go(Action action) => ThreadExt.pool(false, action);
        public static Task Go<T>(Action<T> action, T arg) => Go(() => action(arg));
        public static Task Go<T1, T2>(Action<T1, T2> action, T1 arg1, T2 arg2) => Go(() => action(arg1, arg2));
        public static Task Go<T1, T2, T3>(Action<T1, T2, T3> action, T1 arg1, T2 arg2, T3 arg3) => Go(() => action(arg1, arg2, arg3));

        /// <summary>(EN) Runs the same action in clone worker count in parallel.\n(KR) 같은 액션을 clone 수만큼 병렬로 실행합니다.</summary>
        /// <param name="poolsize">(EN) Number of clone tasks.\n(KR) 복제할 작업 수.</param>
        /// <param name="action">(EN) The Action to run.\n(KR) 실행할 액션.</param>
        public static void WaitClone(int poolsize, Action action) {
            // Runs one wrapped copy per element of poolsize.loop() and blocks until every copy
            // finishes.
            Parallel.Invoke(poolsize.loop().Select(x => newActionEx(action)).ToArray());
        }

        /// <summary>
        /// (EN) Waits for all provided tasks to complete.\n(KR) 제공된 모든 작업이 완료될 때까지 대기합니다.
        /// </summary>
        /// <param name="source">(EN) Collection of Task to wait for.\n(KR) 대기할 Task 콜렉션.</param>
        /// <returns>(EN) The same collection as source.\n(KR) source와 같은 콜렉션.</returns>
        internal static System.Collections.Generic.IEnumerable<Task> WaitAll(System.Collections.Generic.IEnumerable<Task> source) {
            // Materialize once, because callers pass a lazy Select that starts tasks through Go;
            // enumerating it again would start them again.
            var o = source.ToArray();
            try {
                Task.WaitAll(o);
            }
            catch (AggregateException ex) {
                // Failures are logged, not rethrown; faulted tasks remain in the returned array.
                logger.E(ex);
            }
            // Return the array rather than source, so callers can inspect the tasks without
            // starting new ones.
            return o;
        }

        /// <summary>(EN) Starts and waits for all given actions (no timeout).\n(KR) 주어진 액션들을 모두 실행하여 완료될 때까지 대기합니다(타임아웃 없음).</summary>
        /// <param name="actions">(EN) Actions to start.\n(KR) 시작할 액션들.</param>
        /// <returns>(EN) Created tasks.\n(KR) 생성된 Task들.</returns>
        public static System.Collections.Generic.IEnumerable<Task> WaitAll(params Action[] actions) => WaitAll(actions.Select(x => Go(x)));

        /// <summary>(EN) Runs action in parallel for each arg and waits for all to complete (no timeout).\n(KR) 각 arg에 대해 병렬 실행 후 모두 완료될 때까지 대기(타임아웃 없음).</summary>
        /// <typeparam name="T">(EN) Argument type used to start tasks.\n(KR) 태스크를 시작하는 데 사용되는 인자 타입.</typeparam>
        /// <param name="action">(EN) Action to run per arg.\n(KR) 각 인자에 대해 실행할 액션.</param>
        /// <param name="args">(EN) Arguments to pass to action.\n(KR) 액션에 전달할 인자들.</param>
        /// <returns>(EN) Created tasks.\n(KR) 생성된 Task들.</returns>
        public static System.Collections.Generic.IEnumerable<Task> WaitAll<T>(Action<T> action, params T[] args) => WaitAll(args.Select(x => Go(action, x)));

        /// <summary>(EN) Starts actions and waits for all with timeout and cancellation.\n(KR) 액션들을 실행하고 타임아웃과 TaskCancel로 대기합니다.</summary>
        /// <param name="secondTimeout">(EN) Timeout in seconds.\n(KR) 초 단위 타임아웃.</param>
        /// <param name="cancel">(EN) TaskCancel to register started tasks.\n(KR) 시작된 작업을 등록할 TaskCancel.</param>
        public static bool WaitAll(float secondTimeout, TaskCancel cancel, params Action[] actions) {
            // ToArray starts each action exactly once and keeps the tasks in the same order as
            // actions.
            var tasks = actions.Select(x => Go(x)).ToArray();
            // Tasks are registered before waiting, so cancel.WaitAll can still wait for them after
            // a timeout here.
            foreach (var t in tasks) cancel.Add(t);
            // Returns false on timeout while the tasks keep running. A faulted task makes
            // Task.WaitAll throw AggregateException.
            return Task.WaitAll(tasks, secondTimeout.millis());
        }

        /// <summary>(EN) Runs action for multiple args in parallel with timeout and cancellation.\n(KR) 여러 인자에 대해 병렬 실행하여 타임아웃과 TaskCancel로 대기합니다.</summary>
        /// <typeparam name="T">(EN) Argument type.\n(KR) 인자 타입.</typeparam>
        /// <param name="secondTimeout">(EN) Timeout in seconds.\n(KR) 초 단위 타임아웃.</param>
        /// <param name="cancel">(EN) TaskCancel to register started tasks.\n(KR) 시작된 작업을 등록할 TaskCancel.</param>
        public static bool WaitAll<T>(float secondTimeout, TaskCancel cancel, Action<T> action, params T[] args) {
            // The tasks keep the order of args.
            var tasks = args.Select(x => Go(action, x)).ToArray();
            foreach (var t in tasks) cancel.Add(t);
            return Task.WaitAll(tasks, secondTimeout.millis());
        }

        /// <summary>(EN) Waits for any task to complete and returns its index. Returns -1 on timeout.\n(KR) 어떤 작업이든 완료될 때까지 대기하고 인덱스를 반환합니다. 시간 초과 시 -1 반환.</summary>
        /// <param name="secondTimeout">(EN) Timeout in seconds.\n(KR) 초 단위 타임아웃.</param>
        public static int WaitAny(float secondTimeout, params Action[] actions)
            => Task.WaitAny(actions.Select(x => Go(x)).ToArray(), secondTimeout.millis());

        public static int WaitAny(float secondTimeout, TaskCancel cancel, params Action[] actions) {
            var tasks = actions.Select(x => Go(x)).ToArray();
            foreach (var t in tasks) cancel.Add(t);
            // Returns the index into actions of the first task to finish, or -1 on timeout.
            return Task.WaitAny(tasks, secondTimeout.millis());
        }


        /// <summary>(EN) Waits for any task and returns corresponding arg, default if timeout.\n(KR) 어떤 작업이든 완료될 때까지 기다리고 해당 인자를, 시간 초과 시 기본값 반환.</summary>
        /// <param name="secondTimeout">(EN) Timeout in seconds.\n(KR) 초 단위 타임아웃.</param>
        public static T WaitAny<T>(float secondTimeout, Action<T> action, params T[] args) {
            // These tasks are not tracked anywhere; the others keep running after the first one
            // finishes.
            var i = Task.WaitAny(args.Select(x => Go(action, x)).ToArray(), secondTimeout.millis());
            // On timeout returns default(T), which cannot be told apart from an argument equal to
            // default, e.g. 0 for int.
            return i >= 0 ? args[i] : default(T);
        }

        /// <summary>
        /// Same as the untracked overload, but every started task is also added to cancel.
        /// </summary>
        public static T WaitAny<T>(float secondTimeout, TaskCancel cancel, Action<T> action, params T[] args) {
            var tasks = args.Select(x => Go(action, x)).ToArray();
            foreach (var t in tasks) cancel.Add(t);
            int i = Task.WaitAny(tasks, secondTimeout.millis());
            return i >= 0 ? args[i] : default(T);
        }
    }
}

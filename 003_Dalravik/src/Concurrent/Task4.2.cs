/*
 * Runs actions as tasks and waits on them in several ways, plus helpers for idling and for reading
 * the native thread id. Every Go overload closes its arguments into a parameterless Action and
 * hands it to ThreadExt.pool. Each WaitAll or WaitAny variant builds its task array through Go
 * before waiting. Variants that take a TaskCancel register every task with it before the wait
 * starts, and timeouts are given in seconds and converted with millis. The obsolete members only
 * forward to TaskContext.Settings or ThreadUtils.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Management;
using System.Threading;
using System.Threading.Tasks;

using Dalravik.Logging;
using Dalravik.Settings;
using Dalravik.LINQ;
using Dalravik.Common;
using System.Collections;
using System.Runtime.CompilerServices;
using System.Windows.Forms;
using System.Runtime.InteropServices;


namespace Dalravik.Concurrent
{
    public static class Task4
    {
        [Obsolete("Use TaskContext.Settings.SetMinPoolWorkers")]
        public static void PoolSize(int min) => TaskContext.Settings.SetMinPoolWorkers(min);
        [Obsolete("Use TaskContext.Settings.ActivePoolWorkers")]
        public static int UsePoolCount => TaskContext.Settings.ActivePoolWorkers;
        [Obsolete("Use TaskContext.Settings.SetMinPoolWorkers")]
        public static void PoolSize(int min, int max) { ThreadUtils.InitPoolSize(min, max); }

        static readonly Logger logger = Logger.GetLogger();


        /// <summary>
        /// Shared call counter for Idle; it starts at 1 and is raised only through Interlocked.
        /// </summary>
        static int idle = 1;
        public static void Idle(int tick = 100)
        {
            // A tick below 1 returns early, which also keeps the modulo below from dividing by
            // zero.
            if (tick < 1) return;

            Interlocked.Increment(ref idle);

            // Sleeps one millisecond on every tick-th call: with tick 100 and the counter starting
            // at 1, the first sleep comes on the 99th call, when the counter reaches 100.
            if (idle % tick == 0)
            {
                Thread.Sleep(1);
            }
        }

        [DllImport("kernel32.dll", CharSet = CharSet.Auto)]
        private static extern int GetCurrentThreadId();

        /// <summary>
        /// OS thread id of the caller, which matches ProcessThread.Id; Affinity uses it to find the
        /// current thread.
        /// </summary>
        public static int ThreadId { get => GetCurrentThreadId(); }

        /// <summary>
        /// Wraps an action so that any exception it throws is logged and not rethrown.
        /// </summary>
        static Action newActionEx(Action action)
        {
            return new Action(() =>
            {
                try
                {
                    action();
                }
                catch (Exception e)
                {
                    logger.E(e);
                }
            });
        }

        public static Task Go(Action action)
        {
            return ThreadExt.pool(false, action);
        }

        public static Task Go<T>(Action<T> action, T arg)
        {
            return Go(() => { action(arg); });
        }

        public static Task Go<T1, T2>(Action<T1, T2> action, T1 arg1, T2 arg2)
        {
            return Go(() => { action(arg1, arg2); });
        }

        public static Task Go<T1, T2, T3>(Action<T1, T2, T3> action, T1 arg1, T2 arg2, T3 arg3)
        {
            return Go(() => { action(arg1, arg2, arg3); });
        }


        public static void WaitClone(int poolsize, Action action)
        {
            // Each element of poolsize.loop() yields one wrapped copy of the same action.
            // Parallel.Invoke blocks until all of them have run, and because the wrappers log
            // their own exceptions, none reach it.
            Action[] actions = poolsize.loop().Select(x => newActionEx(action)).ToArray();
            Parallel.Invoke(actions);
        }


        internal static IEnumerable<Task> WaitAll(IEnumerable<Task> source)
        {
            // Materialising the lazy Select here starts each task exactly once; enumerating the
            // source again would call Go again and launch new tasks.
            Task[] tasks = source.ToArray();
            try
            {
                // A fault in any task is logged, not rethrown; the returned array lets the caller
                // inspect each task's status.
                Task.WaitAll(tasks);
            }
            catch (AggregateException e)
            {
                logger.E(e);
            }
            return tasks;
        }

        public static IEnumerable<Task> WaitAll(params Action[] actions)
        {
            return WaitAll(actions.Select(x => Go(x)));
        }

        public static IEnumerable<Task> WaitAll<T>(Action<T> action, params T[] args)
        {
            return WaitAll(args.Select(x => Go(action, x)));
        }
        

        public static bool WaitAll(float secondTimeout, TaskCancel cancel, params Action[] actions)
        {
            Task[] tasks = actions.Select(x => Go(x)).ToArray();
            
            foreach (Task t in tasks)
                cancel.Add(t);

            // Returns false when the timeout elapses first. Unlike the untimed overload, a faulted
            // task makes Task.WaitAll throw AggregateException to the caller here.
            bool bWaitAll = Task.WaitAll(tasks, secondTimeout.millis());
            return bWaitAll;
        }

        public static bool WaitAll<T>(float secondTimeout, TaskCancel cancel, Action<T> action, params T[] args)
        {
            Task[] tasks = args.Select(x => Go(action, x)).ToArray();
            
            foreach (Task t in tasks)
                cancel.Add(t);

            bool bWaitAll = Task.WaitAll(tasks, secondTimeout.millis());
            return bWaitAll;
        }

        public static int WaitAny(float secondTimeout, params Action[] actions)
        {
            Task[] tasks = actions.Select(x => Go(x)).ToArray();
            
            // Index of the first task to finish, or -1 on timeout.
            int index = Task.WaitAny(tasks, secondTimeout.millis());
            return index;
        }


        public static int WaitAny(float secondTimeout, TaskCancel cancel, params Action[] actions)
        {
            Task[] tasks = actions.Select(x => Go(x)).ToArray();
            
            foreach (Task t in tasks)
                cancel.Add(t);

            int index = Task.WaitAny(tasks, secondTimeout.millis());
            return index;
        }

        public static T WaitAny<T>(float secondTimeout, Action<T> action, params T[] args)
        {
            Task[] tasks = args.Select(x => Go(action, x)).ToArray();
            int index = Task.WaitAny(tasks, secondTimeout.millis());
            // Maps the finished task back to its argument: for args {5, 7, 9} with the second
            // finishing first, 7 is returned. On timeout default is returned, which cannot be told
            // apart from a default value inside args.
            return index >= 0 ? args[index] : default;
        }

        public static T WaitAny<T>(float secondTimeout, TaskCancel cancel, Action<T> action, params T[] args)
        {
            Task[] tasks = args.Select(x => Go(action, x)).ToArray();

            foreach (Task t in tasks)
                cancel.Add(t);

            int index = Task.WaitAny(tasks, secondTimeout.millis());
            return index >= 0 ? args[index] : default;
        }
    }
}

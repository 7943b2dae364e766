using System;
using System.Threading;
using System.Threading.Tasks;
using Dalravik.Concurrent;
using Dalravik.Logging;

namespace Dalravik.LINQ
{
    /// <summary>
    /// Starts work on a dedicated thread or on the pool. An exception in the work is logged
    /// instead of ending the process.
    /// </summary>
    public static class ThreadExt
    {
        static readonly Logger logger = Logger.GetLogger();

        /// <summary>
        /// A new started thread; a background one does not keep the process alive.
        /// </summary>
        public static Thread thread(bool background, Action action) => Thread4.GoEx(action, background);

        public static Thread thread(Action action) => thread(true, action);

        /// <summary>
        /// The work on the pool; longRunning gives it a thread of its own.
        /// </summary>
        public static Task pool(bool longRunning, Action action)
            => Task.Factory.StartNew(() =>
            {
                try { action(); }
                catch (Exception ex) { logger.E(ex); }
            }, longRunning ? TaskCreationOptions.LongRunning : TaskCreationOptions.None);

        public static Task pool(Action action) => pool(false, action);

        public static Thread start(this ThreadContext._Default _, Action action) => thread(true, action);

        public static Task start(this TaskContext._Default _, Action action) => pool(false, action);

        /// <summary>
        /// True when the thread ended within the timeout.
        /// </summary>
        public static bool joinWait(this Thread source, TimeSpan timeout) => source.Join(timeout);
    }
}

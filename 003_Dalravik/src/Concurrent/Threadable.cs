/*
 * Base for a worker that runs Run on a dedicated thread. Start sets IsAlive before launching so
 * Run can loop on it, and Stop clears it and interrupts the thread. Wait and Awake give subclasses
 * a private monitor for sleeping and waking the loop.
 */
using Dalravik.Logging;
using System;
using System.Threading;

namespace Dalravik.Concurrent {
    [Obsolete("deprecated")]
    [Serializable]
    public abstract class Threadable {
        private static readonly Logger logger = Logger.GetLogger();
        int _ThID;
        Thread _T;
        readonly object lock1 = new object();
        #region threadable
        public bool IsAlive { get; set; }

        protected int ThreadID { get => _ThID; }
        void ThreadProc() {
            // ThreadID stays 0 until the new thread reaches this line.
            _ThID = ThreadUtils.GetCurrThreadID();
            logger.D($"Thread '{ThreadID}' {GetType().FullName} started");
            Run(this);
            IsAlive = false;
        }

        protected virtual void Start() {
            IsAlive = true;
            _T = ThreadUtils.Invoke(ThreadProc);
        }
        internal virtual void _TStart() => Start();
        protected virtual void Stop() {
            IsAlive = false;
            // IsAlive is cleared first, so a Run that this interrupt wakes out of Wait with
            // ThreadInterruptedException already sees the loop flag as false.
            ThreadUtils.Interrupt(_T);
            logger.Dctx($"Thread '{ThreadID}' {GetType().FullName} stop request");
        }
        internal virtual void _TStop() => Stop();

        #endregion
        #region default Lock for convi
        protected bool Wait() => Wait(-1);
        protected bool Wait(int ms) => LockUtils.Wait(ms, lock1);
        protected virtual void Awake() => LockUtils.NotifyAll(lock1);
        #endregion
        protected abstract void Run(object state);
    }
}

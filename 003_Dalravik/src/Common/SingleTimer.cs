using System;
using System.Threading;
using Dalravik.Logging;

namespace Dalravik.Common
{
    /// <summary>
    /// A repeating timer that never runs its action twice at once: a tick that comes while the
    /// last one still runs is skipped. An exception is logged and the timer goes on.
    /// </summary>
    public class SingleTimer
    {
        static readonly Logger logger = Logger.GetLogger();
        readonly Action _action;
        Timer _timer;
        int _running;

        SingleTimer(Action action) => _action = action;

        public static SingleTimer Create(Action action) => new SingleTimer(action);

        public SingleTimer RepeatMin10() => Repeat(TimeSpan.FromMinutes(10));

        SingleTimer Repeat(TimeSpan period)
        {
            _timer = new Timer(_ => Tick(), null, TimeSpan.Zero, period);
            return this;
        }

        void Tick()
        {
            if (Interlocked.Exchange(ref _running, 1) == 1) return;
            try { _action(); }
            catch (Exception ex) { logger.E(ex); }
            finally { Volatile.Write(ref _running, 0); }
        }
    }
}

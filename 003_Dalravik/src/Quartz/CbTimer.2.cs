/*
 * Reusable callback timer around one System.Threading.Timer: Once and Repeat first cancel any
 * pending schedule, then swap in the new action and restart the timer. Each tick invokes whichever
 * action is current through DlgUtils.Invoke.
 */
using System;
using System.Threading;
using Dalravik.Utils;

namespace Dalravik.Quartz
{
    [Obsolete]
    public class CbTimer
    {
        private readonly Timer timer;
        private Action call;

        public CbTimer()
        {
            // This constructor leaves the timer disabled until Change is called.
            timer = new Timer(OnTime);
            GC.KeepAlive(timer);
        }

        public bool Once(Action method, int timeout)
        {
            Stop();
            this.call = method;
            return timer.Change(timeout, Timeout.Infinite);
        }

        public bool Repeat(Action method, int timeout)
        {
            Stop();
            this.call = method;
            // Due time and period are both timeout, so 300 fires at 300, 600, 900 ms and onward.
            return timer.Change(timeout, timeout);
        }

        public bool Stop()
        {
            return timer.Change(Timeout.Infinite, Timeout.Infinite);
        }

        private void OnTime(object obj)
        {
            DlgUtils.Invoke(call);
        }
    }
}

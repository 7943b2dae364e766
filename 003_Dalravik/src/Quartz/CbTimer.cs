/*
 * Keeps one thread-pool timer whose callback runs the action last passed to Once or Repeat. Each
 * of those stops the timer, swaps the action and re-arms it, and Stop disarms it without
 * disposing.
 */
using Dalravik.Utils;
using System;
using System.Threading;

namespace Dalravik.Quartz
{
    /// <summary>nested function with capturing disable</summary>
    [Obsolete]
    public class CbTimer
    {
        readonly Timer timer;
        Action call;
        public CbTimer()
        {
            // Created with no due time, so nothing fires until Once or Repeat is called.
            timer = new Timer(new TimerCallback(OnTime));
            GC.KeepAlive(timer);
        }

        public bool Once(Action method, int timeout)
        {
            Stop();
            call = method;
            return timer.Change(timeout, Timeout.Infinite);
        }
        public bool Repeat(Action method, int timeout)
        {
            Stop();
            call = method;
            return timer.Change(timeout, timeout);
        }
        public bool Stop()
        {
            return timer.Change(Timeout.Infinite, Timeout.Infinite);
        }

        void OnTime(object obj)
        {
            DlgUtils.Invoke(call);
        }
    }
}

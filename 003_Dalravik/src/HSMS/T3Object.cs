/*
 * Holds a sent message with a one-shot timer that runs the callback with that message when it
 * fires, unless StopTimer runs first. Both the timeout and StopTimer check the shared _stopped
 * flag through TrySetTrue before disposing the timer.
 */
using System;
using System.Threading;
using Dalravik.Common;
using Dalravik.SECSFlow.Core.Object;

namespace Dalravik.HSMS
{
    class T3Object
    {
        public SFMessage MsgSent { get; }
        private readonly Action<SFMessage> _callback;
        private readonly Timer _timer;

        private readonly AtomicBool _stopped = AtomicBool.Create();

        public T3Object(SFMessage send, Action<SFMessage> action, int second)
        {
            MsgSent = send;
            _callback = action;
            // The period is infinite, so the timer fires at most once, after the given number of
            // seconds.
            _timer = new Timer(OnTimeout, null, TimeSpan.FromSeconds(second), Timeout.InfiniteTimeSpan);
        }

        private void OnTimeout(object state)
        {
            if (_stopped.TrySetTrue)
            {
                _timer.Dispose();

                _callback(MsgSent);
            }
        }

        public void StopTimer()
        {
            if (_stopped.TrySetTrue)
            {
                _timer.Dispose();
            }
        }


        public override string ToString()
        {
            return MsgSent?.LogHeader ?? "T3Object";
        }
    }
}

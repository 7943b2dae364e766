/*
 * Starts a one-shot timer for a sent message and, when it fires, passes that message to the
 * callback, unless StopTimer has already set the shared flag.
 */
using System;
using System.Threading;
using Dalravik.Common;
using Dalravik.SECSFlow.Core.Object;

namespace Dalravik.HSMS {
    internal class T3Object {
        private readonly Action<SFMessage> _callback;
        private readonly Timer _timer;

        public SFMessage MsgSent { get; }

        private readonly AtomicBool _stopped = AtomicBool.Create();

        public T3Object(SFMessage send, Action<SFMessage> action, Int32 second) {
            MsgSent = send;
            _callback = action;

            _timer = new Timer(OnTimeout, null, TimeSpan.FromSeconds(second), Timeout.InfiniteTimeSpan);
        }

        private void OnTimeout(Object state) {
            // OnTimeout and StopTimer check the same flag before disposing the timer, so the
            // callback runs only if this check succeeds before a stop.
            if(_stopped.TrySetTrue) {
                _timer.Dispose();
                _callback.Invoke(MsgSent);
            }
        }

        public void StopTimer() {
            if(_stopped.TrySetTrue)
                _timer.Dispose();
        }

        public override String ToString() {
            return MsgSent?.LogHeader ?? nameof(T3Object);
        }
    }
}

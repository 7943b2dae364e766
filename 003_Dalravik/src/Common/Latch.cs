/*
 * A Lockable whose monitor hands a payload to waiters. The payload is set before the pulse inside
 * the same lock, so a woken waiter sees it once it reacquires the lock.
 */
using System.Threading;

namespace Dalravik.Common{
    internal class Latch<T> : Lockable {
        public T Payload { get; set; }
        public void NotifyWith(T payload) {
            lock (this) {
                Payload = payload;
                Monitor.Pulse(this);
            }
        }
        public void NotifyAllWith(T payload) {
            lock (this) {
                Payload = payload;
                Monitor.PulseAll(this);
            }
        }
    }
}

using System.Collections.Concurrent;
using Dalravik.Concurrent;
using Dalravik.Utils;
using static Dalravik.LINQ.MonitorExt;

namespace Dalravik.Common {
    /// <summary>latch를 미리 생성해두고, notifyWith(결과)로 값 전달</summary>
    internal class Latch<T> : Lockable { // this as Lockable

        /// <param name="payload">typed object to notify</param>
        public void NotifyWith(T payload) {
            // Payload is assigned before the wake-up so that a waiter resumed by it reads this
            // value.
            this.Payload = payload;
            notify(this); // this as Lockable
        }

        /// <param name="payload">typed object to notify</param>
        public void NotifyAllWith(T payload) {
            // All woken waiters read the same single Payload.
            this.Payload = payload;
            notifyAll(this); // this as Lockable
        }

        /// State typed object with the Latch
        public T Payload { get; set; }
    }
}

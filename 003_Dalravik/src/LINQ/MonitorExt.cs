/*
 * Adds Monitor-based locking, waiting and pulsing to ILockable objects. Waits and pulses first
 * take the object's own lock, as Monitor requires. For Lockable instances a wait also tracks a
 * waiter count and a FalseNotified flag, so notifyFalse can wake a waiter with a false result.
 */
using Dalravik.Common;
using System;
using System.Threading;

namespace Dalravik.LINQ {
    public static class MonitorExt {

        /// <summary>
        /// lockTaken starts false, and Monitor.Enter sets it to true once the lock is held.
        /// </summary>
        public static bool enter(this ILockable source) { var b = false; Monitor.Enter(source, ref b); return b; }
        public static bool enter(this ILockable source, System.TimeSpan timeout) => Monitor.TryEnter(source, timeout);
        /// <summary>
        /// Throws SynchronizationLockException if the calling thread does not hold the lock.
        /// </summary>
        public static void exit(this ILockable source) => Monitor.Exit(source);

        /// 説明: wait
        /// 引数は milliseconds。
        public static bool wait(this int milliseconds) => new Lockable().wait(milliseconds);
        /// <summary>
        /// Waits on a new Lockable that no other code here is given, so the call acts as a timed
        /// pause.
        /// </summary>
        public static bool wait(this TimeSpan source) => new Lockable().wait(source);
        public static bool wait(this ILockable source, int millis) {
            // Allows -1 (Timeout.Infinite) to mean no limit; any smaller value fails the
            // assertion.
            millis.btw(Timeout.Infinite, int.MaxValue).assertTrue($"-1 ~ int.MaxValue");
            return millis switch {
                Timeout.Infinite => source.wait(Timeout.InfiniteTimeSpan),
                _ => source.wait(TimeSpan.FromMilliseconds(millis)),
            };
        }
        public static bool wait(this ILockable source, TimeSpan timeout) {
            // Monitor.Wait rejects spans above int.MaxValue milliseconds, so TimeSpan.MaxValue
            // becomes infinite and any other negative span becomes an immediate check.
            if (timeout != Timeout.InfiniteTimeSpan) {
                if (timeout < TimeSpan.Zero) timeout = TimeSpan.Zero;
                else if (timeout == TimeSpan.MaxValue) timeout = Timeout.InfiniteTimeSpan;
            }
            lock (source) {
                Lockable lockable = source as Lockable;
                if (lockable != null) {
                    try {
                        lockable.FalseNotified = false;
                        lockable.IncrementWaitCount();
                        // Monitor.Wait releases the lock while waiting. A notifyFalse pulse makes
                        // Wait return true, but the result is then false; a timeout also returns
                        // false.
                        return Monitor.Wait(source, timeout) && !lockable.FalseNotified;
                    } finally {
                        lockable.DecrementWaitCount();
                    }
                } else {
                    return Monitor.Wait(source, timeout);
                }
            }
        }
        public static void notifyAll(this ILockable source) {
            lock (source) Monitor.PulseAll(source);
        }
        public static void notify(this ILockable source) { 
            // Pulse needs the caller to hold the lock, which is why the lock statement is here.
            lock (source) Monitor.Pulse(source); 
        }
        public static void notifyFalse(this Lockable source) {
            lock (source) {
                source.FalseNotified = true;
                Monitor.Pulse(source);
            }
        }
        public static void notifyFalseAll(this Lockable source) {
            lock (source) {
                source.FalseNotified = true;
                Monitor.PulseAll(source);
            }
        }
    }
}

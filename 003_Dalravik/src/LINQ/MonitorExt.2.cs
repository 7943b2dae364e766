/*
 * Monitor-based lock, wait and pulse helpers for ILockable objects. Each wait and notify takes the
 * object's lock itself, as Monitor requires. For a Lockable, wait also tracks the number of
 * waiters and a FalseNotified flag, so notifyFalse and notifyFalseAll wake waiters with a false
 * result, while notify and notifyAll wake them with true.
 */
using System;
using System.Threading;
using Dalravik.Common;

namespace Dalravik.LINQ;

/// <summary>
/// Wait/Notify for Lockable
/// </summary>
public static class MonitorExt
{
    /// <summary>
    /// Take lock
    /// </summary>
    public static bool enter(this ILockable source)
    {
        bool entered = false;
        // entered becomes true once the lock is taken; the caller must release it with exit on the
        // same thread.
        Monitor.Enter(source, ref entered);
        return entered;
    }
    /// <summary>
    /// Take lock
    /// </summary>
    public static bool enter(this ILockable source, TimeSpan timeout) => Monitor.TryEnter(source, timeout);
    /// <summary>
    /// Drop lock
    /// </summary>
    public static void exit(this ILockable source) => Monitor.Exit(source);
    /// <summary>
    /// Nothing else can pulse this fresh Lockable, so these overloads act as a sleep that returns
    /// false once the timeout elapses.
    /// </summary>
    public static bool wait(this int milliseconds) => new Lockable().wait(milliseconds);
    public static bool wait(this TimeSpan source) => new Lockable().wait(source);
    /// <param name="millis">0 ~ int.MaxValue, -1 = infinite timeout</param>
    public static bool wait(this ILockable source, int millis)
    {
        // Only -1 maps to an infinite wait; any other negative value fails the guard.
        AssertExt.assertTrue(NumberExt.btw(millis, -1, int.MaxValue), "-1 ~ int.MaxValue");
        if (millis == -1) return source.wait(Timeout.InfiniteTimeSpan);
        return source.wait(TimeSpan.FromMilliseconds(millis));
    }
    public static bool wait(this ILockable source, TimeSpan timeout)
    {
        // InfiniteTimeSpan is -1 ms and passes through. Other negative timeouts become zero, which
        // is an immediate check. MaxValue becomes infinite because Monitor.Wait rejects timeouts
        // beyond int.MaxValue milliseconds.
        if (timeout == Timeout.InfiniteTimeSpan) { } // OK
        else if (timeout < TimeSpan.Zero) timeout = TimeSpan.Zero;
        else if (timeout == TimeSpan.MaxValue) timeout = Timeout.InfiniteTimeSpan;
        lock (source)
        {
            if (source is Lockable L)
            {
                try
                {
                    // The flag is cleared before waiting, so the result is true only if a pulse
                    // arrives before the timeout and no notifyFalse set the flag meanwhile.
                    L.FalseNotified = false;
                    L.IncrementWaitCount();
                    return Monitor.Wait(source, timeout) && !L.FalseNotified;
                }
                finally
                {
                    // The count is decremented in finally, so it is restored even if Wait throws.
                    L.DecrementWaitCount();
                }
            }
            return Monitor.Wait(source, timeout);
        }
    }
    public static void notifyAll(this ILockable source) { lock (source) { Monitor.PulseAll(source); } }
    public static void notify(this ILockable source) { lock (source) { Monitor.Pulse(source); } }
    /// <summary>
    /// The flag is set before pulsing, under the same lock, so the woken waiter sees it and its
    /// wait returns false.
    /// </summary>
    public static void notifyFalse(this Lockable source)
    {
        lock (source)
        {
            source.FalseNotified = true;
            Monitor.Pulse(source);
        }
    }
    public static void notifyFalseAll(this Lockable source)
    {
        lock (source)
        {
            source.FalseNotified = true;
            Monitor.PulseAll(source);
        }
    }
}

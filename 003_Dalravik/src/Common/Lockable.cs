/*
 * Counts the threads waiting on the object with atomic increment and decrement, and carries the
 * FalseNotified flag that LatchListMap exposes to waiters.
 */
using System.Threading;

namespace Dalravik.Common {
    public class Lockable : ILockable
    {
        int _waitCount; // 当前wait 线程数 , multi-read single increase, lockfree
        public bool IsWaiting => WaitCount > 0;
        internal bool FalseNotified { get; set; }
        internal int WaitCount => Volatile.Read(ref _waitCount);
        internal void IncrementWaitCount() => Interlocked.Increment(ref _waitCount);
        internal void DecrementWaitCount() => Interlocked.Decrement(ref _waitCount);
    }
}

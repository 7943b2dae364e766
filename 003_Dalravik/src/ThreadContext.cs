/*
 * Holds empty Default and WithLock marker instances that extension methods can attach to.
 */
namespace Dalravik
{
    public static class ThreadContext
    {
        public static _Default Default { get; } = new _Default();
        public sealed class _Default
        {
        }

        public static _WithLock WithLock { get; } = new _WithLock();
        public sealed class _WithLock
        {
        }
    }
}

/*
 * Exposes two singleton instances, Default and WithLock, of empty sealed classes that have no
 * members of their own.
 */
namespace Dalravik
{
    public static class ThreadContext
    {
        /// <summary>Task相關操作的主要入口</summary>
        public static _Default Default { get; } = new _Default();
        public sealed class _Default { }

        /// <summary>Task相關操作的主要入口</summary>
        public static _WithLock WithLock { get; } = new _WithLock();
        public sealed class _WithLock { }
    }
}

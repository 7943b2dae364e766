/*
 * Provides two shared, stateless thread mode markers, default and with lock, as static properties
 * on an abstract holder.
 */
namespace Dalravik
{
    public abstract class  ThreadMode
    {
        protected ThreadMode()
        {
        }

        /// <summary>
        /// Initialized once, so callers can compare against these instances by reference.
        /// </summary>
        public static ValueThreadModeDefault Default { get; } = new ValueThreadModeDefault();
        public static ValueThreadModeWithLock WithLock { get; } = new ValueThreadModeWithLock();
    }

    public sealed class ValueThreadModeDefault
    {
        public ValueThreadModeDefault()
        {
        }
    }

    public sealed class ValueThreadModeWithLock
    {
        public ValueThreadModeWithLock()
        {
        }
    }
}

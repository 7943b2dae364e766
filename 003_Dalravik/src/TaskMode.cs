/*
 * Provides two shared, stateless task mode markers through static properties of an abstract holder
 * class.
 */
namespace Dalravik
{
    public abstract class  TaskMode
    {
        protected TaskMode()
        {
        }

        /// <summary>
        /// Each property is initialized once, so every read returns the same instance.
        /// </summary>
        public static ValueTaskModeDefault Default { get; } = new ValueTaskModeDefault();
        public static ValueTaskModeWithLock WithLock { get; } = new ValueTaskModeWithLock();
    }

    public sealed class ValueTaskModeDefault
    {
        public ValueTaskModeDefault()
        {
        }
    }

    public sealed class ValueTaskModeWithLock
    {
        public ValueTaskModeWithLock()
        {
        }
    }
}

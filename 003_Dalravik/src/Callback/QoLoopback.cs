/*
 * Empty queue object type that adds no members to QueueObject.
 */
namespace Dalravik.Callback
{
    class QoLoopback : QueueObject
    {
        public QoLoopback()
        {
        }
    }
}

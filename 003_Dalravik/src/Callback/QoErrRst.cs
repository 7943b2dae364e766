
/*
 * Empty queue object type that adds no members to QueueObject.
 */
namespace Dalravik.Callback
{
    class QoErrRst : QueueObject
    {
        public QoErrRst()
        {
        }
    }
}

/*
 * Defines queue message kinds as empty subclasses of the abstract QueueObject. A message's kind is
 * told apart by its runtime type alone, and every kind carries the same two untyped slots, Arg0
 * and Arg1.
 */
using System.Collections.Concurrent;
using Dalravik.LINQ;

namespace Dalravik.Callback {
    internal class QoRefresh : QueueObject { }
    internal class QoStop : QueueObject { }
    internal class QoSendFail : QueueObject { }
    internal class QoRecdUnk : QueueObject { }
    internal class QoTimeout : QueueObject { }
    internal class QoRecd : QueueObject { }
    internal class QoError : QueueObject { }
    internal class QoSent : QueueObject { }
    internal class QoLog : QueueObject { }
    internal class QoNotComm : QueueObject { }
    internal class QoComm : QueueObject { }

    internal abstract class QueueObject : Foco {
        public object Arg0 { get; set; }
        public object Arg1 { get; set; }
    }
}

using Dalravik.Common;
using Dalravik.Logging;

namespace Dalravik.Callback
{
    /// <summary>
    /// These types carry no data of their own, so only the type tells one queue message from
    /// another.
    /// </summary>
    class QoPoll : QueueObject { }

    /// <summary>
    /// Check chagned PC
    /// </summary>
    class QoChgdChk : QueueObject { }

    class QoFirstColtd : QueueObject { }
    class QoCbEndAllContd : QueueObject { }
    class QoCbEndFirst : QueueObject { }

    /// <summary>
    /// 파일 하나 생성되는 단위
    /// </summary>
    class QoChgdWord : QueueObject { }

    
    /// <summary>
    /// PLC Bit Relay의 Parameter 정보
    /// </summary>
    class QoChgdBit : QueueObject { }

}

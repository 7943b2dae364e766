/*
 * Empty marker classes whose concrete type alone is the message; none adds fields. Any payload
 * travels in the untyped Arg0 and Arg1 slots of the abstract QueueObject base, which derives from
 * Foco. The markers are internal with public parameterless constructors, and the base constructor
 * is protected so only subclasses can be created.
 */
namespace Dalravik.QO
{
	class QoErrRst : QueueObject
	{
		public QoErrRst() { }
	}
	class QoLoopback : QueueObject
	{
		public QoLoopback() { }
	}

	class QoRefresh : QueueObject
	{
		public QoRefresh() { }
	}

	class QoPoll : QueueObject
	{
		public QoPoll() { }
	}
	class QoChgdChk : QueueObject
	{
		public QoChgdChk() { }
	}
	class QoSleep : QueueObject
	{
		public QoSleep() { }
	}

	class QoFirstColtd : QueueObject
	{
		public QoFirstColtd() { }
	}

	class QoCbEndAllContd : QueueObject
	{
		public QoCbEndAllContd() { }
	}
	class QoCbEndFirst : QueueObject
	{
		public QoCbEndFirst() { }
	}
	class QoSendFail : QueueObject
	{
		public QoSendFail() { }
	}
	class QoRecdUnk : QueueObject
	{
		public QoRecdUnk() { }
	}

	class QoTimeout : QueueObject
	{
		public QoTimeout() { }
	}

	class QoRecd : QueueObject
	{
		public QoRecd() { }
	}

	class QoError : QueueObject
	{
		public QoError() { }
	}

	class QoSent : QueueObject
	{
		public QoSent() { }
	}
	class QoLog : QueueObject
	{
		public QoLog() { }
	}

	class QoChgdWord : QueueObject
	{
		public QoChgdWord() { }
	}

	class QoChgdBit : QueueObject
	{
		public QoChgdBit() { }
	}

	class QoNotComm : QueueObject
	{
		public QoNotComm() { }
	}

	class QoComm : QueueObject
	{
		public QoComm() { }
	}


	public abstract class QueueObject : Foco
	{
		/// <summary>
		/// These slots are untyped, so a receiver must cast to whatever type the creator stored,
		/// and either may be null.
		/// </summary>
		public object Arg0 { set; get; }
		public object Arg1 { set; get; }
		protected QueueObject() { }
	}
}

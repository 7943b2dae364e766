namespace Dalravik.Callback {
	#region Callback/Queueing
	#region CHATBoth QueueObject(s)
	/// <summary>Queue object type</summary>
	internal class QoRefresh: QueueObject { }
	#endregion

	#region CHATRF QueueObject(s)
	/// <summary>Queue object type</summary>
	internal class QoStop: QueueObject { }
	/// <summary>Queue object type</summary>
	internal class QoSendFail: QueueObject { }
	/// <summary>Queue object type</summary>
	internal class QoRecdUnk: QueueObject { }
	/// <summary>Queue object type</summary>
	internal class QoTimeout: QueueObject { }
	/// <summary>Queue object type</summary>
	internal class QoRecd: QueueObject { }
	/// <summary>Queue object type</summary>
	internal class QoError: QueueObject { }
	/// <summary>Queue object type</summary>
	internal class QoSent: QueueObject { }
	/// <summary>Queue object type</summary>
	internal class QoLog: QueueObject { }
	#endregion

	#region FpcChat QueueObject(s)
	/// <summary>Queue object type</summary>
	internal class QoNotComm: QueueObject { }
	/// <summary>Queue object type</summary>
	internal class QoComm: QueueObject { }
	#endregion

	#region Compose QueueObject(s)
	/// <summary>Queue object</summary>
	internal abstract class QueueObject: Foco {
		/// <summary>Arg0</summary>
		public object Arg0 { get; set; }
		/// <summary>Arg1</summary>
		public object Arg1 { get; set; }
	}
	#endregion
	#endregion
}

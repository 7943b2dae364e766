namespace Dalravik.PLC {
	/// <summary>매스캔 큐 오브젝트</summary>
	internal class QoEveryScan: Callback.QueueObject { }
	/// <summary>스캔 시간 큐 오브젝트</summary>
	internal class QoScanTime: Callback.QueueObject { }
	/// <summary>바뀜 유무 내지 큐 오브젝트</summary>
	internal class QoChgdChk: Callback.QueueObject { }
	/// <summary>바뀐 비트 큐 오브젝트</summary>
	internal class QoChgdBit: Callback.QueueObject { }
	/// <summary>바뀐 워드 큐 오브젝트</summary>
	internal class QoChgdWord: Callback.QueueObject { }
}

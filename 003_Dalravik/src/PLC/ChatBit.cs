/*
 * Filters a byte so that WatchedValue only takes a new value once InValue has held it unchanged
 * for more than Timeout milliseconds.
 */
namespace Dalravik.PLC {
	/// <summary>FpcChat internal BIT</summary>
	internal class ChatBit {
		#region Constructor
		/// <summary>Initializes an instance with InitV</summary>
		public ChatBit(byte initV) {
			// Backdating New1Time by an hour lets the first InValue set pass straight through when
			// Timeout is under an hour.
			NewValue = initV; New1Time = System.DateTime.Now.AddHours(-1);
		}
		#endregion

		#region Properties
		/// <summary>Timeout value in millisecond</summary>
		public int Timeout { private get; set; }
		/// <summary>WatchedValue</summary>
		public byte WatchedValue { get; private set; }
		/// <summary>NewValue</summary>
		private byte NewValue { get; set; }
		/// <summary>New1 Sent Time</summary>
		private System.DateTime New1Time { get; set; }
		private bool Preserve { get { return (System.DateTime.Now - New1Time).TotalMilliseconds > Timeout; } }
		#endregion

		#region Methods
		/// <summary>Invalue</summary>
		public byte InValue { set {
			// A change restarts the window; e.g. with Timeout 500, a value set at 0 ms and set
			// again at 600 ms is copied then.
			if (NewValue != value) New1Time = System.DateTime.Now;
			NewValue = value;
			if (Preserve) WatchedValue = NewValue;
		} }
		#endregion
	}
}

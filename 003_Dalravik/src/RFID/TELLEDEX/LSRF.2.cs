/*
 * Sets up a serial port for 9600 baud, 8 data bits, no parity and one stop bit, and passes
 * opening, writing, reading and closing through to it.
 */
using System.IO.Ports;
using Dalravik.IO;
using Dalravik.LINQ;
using Dalravik.Utils;

namespace Dalravik.RFID.TELLEDEX {
	/// <summary>
	/// LS Industry Systems의 RF 장비
	/// </summary>
	[System.Obsolete("Use TelledexRF")]
	public abstract class LsRF : IffComm {
		#region Internal Devices
		/// <summary>직렬 포트</summary>
		private readonly SerialComm h = new SerialComm();
		#endregion

		/// <summary>Constructs an instance</summary>
		public LsRF() {
			h.BaudRate = 9600;
			h.Parity = Parity.None;
			h.DataBits = 8;
			h.StopBits = StopBits.One;
			h.Handshake = Handshake.None;
			h.NewLine = System.Environment.NewLine;
		}

		#region Properities
		/// <summary>직렬 포트</summary>
		public SerialComm H { get { return h; } }
		#endregion

		#region Internal Functions
		/// <summary>
		/// Appends the byte sum of the whole buffer, which wraps modulo 256; e.g. 0xF0 and 0x20
		/// give 0x10.
		/// </summary>
		internal void MakeChecksum(MemoryBuffer mb) {
			byte chksum = 0;
			foreach (byte b in mb.ToBytes) chksum += b;
			mb.Append(new[] { chksum });
		}

		/// <summary>Opens</summary>
		internal virtual void Open() {
			h.Open();
			// The read timeout is set after opening; AdjTimeout turns the default T6 of 2 into
			// 2000 ms.
			H.ReadTimeout = AdjTimeout(T6);
		}
		/// <summary>송신</summary>
		internal virtual void Write(byte[] bs) {
			h.Write(bs);
		}
		/// <summary>수신</summary>
		internal virtual byte[] ReadBytes(int size) {
			return h.ReadBytes(size);
		}
		/// <summary>연결 종료</summary>
		internal virtual void Close() {
			h.QuietClose();
		}
		#endregion
	}
}

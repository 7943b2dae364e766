/*
 * A single PLC bit held in one byte. It reads as on only when that byte equals BYTE1, and Encode
 * and Decode move it as a one-byte array. It adds an auto-off flag and a split-word link that is
 * not serialized, and shows its address as device, four-digit address and hex bit index.
 */
using System;

namespace Dalravik.PLC.Model {
	[System.Serializable]
	public abstract class BitBlock : Block {
		byte b = 0;

		//wait for ON / OFF
		public int WatchTime { get; set; } // tick to mil

		/// <summary>
		/// OFF상태를 refer 했을경우 On을 돌려주고 off로 돌리는 기능임
		/// </summary>
		public bool IsAutoOff { get; set; }
		public bool IsSplitWord { get; set; }

		[NonSerialized]
		WordBlock nonSplitWd = null;
		public WordBlock NonSplitWord { get { return nonSplitWd; } set { nonSplitWd = value; } }

		public static implicit operator bool(BitBlock block) {
			return block.IsBitOn;
		}

		public DateTime BitOnTime { get; set; } = DateTime.Now;

		public override bool IsBit { get { return true; } }
		public override string Value { get { return IsBitOn ? "1" : "0"; } set { } }
		public byte Byte { get { return b; } set { b = value; } }
		/// <summary>
		/// Any byte other than BYTE1 reads as off, e.g. 0x02 reads OFF; the setter only ever stores
		/// BYTE1 or BYTE0.
		/// </summary>
		public bool IsBitOn { get { return (BYTE1 == b); } set { b = value ? BYTE1 : BYTE0; } }
		public override byte[] Encode { get { return new byte[] { IsBitOn ? BYTE1 : BYTE0 }; } }
		public override T Clone<T>() {
			return (T)base.MemberwiseClone();
		}

		/// <summary>
		/// Only the first byte is kept; an empty array throws IndexOutOfRangeException.
		/// </summary>
		public override void Decode(byte[] bs) {
			b = bs[0];
		}

		public override string ToString() {
#pragma warning disable IDE1005
			// The " /R" suffix marks an auto-off bit that is currently off.
			return string.Format("[{0}] [1] {1,-20} [{2}]",  DspAddr, Name, IsBitOn ? "ON" : "OFF") 
#pragma warning restore IDE1005
				+ ((IsAutoOff && !IsBitOn) ? " /R" : "") 
				+ " " + LogKind();
		}


		/// <summary>
		/// Address 12 with bit index 10 gives "0012.A" after the device text.
		/// </summary>
		public override string DspAddr { get { return string.Format("{0}{1:D4}.{2:X}", Device, Address, BitIndex); } }
	}
}

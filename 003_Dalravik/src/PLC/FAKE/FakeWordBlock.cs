/*
 * A word block whose decoders all yield an empty string and whose Encode yields a zero-length byte
 * array, so decoding always leaves OrgValue empty.
 */
using System;

using Dalravik.PLC.Model;

namespace Dalravik.PLC.FAKE {
	[Serializable]
	public class FakeWordBlock : WordBlock {
		/// <summary>
		/// Decode still passes this empty text through CheckWordChgdPropAndSetValue, so ValueChgd
		/// is true only when the previous OrgValue was non-empty.
		/// </summary>
		protected override string DecodeAscii(byte[] bs) {
			return string.Empty;
		}

		protected override string Decode2Int(byte[] bs) {
			return string.Empty;
		}

		protected override string Decode2Float(byte[] bs) {
			return string.Empty;
		}

		protected override string Decode1Ushort(byte[] bs) {
			return string.Empty;
		}

		protected override string Decode1Short(byte[] bs) {
			return string.Empty;
		}

		public override byte[] Encode {
			get { return new byte[0]; }
		}
	}
}

/*
 * Splits each byte of a buffer into its high and low nibbles, so 0x29 becomes 2 then 9.
 */
using System.Linq;
using Dalravik.Utils;

namespace Dalravik.PLC {
	/// <summary>LINQ</summary>
	static class LINQ {
		/// <summary>Unpack</summary>
		public static MemoryBuffer makeBCD(this MemoryBuffer org) {
			int x = org.Length * 2;
			MemoryBuffer t = new MemoryBuffer(x);
			for (; t.Length < x; ) {
				int k = org.ReadByte();
				t.Append(k >> 4);
				t.Append(k & 0x0F);
			}
			return t;
		}
	}
}

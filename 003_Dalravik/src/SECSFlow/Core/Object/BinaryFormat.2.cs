/*
 * Models a SECS-II binary item whose text form is byte values separated by spaces. Constructors
 * build a single byte checked to be within 0–255. Encode parses the text into bytes unless Arrays
 * is already set. Both Encode and Decode render the bytes back to text, or for large payloads only
 * the byte count.
 */
using System;
using Dalravik.LINQ;
using Dalravik.SECSFlow.Core.Utils;
using Dalravik.Utils;

namespace Dalravik.SECSFlow.Core.Object
{
	[Serializable]
	public class BinaryFormat:Format
	{
		public const int TYPE = 0x20;
		public static int BIG_LENGTH_KB = 128;

		public BinaryFormat() : this(string.Empty, 0) {}
		public BinaryFormat(int value) : this(string.Empty, value) {}
		public BinaryFormat(string name, int value) {
			bool b = value.btw(0, 255);
			Assert.IsTrue(b, 
				"B {0} 0~255, {1}", name, value);
			Length = 1;
			Name = name;
			OriginValue = value.ToString();
		}
		public BinaryFormat(string name, Enum v) {
			Length = 1;
			Name = name;
			EnumValue = v;
		}
		[Obsolete("Deprecated Use BinaryFormat(string name, int value)")]
		public BinaryFormat(int length, string name, int value) : this(name, value) {}

		public override int Type { get { return TYPE; } }
		public override string LogType { get { return "B"; } }

		private byte OneValue(string s) {
			bool b = s.intOf(0).btw(0, 255);
			Assert.IsTrue(b, "{0} range 0~255, value:'{1}'", TreeString(), s);
			return Convert.ToByte(s);
		}

		private String ArrayToOrgValue() { return Arrays.join(" "); }

		/// <summary>
		/// True once the payload reaches BIG_LENGTH_KB as converted by ByteUnit.Kilo.
		/// </summary>
		public bool IsBigLength { get { return Arrays.Length >= ByteUnit.Kilo.intOf(BIG_LENGTH_KB); } }

		internal override void Encode(MemoryBuffer mb) {
			if(Arrays.empty()) {
				Arrays = new byte[Length];
				if(!Value.empty()) {
					// Tokens fill the bytes in order and any extra tokens are dropped: with Length
					// 3, "1 2" gives 01 02 00 and "1 2 3 4" gives 01 02 03.
					var xs = Value.Split(' ');
					for(int i=0; i<xs.Length.min(Length); ++i) Arrays[i] = OneValue(xs[i]);
				}
			}
			else Length = Arrays.Length;

			AppendLengthAndArrays(mb);
			mb.Append(Arrays);
			if(!HasAlias) {
				// Large payloads log only their byte count instead of every byte.
				if(IsBigLength) OriginValue = Length.ToString();
				else OriginValue = ArrayToOrgValue();
			}
		}

		internal override void Decode() {
			if(IsBigLength) OriginValue = Length.ToString();
			else OriginValue = ArrayToOrgValue();
		}

		public override string TreeString() {
			var name = Name.empty() ? string.Empty : Name + " ";
			string value = Value ?? string.Empty;
			string alias = HasAlias ? " [*{0}]".format(OriginValue) : string.Empty;
			return "{0} [{1}{2}] {3}'{4}'{5}".format(LogType, Length, string.Empty, name, value, alias);
		}
	}
}

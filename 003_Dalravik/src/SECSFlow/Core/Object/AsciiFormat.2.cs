/*
 * Models a SECS-II ASCII item. The text lives in OriginValue. Encode turns it into bytes with the
 * shared CharSet code page and writes the format byte, the length and the data. Decode turns
 * received bytes back into text. Fixed-length items pad or cut the bytes to Length, while
 * variable-length items take Length from the encoded byte count.
 */
using System;
using System.Text;
using Dalravik.LINQ;
using Dalravik.SECSFlow.Core.Utils;
using Dalravik.Utils;

namespace Dalravik.SECSFlow.Core.Object
{
	[Serializable]
	public class AsciiFormat:Format
	{
		/// <summary>
		/// Shared by every AsciiFormat, so reassigning it changes how all ASCII items encode and
		/// decode.
		/// </summary>
		public static Encoding CharSet = Encoding.Default;
		public const int TYPE = 0x40;

		public AsciiFormat() : this(string.Empty) {}
		public AsciiFormat(string value) : this(string.Empty, value) {}
		public AsciiFormat(string name, int value) : this(name, value.ToString()) { }
		/// <summary>
		/// Builds a variable-length item whose Length is the character count; a null value becomes
		/// empty text.
		/// </summary>
		public AsciiFormat(string name, string value) {
			IsFixedLength = false;
			Length = value == null ? 0 : value.Length;
			Name = name;
			Value = value == null ? string.Empty : value;
        }
		public AsciiFormat(int length, string name, string value) : this(length, name, value, false) {}
		public AsciiFormat(int length, string name, string value, bool padLeft) {
			Length = length;
			Name = name;
			Value = value;
		}

		protected override bool CheckStrictValue(IFormat recd) {
			// Both sides are trimmed first, so a received "AB  " still matches a defined "AB".
			bool match = recd.OriginValue.Trim().Equals(OriginValue.Trim());
			if(!match) Comment = "xxxxx StrictValue mismatch";
			return match;
		}

		public override bool IsWellKnown(IFormat recdF) {
			if( !base.IsWellKnown(recdF) ) return false;
			if(IsFixedLength) {
				// Only a fixed-length defined item rejects longer received data; variable-length
				// items accept any length.
				if(recdF.Length > Length) {
					recdF.Message.UnkCode = 11; //Data too Long
					Comment = "xxxxx Data Too Long";
					return false;
				}
			}
			return true;
		}

		public override int Type { get { return TYPE; } }
		public override bool IsAsciiFormat { get { return true; } }

		public override int IntValue { set { Value = value.ToString(); } }

		public override string Value {
			set { 
				// Unlike the base setter, the text is kept untrimmed and empty stays empty.
				Assert.NotNull(value, "{0} value is null", Name);
				OriginValue = value;
				Arrays = new byte[0]; 
			}
		}

		public override string TreeString() {
			var name = Name.empty() ? string.Empty : Name + " ";
			string value = Value == null ? string.Empty : Value;
			string alias = HasAlias ? " [*{0}]".format(OriginValue) : string.Empty;
			return "{0} [{1}{2}] {3}'{4}'{5}".format(LogType, Length, IsFixedLength?string.Empty:"V", name, value, alias);
		}

		public override string LogType { get { return "A"; } }

		internal override void Encode(MemoryBuffer mb) {
			if(Arrays.empty()) {
				byte[] b = Value.bytesOf(CharSet.CodePage);
				if(IsFixedLength) {
					// Space-filled buffer of Length bytes: with Length 6, "AB" gives AB plus four
					// spaces, and "ABCDEFGH" keeps only ABCDEF.
					Arrays = DalravikExt.space(new byte[Length]);
					Array.Copy(b, 0, Arrays, 0, Length.min(b.Length));
				} else
				{
					Length = b.Length;
					Arrays = b;
				}
			}
			AppendLengthAndArrays(mb);
			mb.Append(Arrays);
			// OriginValue is reread from the written bytes, so it shows any padding or cut; items
			// with aliases keep their original key.
			if(!HasAlias) OriginValue = Arrays.asciiOf(CharSet.CodePage);
		}

		internal override void Decode() {
			OriginValue = Arrays.asciiOf(CharSet.CodePage);
		}
	}
}

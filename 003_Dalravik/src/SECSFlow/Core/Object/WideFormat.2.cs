/*
 * Models a SECS-II wide-character item. Encode turns the text into bytes with CodePage and stores
 * them after a two-byte CodeSEMI prefix. Decode reads the prefix back before turning the remaining
 * bytes into text. The length check against received data works the same way as in AsciiFormat.
 */
using System;
using Dalravik.LINQ;
using Dalravik.SECSFlow.Core.Utils;
using Dalravik.Utils;

namespace Dalravik.SECSFlow.Core.Object
{
	[Serializable]
	public class WideFormat : Format
	{
		public const int TYPE = 0x48;

		public WideFormat() {
			// New items start with CodeSEMI 10, which Encode writes as the bytes 00 0A.
			CodeSEMI = 10;
		}
		
		public int CodeSEMI { get; set; }
		int CodePage { get { return CodeSEMI == 10 ? 51949 : 51949; } }

		public override string LogType { get { return "W"; } }

		public override bool IsAsciiFormat { get { return true; } }

		public override bool IsWellKnown(IFormat recdF) {
			if( !base.IsWellKnown(recdF) ) return false;
			if(IsFixedLength) {
				if(recdF.Length > Length) {
					recdF.Message.UnkCode = 11; //Data too Long
					Comment = "xxxxx Data Too Long";
					return false;
				}
			}
			return true;
		}

		public override string TreeString() {
			var name = Name.empty() ? string.Empty : Name + " ";
			string value = Value == null ? string.Empty : Value;
			string alias = HasAlias ? " [*{0}]".format(OriginValue) : string.Empty;
			return "{0} [{1}{2}] {3}'{4}'{5}".format(LogType, Length, IsFixedLength?string.Empty:"V", name, value, alias);
		}

		/// <summary>
		/// CodeSEMI leads the data as its first two bytes, inside the item length; the text bytes
		/// follow the same fixed or variable length rules as AsciiFormat.
		/// </summary>
		internal override void Encode(MemoryBuffer mb) {
			if(Arrays.empty()) {
				byte[] b = Value.bytesOf(CodePage);
				if(IsFixedLength) {
					Arrays = DalravikExt.space(new byte[Length]);
					Array.Copy(b, 0, Arrays, 0, Length.min(b.Length));
				} else
				{
					// Length counts text bytes only, while the header written by
					// AppendLengthAndArrays uses Arrays, which is two bytes longer once the prefix
					// is added.
					Length = b.Length;
					Arrays = b;
				}
				Arrays = new byte[] { (byte)(CodeSEMI >> 8), (byte)CodeSEMI }.append(Arrays);
			}
			AppendLengthAndArrays(mb);
			mb.Append(Arrays);
			// The prefix is dropped before the text is read back.
			if(!HasAlias) OriginValue = Arrays.copy(2).asciiOf(CodePage);
		}

		internal override void Decode() {
			// CodeSEMI is rebuilt from the first two bytes, and the text from the rest.
			CodeSEMI = DalravikExt.ushortOf(Arrays.copy(0, 2).swap(false));
			OriginValue = Arrays.copy(2).asciiOf(CodePage);
		}

		public override int Type { get { return TYPE; } }
	}

}

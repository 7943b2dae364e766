/*
 * WideFormat is the SECS wide-string item ("W"). It checks a received item's length against a
 * fixed-length definition. It encodes Value into bytes with CodePage and puts the two CodeSEMI
 * bytes in front. Decode reverses this by reading those two bytes back into CodeSEMI and turning
 * the rest into OriginValue.
 */
using System;
using System.Linq;
using Dalravik.LINQ;
using Dalravik.Utils;
namespace Dalravik.SECSFlow.Core.Object
{
	/// <summary>
	/// SECS Type Widestring
	/// </summary>
	[Serializable]
	public class WideFormat : Format
	{
		public const int TYPE = 0x48;
		int CodePage => CodeSEMI == 10 ? 51949 : 51949;

		public WideFormat()
		{
			CodeSEMI = 0x0a;
		}
		public int CodeSEMI { get; set; }
		public override string LogType => "W";
		public override bool IsAsciiFormat => true;
		/// <summary>
		/// Bytesize,Format
		/// </summary>
		/// <param name="recdF"></param>
		/// <returns></returns>
		public override bool IsWellKnown(IFormat recdF)
		{
			if(!base.IsWellKnown(recdF)) return false;
			// A fixed-length definition accepts a received item up to Length and rejects anything
			// longer. The rejection sets the message's UnkCode to 11 and records a comment.
			if(IsFixedLength && recdF.Length > Length) // ≤
			{
				recdF.Message.UnkCode = 11;
				Comment = "xxxxx Data Too Long";
				return false;
			}
			return true;
		}
		public override string TreeString()
		{
			string name = Name.empty(false) ? string.Empty : Name + " ";
			string value = Value == null ? string.Empty : Value;
			string aliasRef = HasAlias ? StringExt.format(" [*{0}]", OriginValue) : string.Empty;
			// For example, a variable item of Length 5 named N with value abc prints as W [5V] N
			// 'abc', with " [*origin]" added when it has an alias.
			return StringExt.format("{0} [{1}{2}] {3}'{4}'{5}", LogType /* W1..N */, Length,
				!IsFixedLength ? "V" : string.Empty, name, value, aliasRef);
		}

		internal override void Encode(MemoryBuffer mb)
		{
			// Bytes are built only when Arrays is empty, so bytes that are already present are
			// sent as they are.
			if(Arrays.empty())
			{//CodePage
				byte[] data = Value.bytesOf(CodePage);
				if(IsFixedLength)
				{ // ≤
					Arrays = new byte[Length].space();
					// The bytes are copied into a buffer of Length made by space(). Longer text is
					// cut off at Length, and shorter text leaves the rest of the buffer as space()
					// made it.
					Array.Copy(data, 0, Arrays, 0, Length.min(data.Length));
				}
				else
				{
					Length = data.Length;
					Arrays = data;
				}
				// The 2 code bytes lead the data, inside the counted length, as Decode reads them.
				Arrays = new byte[] { (byte)(CodeSEMI >> 8), (byte)CodeSEMI }.Concat(Arrays).ToArray(); // 2
			}
			AppendLengthAndArrays(mb); // 1+valuelen  // X0
			mb.Append(Arrays); // valuelen
			// The two code bytes are skipped so that OriginValue holds only the text.
			if(!HasAlias) OriginValue = Arrays.copy(2).asciiOf(CodePage); // reset
		}

		internal override void Decode()
		{
			// The two leading bytes are swapped and then read as the code.
			CodeSEMI = Arrays.copy(0, 2).swap().ushortOf();
			OriginValue = Arrays.copy(2).asciiOf(CodePage);
		}
		public override int Type => TYPE;
	}
}

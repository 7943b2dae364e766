/*
 * FormatFactory creates a new, empty format object for an item type. The type can be given either
 * as the numeric format code from a message or as the type text used in definitions.
 */
using Dalravik.Utils;
using Dalravik.SECSFlow.Core.Object;

namespace Dalravik.SECSFlow.Core.Utils
{
	/// <summary>
	/// SECS Type Format Factory
	/// </summary>
	public class FormatFactory
	{
		/// <summary>
		/// Each type accepts its code plus 0 to 3. In a SECS-II format byte, the low two bits give
		/// the count of length bytes, so they do not change the type. For example, 0x48, 0x49, 0x4A
		/// and 0x4B all give a WideFormat. Any code that matches no case gives an XFormat instead
		/// of failing, so unknown items can still be held.
		/// </summary>
		public static IFormat NewInstance(int type)
		{
			switch(type)
			{
				case AsciiFormat.TYPE:
				case AsciiFormat.TYPE + 1:
				case AsciiFormat.TYPE + 2:
				case AsciiFormat.TYPE + 3:
					return new AsciiFormat();
				case ListFormat.TYPE:
				case ListFormat.TYPE + 1:
				case ListFormat.TYPE + 2:
				case ListFormat.TYPE + 3:
					return new ListFormat();
				case BooleanFormat.TYPE:
				case BooleanFormat.TYPE + 1:
				case BooleanFormat.TYPE + 2:
				case BooleanFormat.TYPE + 3:
					return new BooleanFormat();
				case BinaryFormat.TYPE:
				case BinaryFormat.TYPE + 1:
				case BinaryFormat.TYPE + 2:
				case BinaryFormat.TYPE + 3:
					return new BinaryFormat();
				case Int1Format.TYPE:
				case Int1Format.TYPE + 1:
				case Int1Format.TYPE + 2:
				case Int1Format.TYPE + 3:
					return new Int1Format();
				case Int2Format.TYPE:
				case Int2Format.TYPE + 1:
				case Int2Format.TYPE + 2:
				case Int2Format.TYPE + 3:
					return new Int2Format();
				case Int4Format.TYPE:
				case Int4Format.TYPE + 1:
				case Int4Format.TYPE + 2:
				case Int4Format.TYPE + 3:
					return new Int4Format();
				case Int8Format.TYPE:
				case Int8Format.TYPE + 1:
				case Int8Format.TYPE + 2:
				case Int8Format.TYPE + 3:
					return new Int8Format();
				case Uint1Format.TYPE:
				case Uint1Format.TYPE + 1:
				case Uint1Format.TYPE + 2:
				case Uint1Format.TYPE + 3:
					return new Uint1Format();
				case Uint2Format.TYPE:
				case Uint2Format.TYPE + 1:
				case Uint2Format.TYPE + 2:
				case Uint2Format.TYPE + 3:
					return new Uint2Format();
				case Uint4Format.TYPE:
				case Uint4Format.TYPE + 1:
				case Uint4Format.TYPE + 2:
				case Uint4Format.TYPE + 3:
					return new Uint4Format();
				case Uint8Format.TYPE:
				case Uint8Format.TYPE + 1:
				case Uint8Format.TYPE + 2:
				case Uint8Format.TYPE + 3:
					return new Uint8Format();
				case Float4Format.TYPE:
				case Float4Format.TYPE + 1:
				case Float4Format.TYPE + 2:
				case Float4Format.TYPE + 3:
					return new Float4Format();
				case Float8Format.TYPE:
				case Float8Format.TYPE + 1:
				case Float8Format.TYPE + 2:
				case Float8Format.TYPE + 3:
					return new Float8Format();
				case JisFormat.TYPE:
				case JisFormat.TYPE + 1:
				case JisFormat.TYPE + 2:
				case JisFormat.TYPE + 3:
					return new JisFormat();
				case WideFormat.TYPE:
				case WideFormat.TYPE + 1:
				case WideFormat.TYPE + 2:
				case WideFormat.TYPE + 3:
					return new WideFormat();
				default:
					return new XFormat();
			}
		}
		public static IFormat NewInstance(string type)
		{
			// type must not be null, because Trim is called on it first. Only outer white space is
			// removed, and the match is case-sensitive, so " I4 " gives an Int4Format but "i4"
			// does not.
			string code = type.Trim();
			switch(code)
			{
				case "A": return new AsciiFormat();
				case "L": return new ListFormat();
				// Three spellings give the boolean type, and J and JIS both give the JIS type.
				// Every other name maps to exactly one type.
				case "BOOLEAN":
				case "BOOL":
				case "BL":
					return new BooleanFormat();
				case "B": return new BinaryFormat();
				case "I1": return new Int1Format();
				case "I2": return new Int2Format();
				case "I4": return new Int4Format();
				case "I8": return new Int8Format();
				case "U1": return new Uint1Format();
				case "U2": return new Uint2Format();
				case "U4": return new Uint4Format();
				case "U8": return new Uint8Format();
				case "F4": return new Float4Format();
				case "F8": return new Float8Format();
				case "J":
				case "JIS":
					return new JisFormat();
				case "X": return new XFormat();
				case "W": return new WideFormat();
				default:
					// An unknown name is reported through Assert.Fail. The null that follows is
					// returned only if that call comes back, so callers must not assume a result.
					Assert.Fail("Unknown SECS Type '{0}'", code);
					return null;
			}
		}
	}
}

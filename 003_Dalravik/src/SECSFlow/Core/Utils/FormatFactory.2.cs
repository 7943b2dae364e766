/*
 * Maps SECS-II type identifiers to new, empty Format items. The identifier is either the numeric
 * format byte read off the wire or a type name used in logs and XML.
 */
using System;
using Dalravik.SECSFlow.Core.Object;
using Dalravik.Utils;

namespace Dalravik.SECSFlow.Core.Utils
{
	public class FormatFactory
	{
		/// <summary>
		/// Each type owns four codes, its base plus 1 to 3 for the number of length bytes: 0x40
		/// through 0x43 all give AsciiFormat, so a received 0x41 picks ASCII.
		/// </summary>
		public static IFormat NewInstance(int type) {
			switch(type) {
				case AsciiFormat.TYPE:
				case AsciiFormat.TYPE+1:
				case AsciiFormat.TYPE+2:
				case AsciiFormat.TYPE+3:		return new AsciiFormat();

				case ListFormat.TYPE:
				case ListFormat.TYPE+1:
				case ListFormat.TYPE+2:
				case ListFormat.TYPE+3:			return new ListFormat();

				case BooleanFormat.TYPE:
				case BooleanFormat.TYPE+1:
				case BooleanFormat.TYPE+2:
				case BooleanFormat.TYPE+3:		return new BooleanFormat();

				case BinaryFormat.TYPE:
				case BinaryFormat.TYPE+1:
				case BinaryFormat.TYPE+2:
				case BinaryFormat.TYPE+3:		return new BinaryFormat();

				// The signed, unsigned and float types are matched by literal codes rather than
				// TYPE constants.
				case 0x64:
				case 0x65:
				case 0x66:
				case 0x67:			return new Int1Format();

				case 0x68:
				case 0x69:
				case 0x6A:
				case 0x6B:			return new Int2Format();

				case 0x70:
				case 0x71:
				case 0x72:
				case 0x73:			return new Int4Format();

				case 0x60:
				case 0x61:
				case 0x62:
				case 0x63:			return new Int8Format();

				case 0xA4:
				case 0xA5:
				case 0xA6:
				case 0xA7:		return new Uint1Format();

				case 0xA8:
				case 0xA9:
				case 0xAA:
				case 0xAB:		return new Uint2Format();

				case 0xB0:
				case 0xB1:
				case 0xB2:
				case 0xB3:		return new Uint4Format();

				case 0xA0:
				case 0xA1:
				case 0xA2:
				case 0xA3:		return new Uint8Format();

				case 0x90:
				case 0x91:
				case 0x92:
				case 0x93:		return new Float4Format();

				case 0x80:
				case 0x81:
				case 0x82:
				case 0x83:		return new Float8Format();

				case JisFormat.TYPE:
				case JisFormat.TYPE+1:
				case JisFormat.TYPE+2:
				case JisFormat.TYPE+3:		return new JisFormat();
					
				case WideFormat.TYPE:
				case WideFormat.TYPE+1:
				case WideFormat.TYPE+2:
				case WideFormat.TYPE+3:		return new WideFormat();
				
				// Any unlisted code yields an XFormat, which the decoder skips.
				default:						return new XFormat();
			}
		}

		/// <summary>
		/// Names are trimmed and matched case-sensitively; BOOLEAN, BOOL and BL share one type, as
		/// do J and JIS.
		/// </summary>
		public static IFormat NewInstance(string type) {
			string t = type.Trim();
			switch(t) {
				case "A":			return new AsciiFormat();
				case "L":			return new ListFormat();
				case "BOOLEAN":
				case "BOOL":
				case "BL":				return new BooleanFormat();
				case "B":			return new BinaryFormat();
				case "I1":			return new Int1Format();
				case "I2":			return new Int2Format();
				case "I4":			return new Int4Format();
				case "I8":			return new Int8Format();
				case "U1":			return new Uint1Format();
				case "U2":			return new Uint2Format();
				case "U4":			return new Uint4Format();
				case "U8":			return new Uint8Format();
				case "F4":			return new Float4Format();
				case "F8":			return new Float8Format();
				case "J":
				case "JIS":			return new JisFormat();
				case "X":			return new XFormat();
				case "W":			return new WideFormat();

				// An unknown name fails the assertion; null is returned only if that assertion
				// does not throw.
				default:			Assert.Fail("Unknown SECS Type '{0}'", t); return null;
			}
		}
	}
}

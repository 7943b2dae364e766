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
		/// Each format owns four consecutive codes, so any value of the low two bits maps to the
		/// same format. Unknown codes fall back to XFormat.
		/// </summary>
		public static IFormat NewInstance(int type)
		{
			switch(type)
			{
				case 64:
				case 65:
				case 66:
				case 67:
					return new AsciiFormat();
				case 0:
				case 1:
				case 2:
				case 3:
					return new ListFormat();
				case 36:
				case 37:
				case 38:
				case 39:
					return new BooleanFormat();
				case 32:
				case 33:
				case 34:
				case 35:
					return new BinaryFormat();
				case 100:
				case 101:
				case 102:
				case 103:
					return new Int1Format();
				case 104:
				case 105:
				case 106:
				case 107:
					return new Int2Format();
				case 112:
				case 113:
				case 114:
				case 115:
					return new Int4Format();
				case 96:
				case 97:
				case 98:
				case 99:
					return new Int8Format();
				case 164:
				case 165:
				case 166:
				case 167:
					return new Uint1Format();
				case 168:
				case 169:
				case 170:
				case 171:
					return new Uint2Format();
				case 176:
				case 177:
				case 178:
				case 179:
					return new Uint4Format();
				case 160:
				case 161:
				case 162:
				case 163:
					return new Uint8Format();
				case 144:
				case 145:
				case 146:
				case 147:
					return new Float4Format();
				case 128:
				case 129:
				case 130:
				case 131:
					return new Float8Format();
				case 68:
				case 69:
				case 70:
				case 71:
					return new JisFormat();
				// WideFormat.TYPE is 0x48, so codes 72 to 75.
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
			// Unlike the numeric overload, an unknown name fails the assertion instead of falling
			// back to XFormat.
			string ee = type.Trim();
			switch(ee)
			{
				case "A": return new AsciiFormat();
				case "L": return new ListFormat();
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
					Assert.Fail("Unknown SECS Type '{0}'", ee);
					return null;
			}
		}
	}
}

/*
 * Declares IByteArrayable and the SECS-II boolean item, which stores true as "1" and false as "0"
 * in OriginValue. Its bool Value hides the inherited string Value and is true only when
 * OriginValue parses to 1.
 */
using System;
using Dalravik.LINQ;
using Dalravik.SECSFlow.Core.Utils;
using Dalravik.Utils;

namespace Dalravik.SECSFlow.Core.Object {
	public interface IByteArrayable {
		byte[] ToBytes();
	}

	[Serializable]
	public class BooleanFormat : IntFormat {
		public new const int TYPE = 0x24;
		public bool Value { get { return OriginIntValue == 1; } }

		public BooleanFormat() : this(false) { }
		public BooleanFormat(bool value) : this(String.Empty, value) { }
		public BooleanFormat(string name, bool value){
			Length = 1;
			Name = name;
			OriginValue = (value ? 1 : 0).ToString();
		}

		public override int Type { get { return TYPE; } }
		public override string LogType { get { return "BL"; } }
	}	
}

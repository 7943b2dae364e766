/*
 * Defines the F4 and F8 items as IntFormat subclasses built from an int. Each constructor sets
 * Name and passes the number through the IntValue setter. As shown here, the two classes differ
 * only in LogType.
 */
using Dalravik.SECSFlow.Core.Utils;
using Dalravik.Utils;
using Dalravik.LINQ;
using System;

namespace Dalravik.SECSFlow.Core.Object
{
	[Serializable]
	public class Float4Format : IntFormat
	{
		public Float4Format() : this(String.Empty, 0) {}
		public Float4Format(int value) : this(String.Empty, value) {}
		public Float4Format(string n, int value) {
			Name = n;
			IntValue = value;
		}

		public override int Type { get { return TYPE; } }
		public override string LogType { get { return "F4"; } }
	}

	[Serializable]
	public class Float8Format : IntFormat
	{
		public Float8Format() : this(string.Empty, 0) {}
		public Float8Format(int value) : this(string.Empty, value) {}
		public Float8Format(string n, int value) {
			Name = n;
			IntValue = value;
		}
		public override int Type { get { return TYPE; } }
		public override string LogType { get { return "F8"; } }
	}
}

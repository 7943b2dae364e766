/*
 * Stands in for unknown SECS-II type codes: Type is Int32.MaxValue, Value ignores assignments, and
 * Encode and Decode write and read nothing.
 */
using System;

namespace Dalravik.SECSFlow.Core.Object
{
	[Serializable]
	public class XFormat:Format
	{
		public override string Value { get { return OriginValue; } set {} }
		public override int Type { get { return Int32.MaxValue; } }
		internal override void Encode(Dalravik.Utils.MemoryBuffer mb) { Value = String.Empty; }
		internal override void Decode() { Value = String.Empty; }
		public override string LogType { get { return "X"; } }
	}
}

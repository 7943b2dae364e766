/*
 * Builds JisFormat text items: the name-and-value constructors take Length from the text and mark
 * it variable-length, while the length-given ones use Length as passed.
 */
using System;
using Dalravik.LINQ;
using Dalravik.SECSFlow.Core.Utils;
using Dalravik.Utils;

namespace Dalravik.SECSFlow.Core.Object {
	/// <summary>
	/// Encodes with AsciiFormat.CharSet like plain text; only the format code differs.
	/// </summary>
	public partial class JisFormat : AsciiFormat {
		public JisFormat(string value) : this(string.Empty, value) { }
		/// <summary>
		/// An int becomes its text, so 42 gives Value "42" and Length 2.
		/// </summary>
		public JisFormat(string name, int value) : this(name, value.ToString()) { }
		public JisFormat(string name, string value) {
			IsFixedLength = false;
			// A null value gives Length 0 and an empty Value.
			Length = value == null ? 0 : value.Length;
			Name = name;
			Value = value == null ? string.Empty : value;
        }
		public JisFormat(int length, string name, string value) : this(length, name, value, false) {}
        public JisFormat(int length, string name, string value, bool padLeft) {
			Length = length;
			Name = name;
			Value = value;
		}
		public override int Type { get { return TYPE; } }
	}
}

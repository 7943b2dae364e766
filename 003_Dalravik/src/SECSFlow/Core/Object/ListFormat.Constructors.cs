/*
 * Builds a named ListFormat of a given length; Root gives its Message property.
 */
using System;
using Dalravik.LINQ;

namespace Dalravik.SECSFlow.Core.Object
{
	public partial class ListFormat:Format
	{
		public ListFormat(string name, int length) {
			Name = name; Length = length;
		}

		public SFMessage Root() { return Message; }
	}
}

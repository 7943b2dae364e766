/*
 * Casts a Group to S7Group; any other group type yields null.
 */
using Dalravik.PLC.Model;
using Dalravik.Utils;

namespace Dalravik.PLC.S7
{
	static class LINQ
	{
		public static S7Group castS7(this Group source) => source as S7Group;
	}
}

/*
 * Shorthand 'as' casts to XgtGroup, XgtWordBlock or XgtBitBlock, giving null instead of throwing
 * on a mismatch.
 */
using Dalravik.PLC.XGT;

namespace Dalravik.PLC.XGT
{
	internal static class LINQ
	{
		public static XgtGroup grp(this object source) => source as XgtGroup;
		public static XgtWordBlock wd(this object source) => source as XgtWordBlock;
		public static XgtBitBlock bit(this object source) => source as XgtBitBlock;
	}
}

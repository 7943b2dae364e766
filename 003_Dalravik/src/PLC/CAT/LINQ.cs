/*
 * Shorthand 'as' casts to CatGroup, CatWordBlock or CatBitBlock; a mismatch gives null, not an
 * exception.
 */
namespace Dalravik.PLC.CAT
{
	internal static class LINQ
	{
		public static CatGroup grp(this object source) => source as CatGroup;
		public static CatWordBlock wd(this object source) => source as CatWordBlock;
		public static CatBitBlock bit(this object source) => source as CatBitBlock;
	}
}

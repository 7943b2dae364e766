/*
 * Extension methods turn any object into a KncGroup, KncWordBlock or KncBitBlock through an as
 * cast, which yields null rather than throwing when the object is null or of another type.
 */
using Dalravik.PLC.Model;

namespace Dalravik.PLC.KNC
{
    static class LINQ
    {
        public static KncGroup grp(this object source)
        {
            return source as KncGroup;
        }
        public static KncWordBlock wd(this object source)
        {
            return source as KncWordBlock;
        }
        public static KncBitBlock bit(this object source)
        {
            return source as KncBitBlock;
        }
    }
}

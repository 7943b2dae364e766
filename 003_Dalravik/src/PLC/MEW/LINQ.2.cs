/*
 * These extension methods mirror the KNC helpers for the MEW types; the as casts give null instead
 * of an exception when the object does not match.
 */
using Dalravik.PLC.Model;

namespace Dalravik.PLC.MEW
{
    static class LINQ
    {
        public static MewGroup grp(this object source)
        {
            return source as MewGroup;
        }
        public static MewWordBlock wd(this object source)
        {
            return source as MewWordBlock;
        }
        public static MewBitBlock bit(this object source)
        {
            return source as MewBitBlock;
        }
    }
}

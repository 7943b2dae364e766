/*
 * Extension methods that cast any object to the MEW group, word-block or bit-block type, yielding
 * null for other types.
 */
using Dalravik.PLC.Model;

namespace Dalravik.PLC.MEW
{

    static class LINQ
    {
        public static MewGroup grp(this object source) { return source as MewGroup; }
        public static MewWordBlock wd(this object source) { return source as MewWordBlock; }
        public static MewBitBlock bit(this object source) { return source as MewBitBlock; }
    }

}

/*
 * Extension casts for FINS model types: each returns the source as the named FINS type, or null
 * when it is not one.
 */
using Dalravik.PLC.Model;

namespace Dalravik.PLC.FINS
{
    static class LINQ
    {
        public static FinsGroup grp(this object source) { return source as FinsGroup; }
        public static FinsWordBlock wd(this object source) { return source as FinsWordBlock; }
        public static FinsBitBlock bit(this object source) { return source as FinsBitBlock; }
        public static FinsDevice mem(this Device source)
        {
            return source as FinsDevice;
        }
    }
}

using System;
using Dalravik.PLC.Model;

namespace Dalravik.PLC.SLMP
{
    /// <summary>
    /// Casts use "as": a wrong type or null source returns null instead of throwing.
    /// </summary>
    static class LINQ
    {
        public static SlmpGroup asSlmp(this Group source) => source as SlmpGroup;
        public static SlmpDevice asSlmp(this Device source) => source as SlmpDevice;

        /// <summary>
        /// X and Y numbers are written in octal digits, e.g. X27 is point 2*8+7 = 23; other devices
        /// keep the number as given.
        /// </summary>
        public static int octaInt(this Device source, int addr) => source.asSlmp().XorY ? Convert.ToInt32(addr.ToString(), 8) : addr;

        /// <summary>
        /// The text of an SLMP end code; codes not listed are shown in hex.
        /// </summary>
        public static string ErrText(int endCode)
        {
            switch (endCode)
            {
                case 0xC050: return "ASCII data not convertible to binary";
                case 0xC051:
                case 0xC052:
                case 0xC053:
                case 0xC054: return "Number of points out of range";
                case 0xC056: return "Device address out of range";
                case 0xC059: return "Command or subcommand not supported";
                case 0xC05B: return "Device not accessible";
                case 0xC05C: return "Request content error";
                case 0xC061: return "Request data length mismatch";
                default: return $"EndCode:{endCode:X4}";
            }
        }
    }
}

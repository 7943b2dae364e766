/*
 * A bit block whose device starts as B. Its text shows the address, the name padded to 20
 * characters, ON or OFF, " /R" for an auto-off bit that is off, and then LogKind.
 */
using System;
using Dalravik.LINQ;
using Dalravik.PLC.Model;

namespace Dalravik.PLC.SLMP
{
    [Serializable]
    public class SlmpBitBlock : BitBlock
    {
        public SlmpBitBlock()
        {
            Device = SlmpDevice.B;
        }

        public override string ToString()
        {
            return "[{0}] [1] {1,-20} [{2}]".format(DspAddr, Name, IsBitOn ? "ON" : "OFF") +
                (IsAutoOff && !IsBitOn ? " /R" : string.Empty) + " " + LogKind();
        }

        /// <summary>
        /// Hex devices print an x and four hex digits, others four decimal digits: B at 26 shows as
        /// Bx001A, and M at 26 as M0026.
        /// </summary>
        public override string DspAddr
        {
            get
            {
                bool hex = Device.HexAddrType;
                string ad = hex ? Address.ToString("X4") : Address.ToString("D4");
                return "{0}{1}{2}".format(Device, hex ? "x" : "", ad);
            }
        }
    }
}

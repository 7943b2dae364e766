/*
 * Adapts word blocks for KNC devices. ASCII values pass through middle() when encoded or decoded.
 * ToString lays out the address, point count, name, value and log kind in fixed columns. DspAddr
 * shows hex-addressed devices in hex.
 */
#region

using System;
using Dalravik.LINQ;
using Dalravik.PLC.Model;

#endregion

namespace Dalravik.PLC.KNC
{
    [Serializable]
    public class KncWordBlock : WordBlock
    {
        protected override byte[] EncodeAscii()
        {
            return base.EncodeAscii().middle();
        }

        protected override string DecodeAscii(byte[] bs)
        {
            return base.DecodeAscii(bs.middle());
        }

        public override string ToString()
        {
            return "[{0}] [{1:d2}] {2,-20} [{3}] {4}".format(DspAddr, Point, Name, Value, LogKind());
        }

        public override string DspAddr
        {
            get
            {
                // Device must be a KncDevice, or the cast throws. Address 255 follows the device
                // text as "x00FF" on a hex device and as "0255" otherwise.
                var isHex = ((KncDevice)Device).HexAddrType;
                return "{0}{1}{2}".format(Device, isHex ? "x" : string.Empty, isHex ? Address.ToString("X4") : Address.ToString("D4"));
            }
        }
    }
}

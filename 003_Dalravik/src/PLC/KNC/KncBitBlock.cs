/*
 * Models one KNC bit: a three-byte write payload of 1, 0 and the state byte, plus a display
 * address in word.bit form.
 */
using System;
using Dalravik.LINQ;
using Dalravik.PLC.Model;

namespace Dalravik.PLC.KNC
{
    [Serializable]
    public class KncBitBlock : BitBlock
    {
        public override byte[] Encode => new byte[]{1, 0, Byte};

        public override string ToString()
        {
            return "[{0}] [1] {1,-20} [{2}]{3} {4}".format(
                DspAddr, Name, IsBitOn ? "ON" : "OFF", (IsAutoOff && !IsBitOn) ? " /R" : string.Empty, LogKind());
        }

        public override string DspAddr
        {
            get
            {
                // Address counts 16 bits per word, so Address 37 is word 2, bit 5. That shows as
                // MR02.05 on a decimal device, or as Bx002.5 on a hex device such as B.
                var addr_16 = Address / 16;
                var mod = Address.modulo(16);
                var hexCode = ((KncDevice)Device).HexAddrType;
                return "{0}{1}{2}.{3}".format(
                    Device, hexCode ? "x" : string.Empty,
                    hexCode ? addr_16.ToString("X3") : addr_16.ToString("d2"),
                    hexCode ? mod.ToString("X") : mod.ToString("d2"));
            }
        }

        public KncBitBlock()
        {
        }
    }
}

/*
 * Formats a FINS bit address for display as the device, a four-digit decimal word and a hex bit
 * index.
 */
using System;
using Dalravik.LINQ;
using Dalravik.PLC.Model;

namespace Dalravik.PLC.FINS
{
    [Serializable]
    public class FinsBitBlock : BitBlock
    {
        /// <summary>
        /// Bit 10 of CIO word 12 shows as "CIO 0012.A".
        /// </summary>
        public override string DspAddr =>
            "{0} {1:D4}.{2:X}".format(Device, Address, BitIndex);
    }
}

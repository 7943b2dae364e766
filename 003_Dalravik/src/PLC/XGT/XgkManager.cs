/*
 * Adapts the XGT client to the XGK variant: frames start with a longer identifier and one fewer
 * zero pair, and bit addresses carry the bit as a hex digit.
 */
using Dalravik.Utils;
using static Dalravik.LINQ.StringExt;

namespace Dalravik.PLC.XGT {
    public class XgkManager : XgtManager {
        /// <summary>
        /// A 14-byte id and one zero pair replace the base header's 8-byte id and two zero pairs.
        /// </summary>
        protected override MemoryBuffer Header() {
            MemoryBuffer mb = 16;
            mb.Append(HEADER_GLOFA);
            mb.Append(new byte[2]);
            mb.Append(new byte[] { 0, 0x33 }); // slmot
            mb.AppendLeUshort(_cc.Next);
            return mb;
        }
        private static readonly byte[] HEADER_GLOFA = "TELLEDEX-GLOFA".bytesOf();

        /// <summary>
        /// Six address digits plus one hex bit digit keep the name ten characters long: device D,
        /// word 100, bit 11 gives %DX000100B.
        /// </summary>
        protected override string WriteB1Addr(Model.BitBlock blk) => "%{0}X{1:d6}{2:X}".format(blk.Device, blk.Address, blk.BitIndex);

    }
}

/*
 * Builds SLMP request frames and sends them through _sp. Each frame is Header with a data length,
 * then the command (READ or WRITE_BATCH), a subcommand selecting bit or word units, the address as
 * a little-endian int, the device code and the point count, and for writes the data. RspData then
 * handles the reply for the matching RwCmd. Every method is Synchronized, so one request and its
 * response finish before another starts on the same instance.
 */
#pragma warning disable IDE1006 // Naming Styles

using System.Net.Sockets;

using Dalravik.PLC.Model;
using Dalravik.Util;
using Dalravik.Utils;
using Dalravik.LINQ;

using static System.Runtime.CompilerServices.MethodImplOptions;
using System.Runtime.CompilerServices;

namespace Dalravik.PLC.SLMP
{
    public class SlmpConnector : SlmpManager
    {
        /// <summary>
        /// Subcommands written after the command: 2 selects word units and 3 selects bit units.
        /// </summary>
        static readonly byte[] WORD = DalravikExt.shortOf(2).bsOf();
        static readonly byte[] BIT = DalravikExt.shortOf(3).bsOf();

        public override string ToString() => "SlmpConnector {0}".format(Config);

        #region Impl
        [MethodImpl(MethodImplOptions.Synchronized)]
        protected override MemoryBuffer Read1B(SlmpGroup grp, int addr, int point)
        {
            MemoryBuffer bf = Header(14, grp);
            bf.Append(READ);
            bf.Append(BIT);
            bf.AppendLeInt(addr);
            bf.AppendLeUshort(grp.Device.Code);
            bf.AppendLeUshort(point);
            _sp.Send(bf.ToBytes);

            return RspData(RwCmd.ReadBit);
        }

        [MethodImpl(MethodImplOptions.Synchronized)]
        internal override MemoryBuffer Read1W(SlmpGroup grp, int addr, int point)
        {
            // A zero point count returns (MemoryBuffer)0 without sending anything.
            if (point == 0)
                return (MemoryBuffer)0;

            MemoryBuffer bf = Header(14, grp);
            bf.Append(READ);
            bf.Append(WORD);
            bf.AppendLeInt(addr);
            bf.AppendLeUshort(grp.Device.Code);
            bf.AppendLeUshort(point);
            _sp.Send(bf.ToBytes);

            return RspData(RwCmd.ReadWord);
        }

        [MethodImpl(MethodImplOptions.Synchronized)]
        protected override void WriteBit(BitBlock block)
        {
            MemoryBuffer bf = Header(15, block.Group.asSlmp());
            bf.Append(WRITE_BATCH);
            bf.Append(BIT);
            bf.AppendLeInt(block.Address);
            bf.AppendLeUshort(block.Device.Code);
            bf.AppendLeUshort(block.Point);
            // One data byte carries the bit. 0x10 puts ON in the high nibble, which in SLMP bit
            // units holds the first point.
            bf.Append(block.IsBitOn ? 0x10 : 0x00);
            _sp.Send(bf.ToBytes);
            RspData(RwCmd.WriteBit);
        }

        [MethodImpl(MethodImplOptions.Synchronized)]
        internal override void WriteWordOne(SlmpGroup grp, int addr, byte[] bs)
        {
            if (bs.empty()) return;

            // The length grows by the payload. bs carries two bytes per word, so 8 bytes are sent
            // as 4 points.
            MemoryBuffer bf = Header(14 + bs.Length, grp);
            bf.Append(WRITE_BATCH);
            bf.Append(WORD);
            bf.AppendLeInt(addr);
            bf.AppendLeUshort(grp.Device.Code);
            bf.AppendLeUshort(bs.Length / 2);
            bf.Append(bs);
            _sp.Send(bf.ToBytes);
            RspData(RwCmd.WriteWord);
        }
        #endregion
    }
}

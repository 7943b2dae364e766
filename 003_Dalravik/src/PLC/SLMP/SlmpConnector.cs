/*
 * Builds SLMP request frames for single reads and writes, sends them through _sp and waits for the
 * reply with RspData. Each frame is a Header sized for its payload, a command, a WORD or BIT
 * subcommand, then the little-endian address, device code and point count, and for writes the
 * data. Each method is synchronized, so one request and its reply finish before another starts on
 * this instance.
 */
using System.Runtime.CompilerServices;
using Dalravik.LINQ;
using Dalravik.PLC.Model;
using Dalravik.Utils;

namespace Dalravik.PLC.SLMP
{
    public class SlmpConnector : SlmpManager
    {
        public override string ToString()
        {
            return $"SlmpConnector {Config}";
        }

        [MethodImpl(MethodImplOptions.Synchronized)]
        protected override MemoryBuffer Read1B(SlmpGroup grp, int addr, int point)
        {
            MemoryBuffer mb = Header(14, grp);
            mb.Append(READ);
            mb.Append(BIT);
            mb.AppendLeInt(addr);
            mb.AppendLeUshort(grp.Device.Code);
            mb.AppendLeUshort(point);
            _sp.Send(mb.ToBytes);
            return RspData(RwCmd.ReadBit);
        }

        [MethodImpl(MethodImplOptions.Synchronized)]
        internal override MemoryBuffer Read1W(SlmpGroup grp, int addr, int point)
        {
            // A zero count sends no frame; 0 converts implicitly to the returned MemoryBuffer.
            if (point == 0) return 0;

            MemoryBuffer mb = Header(14, grp);
            mb.Append(READ);
            mb.Append(WORD);
            mb.AppendLeInt(addr);
            mb.AppendLeUshort(grp.Device.Code);
            mb.AppendLeUshort(point);
            _sp.Send(mb.ToBytes);

            return RspData(RwCmd.ReadWord);
        }

        [MethodImpl(MethodImplOptions.Synchronized)]
        protected override void WriteBit(BitBlock block)
        {
            // Header length is 15 here, one more than for reads, for the single value byte: 0x10
            // for on, 0x00 for off.
            MemoryBuffer mb = Header(15, block.Group.asSlmp());
            mb.Append(WRITE_BATCH);
            mb.Append(BIT);
            mb.AppendLeInt(block.Address);
            mb.AppendLeUshort(block.Device.Code);
            mb.AppendLeUshort(block.Point);
            mb.Append(block.IsBitOn ? 0x10 : 0x00);

            _sp.Send(mb.ToBytes);
            RspData(RwCmd.WriteBit);
        }

        [MethodImpl(MethodImplOptions.Synchronized)]
        internal override void WriteWordOne(SlmpGroup grp, int addr, byte[] bs)
        {
            if (bs.empty()) return;

            // Empty data sends nothing; the count field is in words, so 6 bytes give 3 points and
            // a Header length of 20.
            MemoryBuffer mb = Header(14 + bs.Length, grp);
            mb.Append(WRITE_BATCH);
            mb.Append(WORD);
            mb.AppendLeInt(addr);
            mb.AppendLeUshort(grp.Device.Code);
            mb.AppendLeUshort(bs.Length / 2);
            mb.Append(bs);

            _sp.Send(mb.ToBytes);
            RspData(RwCmd.WriteWord);
        }

        static readonly byte[] WORD = 2.shortOf().bsOf();

        static readonly byte[] BIT = 3.shortOf().bsOf();
    }
}

/*
 * Speaks an ASCII command dialect over MewManager's socket by overriding its read and write steps.
 * Each frame is "<", StNoMy as two digits, "#", a command, "**" and a carriage return. Reads use
 * RD for DT, LD and FL and RCC for every other area, and the hex-text replies are turned back into
 * raw bytes for ReadBitWdGroup to place. Each request and its reply run under the instance lock,
 * so frames on the shared socket do not interleave.
 */
using System.Runtime.CompilerServices;
using static Dalravik.LINQ.StringExt;
using static Dalravik.LINQ.NumberExt;
using Dalravik.LINQ;
using Dalravik.Net;
using Dalravik.PLC.Model;
using Dalravik.Utils;

namespace Dalravik.PLC.MEW
{
    public class FpManager : MewManager
    {
        private const string PREFIX = "<";
        private const string READ_WORD = "RD";
        private const string READ_BIT = "RCC";
        private const string WRITE_DATA = "WD";
        private const string WRITE_BIT = "WCS";
        private const string ACK = "$";
        private const string NAK = "!";
        private const byte NEWLINE = 0x0d; //13

        /// <summary>
        /// Makes ReadBitWdGroup pass ASCII word blocks through middle() before decoding, matching
        /// what WriteOneWord does before sending.
        /// </summary>
        protected override bool FpMode => true;

        public FpManager()
        {
            // Overrides the MewConfig default of 2, because StNoMy is the station number written
            // into every FP frame.
            Config.StNoMy = 1;
        }

        public override string ToString()
        {
            return "FP [{0}]".format(Config.StNoMy);
        }

        [MethodImpl(MethodImplOptions.Synchronized)]
        protected override MemoryBuffer Read1BW(MewDevice d, int wddr, int point)
        {
            var tx = (MemoryBuffer)64;
            tx.AppendAscii($"{PREFIX}{Config.StNoMy:d2}#");
            var endAddr = wddr + point - 1;
            if (d == MewDevice.DT || d == MewDevice.LD || d == MewDevice.FL)
                tx.AppendAscii($"{READ_WORD}{d.FpCode}{wddr:d5}{endAddr:d5}");
            else
                tx.AppendAscii($"{READ_BIT}{d.FpCode}{wddr:d4}{endAddr:d4}");
            tx.AppendAscii("**");
            tx.Append(NEWLINE);
            _sp.Send(tx.ToBytes);

            // Six reply bytes are read and three are skipped, leaving the fourth as "$" (ACK) or
            // "!" (NAK). On NAK, three more bytes are drained before the assertion fails.
            var rsphead = (MemoryBuffer)_sp.Read(6) >> 3;
            var mark = rsphead.ReadAscii(1);
            if (mark.Equals(NAK))
                _sp.Read(3);
            AssertExt.assertTrue(mark.Equals(ACK), "Read1BW error {0}", rsphead.ToHex);

            var memory = new byte[point * 2];
            // Each word arrives as four hex characters, parsed two at a time into bytes. For
            // example, point 2 reads 8 characters into 4 bytes, and the three trailing bytes are
            // drained afterwards.
            var buffer = (MemoryBuffer) _sp.Read(point * 4);
            for (var i = 0; i < point * 2; i++)
                memory[i] = (byte)buffer.ReadAscii(2).intOf(true);
            _sp.Read(3);

            return (MemoryBuffer)memory;
        }

        protected override void WriteOneWord(WordBlock wd)
        {
            var fmem = wd.Device as MewDevice;
            var mbBuf = wd.Encode;
            if (wd.IsAscii)
                mbBuf = mbBuf.middle();
            WriteArrWd(fmem, wd.Address, mbBuf);
        }

        [MethodImpl(MethodImplOptions.Synchronized)]
        public virtual void WriteArrWd(MewDevice d, int wddr, byte[] bs)
        {
            // The end address is inclusive: 4 bytes written at 100 give end address 101.
            var endAddr = wddr + bs.Length/2 - 1;
            var wbuf = new MemoryBuffer(128);
            wbuf.AppendAscii($"{PREFIX}{Config.StNoMy:d2}#");
            wbuf.AppendAscii("{0}{1}{2:d5}{3:d5}".format(WRITE_DATA, d.FpCode, wddr, endAddr));
            wbuf.AppendAscii(ArrayExt.hex(bs, 1000));
            wbuf.AppendAscii("**");
            wbuf.Append(NEWLINE);
            _sp.Send(wbuf.ToBytes);
            RspNak();
        }

        [MethodImpl(MethodImplOptions.Synchronized)]
        protected override void WriteOneBit(BitBlock bit)
        {
            var fmem = bit.Device as MewDevice;
            var tx = new MemoryBuffer(128);
            tx.AppendAscii($"{PREFIX}{Config.StNoMy:d2}#");
            // The address is three digits followed by the bit index as one hex digit, then 1 or 0
            // for the state. For example, address 12, bit 10, ON becomes 012A1.
            tx.AppendAscii($"{WRITE_BIT}{fmem.FpCode}{bit.Address:d3}{bit.BitIndex:X}");
            tx.AppendAscii($"{(bit.IsBitOn ? 1 : 0)}");
            tx.AppendAscii("**");
            tx.Append(NEWLINE);
            _sp.Send(tx.ToBytes);
            RspNak();
        }

        void RspNak()
        {
            // Write replies are nine bytes long, and the fourth byte must be "$".
            var rx = (MemoryBuffer)_sp.Read(9) >> 3;
            AssertExt.assertTrue(rx.ReadAscii(1).Equals(ACK), "Write error {0}", rx.ToHex);
        }
    }
}

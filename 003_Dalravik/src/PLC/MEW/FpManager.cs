/*
 * Talks to the PLC in ASCII command frames over the TCP connection inherited from MewManager,
 * replacing its binary word read and its word and bit writes. Each frame is '<', the two-digit
 * station StNoMy and '#', then a command with the device letter and addresses, and finally '**'
 * and CR. Each reply must carry '$' as its fourth byte. The methods that send and read hold the
 * instance lock, so a request and its reply are not interleaved with another locked call.
 */
using Dalravik.LINQ;
using Dalravik.PLC.Model;
using Dalravik.Utils;
using System.Runtime.CompilerServices;

namespace Dalravik.PLC.MEW
{
    public class FpManager : MewManager
    {
        const string PREFIX = "<";
        const string READ_WORD = "RD"; // read data reg
        const string READ_BIT = "RCC"; // read ctl reg
        const string WRITE_DATA = "WD";
        const string WRITE_BIT = "WCS";
        const string ACK = "$";
        const string NAK = "!";
        const byte NEWLINE = 0x0d;

        protected override bool FpMode => true;

        public FpManager() : base() {
            // FP frames use station 1 by default, replacing the value of 2 that MewConfig sets.
            Config.StNoMy = 1;
        }

        public override string ToString() {
            return StringExt.format("FP [{0}]", Config.StNoMy);
        }

        [MethodImpl(MethodImplOptions.Synchronized)]
        protected override MemoryBuffer Read1BW(MewDevice d, int wddr, int point) {
            MemoryBuffer t = 64;
            t.AppendAscii(StringExt.format("{0}{1:d2}#", PREFIX, Config.StNoMy));
            int end = wddr + point - 1;
            // DT, LD and FL use the RD word command with 5-digit addresses; other devices use RCC
            // with 4 digits. For DT, wddr 100 and point 3 the frame is '<01#RDD0010000102**' plus
            // CR.
            if (d == MewDevice.DT || d == MewDevice.LD || d == MewDevice.FL) {
                t.AppendAscii(StringExt.format("{0}{1}{2:d5}{3:d5}", READ_WORD, d.FpCode, wddr, end));
            }
            else {
                t.AppendAscii(StringExt.format("{0}{1}{2:d4}{3:d4}", READ_BIT, d.FpCode, wddr, end));
            }
            t.AppendAscii("**");
            t.Append(new byte[] { NEWLINE });

            _sp.Send(t.ToBytes);

            // The first six reply bytes are read; skipping three leaves the ACK or NAK mark.
            var rpl = (MemoryBuffer)_sp.Read(6);
            rpl >>= 3;
            var mark = rpl.ReadAscii(1);
            // An error reply ends after its 2-character code with the BCC and CR.
            if (mark.Equals(NAK)) _sp.Read(3);
            AssertExt.assertTrue(mark.Equals(ACK), "Read1BW error {0}", rpl.ToHex);
            byte[] bytes = new byte[point * 2];
            // Each data byte arrives as two ASCII hex characters, so point words take point * 4
            // characters and yield point * 2 bytes.
            var rt = (MemoryBuffer)_sp.Read(point * 4);
            for (int i = 0; i < (point * 2); i++) {
                bytes[i] = (byte)rt.ReadAscii(2).intOf(true);
            }
            // The 2-character BCC and the CR end the reply, as in RspNak's 9 bytes.
            _sp.Read(3);

            return bytes;
        }

        protected override void WriteOneWord(WordBlock wd) {
            MewDevice d = wd.Device as MewDevice;
            var bytes = wd.Encode;
            // ASCII blocks pass through middle() before writing, as MewManager does with ASCII
            // words it reads in FpMode.
            if (wd.IsAscii) bytes = bytes.middle();
            WriteArrWd(d, wd.Address, bytes);
        }

        [MethodImpl(MethodImplOptions.Synchronized)]
        public virtual void WriteArrWd(MewDevice d, int wddr, byte[] bs) {
            // For a 4-byte array written at 200, the range sent is 200 to 201.
            int end = wddr + (bs.Length / 2) - 1;      // 2byte per plc word
            MemoryBuffer t = new MemoryBuffer(128);
            t.AppendAscii(StringExt.format("{0}{1:d2}#", PREFIX, Config.StNoMy));
            t.AppendAscii(StringExt.format("{0}{1}{2:d5}{3:d5}", WRITE_DATA, d.FpCode, wddr, end));
            t.AppendAscii(bs.hex(1000));
            t.AppendAscii("**");
            t.Append(new byte[] { NEWLINE });

            _sp.Send(t.ToBytes);

            RspNak();
        }

        [MethodImpl(MethodImplOptions.Synchronized)]
        protected override void WriteOneBit(BitBlock bit) {
            MewDevice d = bit.Device as MewDevice;
            MemoryBuffer t = new MemoryBuffer(128);
            t.AppendAscii(StringExt.format("{0}{1:d2}#", PREFIX, Config.StNoMy));
            // The address is three decimal digits and the bit index one hex digit: address 12, bit
            // 10 on WR gives 'WCSR012A', followed by '1' for ON.
            t.AppendAscii(StringExt.format("{0}{1}{2:d3}{3:X}", WRITE_BIT, d.FpCode, bit.Address, bit.BitIndex));
            t.AppendAscii(bit.IsBitOn ? "1" : "0");
            t.AppendAscii("**");
            t.Append(new byte[] { NEWLINE });

            _sp.Send(t.ToBytes);

            RspNak();
        }

        /// <summary>
        /// Reads the fixed 9-byte write reply and requires '$' as its fourth byte; both callers
        /// already hold the instance lock.
        /// </summary>
        private void RspNak() {
            var rpl = (MemoryBuffer)_sp.Read(9);
            rpl >>= 3;
            AssertExt.assertTrue(rpl.ReadAscii(1).Equals(ACK), "Write error {0}", rpl.ToHex);
        }

    }


}

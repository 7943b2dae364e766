/*
 * Drives a PLC over ET-LAN binary frames on a SimpleTcp connection. Connect checks the station
 * numbers and starts CommWorker. The worker reconnects whenever the link is down; otherwise it
 * consumes the send queue, reading groups, writing bit and word blocks, and handling change checks
 * and stop requests in queue order. A group read requests each chunk (Peken) with Read1BW, joins
 * the replies into one buffer laid out two bytes per word from the group's FromAddress, and
 * decodes every block from its offset. FpManager overrides the read and write steps to send ASCII
 * frames instead.
 */
using Dalravik.Callback;
using Dalravik.Common;
using Dalravik.LINQ;
using Dalravik.Net;
using Dalravik.PLC.Model;
using Dalravik.Utils;
using System;
using System.Linq;
using System.Threading;

namespace Dalravik.PLC.MEW
{
    public class MewManager : FpcManager
    {
        const byte HEADER = 0x80;
        const byte WRITE_WORD = 0x50;
        const byte READ_WORD = 0x51;
        const byte WRITE_BIT = 0x52;
        const int ET_HEADER_SIZE = 12;

        /// <summary>
        /// Protected so that FpManager sends its own frames over the same connection.
        /// </summary>
        protected SimpleTcp _sp = new SimpleTcp();

        public MewConfig Config { get; set; }  = new MewConfig(); 

        public MewManager() {
            _sp.StateChanged += _OnLogEnque;
        }

        protected virtual bool FpMode => false;

        public override bool IsConnected => _sp.Connected;

        internal override FpcConfig ChildConfig => Config;

        public override string ToString() {
            return Config.ToString();
        }

        public override void Connect() {
            // Only a call for which TrySetTrue succeeds goes further, so a repeated Connect does
            // not start a second worker.
            if (_commFlag.TrySetTrue) {
                // Checked before the worker starts; each value goes into a single byte of the
                // ET-LAN header.
                Assert.IsTrue(Config.StNoMy.btw(1, 64), "Source station not 1~64");
                Assert.IsTrue(Config.StNoPLC.btw(1, 64), "Dest station not 1~64");

                base.Connect();
                ThreadContext.Default.start(CommWorker);
            }
        }

        public override void Disconnect() {
            // Clearing the flag ends CommWorker's loop at its next check.
            if (_commFlag.TrySetFalse) {
                _sp.Disconnect();
                base.Disconnect();
            }
        }

        private void CommWorker() {
            while (_commFlag.IsTrue) {
                try {
                    // After a connect attempt the loop restarts, so the flag is checked again
                    // before any queue work.
                    if (!IsConnected) {
                        _sp.Connect(Config.IpAddress, Config.Port, default(TimeSpan), null);
                        _sp.ReadTimeout = Timeout;
                        if (IsConnected) {
                            _OnContd();
                        }
                        continue;
                    }
                    // Items are handled one at a time, in queue order, on this worker thread.
                    foreach (var o in _qSend.Consume()) {
                        if (o is MewGroup) {
                            var grp = o.grp();
                            var qw = QuickWatch.StartNew();
                            ReadBitWdGroup(grp);
                            CatchSlowPLC(qw, grp, Config.Id);
                        }
                        else if (o is MewBitBlock) {
                            var blk = o.bit();
                            WriteOneBit(blk);
                            _OnWrote(blk);
                        }
                        else if (o is MewWordBlock) {
                            var blk = o.wd();
                            WriteOneWord(blk);
                            _OnWrote(blk);
                        }
                        else if (o is QoChgdChk) {
                            _ChgdChkWordsBits();
                        }
                        else if (o is QoStop) {
                            _sp.CleanupCore();
                            break;
                        }
                        else Assert.Fail("Unknown queue object:{0}", o);
                    }

                }
                catch (System.IO.IOException e) {
                    // An I/O failure drops the connection and waits one second, after which the
                    // loop tries to connect again.
                    _sp.CleanupIOEx(e);
                    _OnDiscontd();
                    MonitorExt.wait(TimeSpan.FromSeconds(1));
                }
                catch (Exception e) {
                    // Other exceptions are logged and the connection is kept.
                    logger.E(e);
                }
            }
        }

        /// <summary>
        /// Builds the 12-byte header counted by ET_HEADER_SIZE: two fixed bytes, the little-endian
        /// data size, six fixed bytes, then the destination and source station numbers, one byte
        /// each.
        /// </summary>
        private byte[] EtLanHeader(int data_size) {
            MemoryBuffer t = new MemoryBuffer(16);
            t.Append(new byte[] { 0x10, 0x00 });
            t.AppendLeUshort(data_size);
            t.Append(new byte[] { 0x02, 0x00, 0x02, 0x00 });
            t.Append(new byte[] { 0, 0 });
            t.Append(Config.StNoPLC);
            t.Append(Config.StNoMy);
            return t.ToBytes;
        }

        protected virtual void ReadBitWdGroup(MewGroup grp) {
            // The buffer is created from OptimizedBufSize, the length reached on the previous read
            // of this group, and the new length is saved back once the reads are done.
            MemoryBuffer mbT = (MemoryBuffer)grp.OptimizedBufSize;
            foreach (Peken c in grp.PekenList) {
                // With FromAddress 100, a 10-word chunk at 100 appends 20 bytes. A following chunk
                // at 120 then gets a gap of 40 - 20 = 20 zero bytes.
                int gp = ((c.Address - grp.FromAddress) * 2) - mbT.Length;
                // FROM Address 2배수 차감 하여 부족한 부분을 '0x00' 으로 채움
                mbT.Fill(gp, 0);
                // 1B Word Read, (dt = 1byte plc code). 실제 read 하는 부분
                var bytes = Read1BW(grp.Device as MewDevice, c.Address, c.Point);
                mbT.Append(bytes);
            }

            grp.OptimizedBufSize = mbT.Length;
            var b = mbT.ToBytes;
            if (grp.IsBit) {
                foreach (BitBlock bit in grp.BlockList) {
                    // Each PLC word holds two bytes, and BitIdxUpper selects the second. For
                    // FromAddress 10 and a bit in the upper half of word 12, the byte index is (12
                    // - 10) * 2 + 1 = 5, and BitIdx_07 picks the bit inside that byte.
                    var blkh = bit.Address - grp.FromAddress;
                    blkh *= 2;
                    if (bit.BitIdxUpper)
                        blkh++;
                    byte v = (b[blkh].bitMaskIsSet(bit.BitIdx_07)) ? (byte)0x01 : (byte)0x00;
                    // ValueChgd compares with the previous byte before it is overwritten.
                    bit.ValueChgd = bit.Byte != v;
                    bit.Byte = v;
                }
            }
            else {
                foreach (WordBlock wdblk in grp.BlockList) {
                    var blkh = wdblk.Address - grp.FromAddress;
                    blkh *= 2;
                    var dt = b.copy(blkh, wdblk.Point * 2);
                    // In FpMode, ASCII words pass through middle() before decoding; otherwise the
                    // raw Point * 2 bytes are decoded.
                    if (FpMode && wdblk.IsAscii) {
                        wdblk.Decode(dt.middle());
                    }
                    else {
                        wdblk.Decode(dt);
                    }
                }
            }
        }

        /// <summary>
        /// Sends one read request for point words and returns the raw data bytes, two per word.
        /// </summary>
        protected virtual MemoryBuffer Read1BW(MewDevice d, int wddr, int point) {
            MemoryBuffer t = new MemoryBuffer(32);
            // The data size of 7 covers the header byte, command, device code, 2-byte address and
            // 2-byte point count.
            t.Append(EtLanHeader(7));
            t.Append(new byte[] { HEADER });          // Header
            t.Append(new byte[] { READ_WORD });       // Read Word
            t.Append(new byte[] { d.Code });
            t.AppendLeUshort(wddr);                   // Address
            t.AppendLeUshort(point);                  // points
            _sp.Send(t.ToBytes);

            // The first ET_HEADER_SIZE + 3 reply bytes are read, and the last of them, at offset
            // 14, is the response code. The word data follows, so a point count of 10 reads 20
            // more bytes.
            int rspCode = (DalravikExt.toMemBuf(_sp.Read(ET_HEADER_SIZE+3)) >> (ET_HEADER_SIZE+2)).ReadByte();
            CheckError(rspCode);

            return (MemoryBuffer)_sp.Read(point * 2);
        }

        protected virtual void WriteOneWord(WordBlock wd) { 
            MemoryBuffer t = new MemoryBuffer(64);
            // The 7 request bytes plus two per written word.
            int datasize = 7 + wd.Point * 2;
            t.Append(EtLanHeader(datasize));
            t.Append(new byte[] { HEADER });          // Header
            t.Append(new byte[] { WRITE_WORD });      // Write Word
            t.Append(new byte[] { wd.Device.Code });
            t.AppendLeUshort(wd.Address);             // Address
            t.AppendLeUshort(wd.Point);               // points

            t.Append(wd.Encode);

            _sp.Send(t.ToBytes);

            int rspCode = (DalravikExt.toMemBuf(_sp.Read(ET_HEADER_SIZE+3)) >> (ET_HEADER_SIZE+2)).ReadByte();
            CheckError(rspCode);
        }

        protected virtual void WriteOneBit(BitBlock block) {
            MemoryBuffer t = new MemoryBuffer(32);
            t.Append(EtLanHeader(7));
            t.Append(new byte[] { HEADER });          // Header
            t.Append(new byte[] { WRITE_BIT });       // Write Bit
            t.Append(new byte[] { block.Device.Code });
            t.AppendLeUshort(block.Address);          // Address

            t.Append(block.BitIndex);
            t.Append(block.Encode);

            _sp.Send(t.ToBytes);

            int rspCode = (DalravikExt.toMemBuf(_sp.Read(ET_HEADER_SIZE + 3)) >> (ET_HEADER_SIZE + 2)).ReadByte();
            CheckError(rspCode);
        }

        /// <summary>
        /// Codes 0x00 and 0xFF count as success. Any other code, listed or not, ends in Assert.Fail
        /// with a message.
        /// </summary>
        private void CheckError(int code) {
            if (code == 0x0 || code == 0xFF) return; // OK

            string msg;
            switch (code) {
            case 0x22:
                msg = StringExt.format("Code:'0x{0:X}' WACK error. > keep the data size within the maximum range", code);
                break;
            case 0x23:
                msg = StringExt.format("Code:'0x{0:X}' MEWTOCOL station no overrap > change station number 01~64.", code);
                break;
            case 0x24:
                msg = StringExt.format("Code:'0x{0:X}' Ethernet H/W error", code);
                break;
            case 0x26:
                msg = StringExt.format("Code:'0x{0:X}' MEWTOCOL station no not set > set station no 01~64", code);
                break;
            case 0x27:
                msg = StringExt.format("Code:'0x{0:X}' Invalid packet", code);
                break;
            case 0x28:
                msg = StringExt.format("Code:'0x{0:X}' Timeout dest station no", code);
                break;
            case 0x30:
                msg = StringExt.format("Code:'0x{0:X}' Send timeout", code);
                break;
            case 0x32:
                msg = StringExt.format("Code:'0x{0:X}' Send fail overflow max data size", code);
                break;
            case 0x33:
                msg = StringExt.format("Code:'0x{0:X}' Communication stop.", code);
                break;
            case 0x36:
                msg = StringExt.format("Code:'0x{0:X}' No destination > set destination.", code);
                break;
            case 0x38:
                msg = StringExt.format("Code:'0x{0:X}' Communication error", code);
                break;
            case 0x42:
                msg = StringExt.format("Code:'0x{0:X}' Not support Error", code);
                break;
            case 0x61:
                msg = StringExt.format("Code:'0x{0:X}' Invalid format code > set right format code.format( address range out of scope", code);
                break;
            default:
                msg = StringExt.format("Code:'{0:X}' unknown error", code);
                break;
            }
            Assert.Fail(msg);
        }


    }

    [Serializable]
    public class MewBitBlock : BitBlock
    {
        public MewBitBlock() : base() { }
    }

    [Serializable]
    public class MewDevice : Device
    {
        /// <summary>
        /// Each device is identified by its one-byte code, which binary frames send as the device
        /// field.
        /// </summary>
        public static MewDevice WL = new MewDevice(0x00);
        public static MewDevice WR = new MewDevice(0x01);
        public static MewDevice WY = new MewDevice(0x02);
        public static MewDevice WX = new MewDevice(0x03);
        public static MewDevice SV = new MewDevice(0x04);
        public static MewDevice EV = new MewDevice(0x05);
        public static MewDevice LD = new MewDevice(0x06);
        public static MewDevice SWR = new MewDevice(0x07);
        public static MewDevice SDT = new MewDevice(0x08);
        public static MewDevice DT = new MewDevice(0x09);
        public static MewDevice FL = new MewDevice(0x0a);

        private MewDevice(byte code) {
            this.code = code;
        }

        public override string ToString() {
            // Any code outside 0x00 to 0x09 is shown as 'FL'.
            switch (Code) {
            case 0x00: return "WL";
            case 0x01: return "WR";
            case 0x02: return "WY";
            case 0x03: return "WX";
            case 0x04: return "SV";
            case 0x05: return "EV";
            case 0x06: return "LD";
            case 0x07: return "SWR";
            case 0x08: return "SDT";
            case 0x09: return "DT";
            default: return "FL";
            }
        }

        /// <summary>
        /// Gives the device letter for FpManager's ASCII frames. WL and LD both give 'L', while SV,
        /// EV, SWR and SDT have no letter and fail.
        /// </summary>
        internal string FpCode {
            get {
                switch (Code) {
                case 0x00: return "L";
                case 0x01: return "R";
                case 0x02: return "Y";
                case 0x03: return "X";
                case 0x06: return "L";
                case 0x09: return "D";
                case 0x0a: return "F";
                default:
                    Assert.Fail("Not Support Code:[{0}]", ToString());
                    return string.Empty;
                }
            }
        }
    }

    [Serializable]
    public class MewGroup : Group
    {
        public MewGroup() : base() { }

        internal override int MaxPointSize => 500;

        /// <summary>
        /// These factories supply MEW block types, which are the types CommWorker's checks expect
        /// when blocks are queued.
        /// </summary>
        protected override WordBlock NewWordInstance => new MewWordBlock();

        protected override BitBlock NewBitInstance => new MewBitBlock();
    }

    [Serializable]
    public class MewWordBlock : WordBlock
    {
        public MewWordBlock() : base() { }
    }
    
    [Serializable]
    public class MewConfig : FpcConfig
    {
        /// <summary>
        /// Defaults: this PC is station 2, the PLC station 1 and the port 4097, so ToString ends
        /// with 'PC:2-&gt;PLC:1'.
        /// </summary>
        public MewConfig() {
            StNoMy = 2;
            StNoPLC = 1;
            Id = "MEW";
            Port = 4097;
        }

        public int StNoMy { get; set; }         // Source Station Number

        public int StNoPLC { get; set; }        // Dest Station Number

        public override string ToString() {
            var st = StringExt.format("PC:{0}->PLC:{1}", StNoMy, StNoPLC);
            return StringExt.format("{0} {1} {2}", "ET-LAN", base.ToString(), st);
        }
    }

}

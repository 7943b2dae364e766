/*
 * Runs an XGT Ethernet client on a background worker that connects, reconnects after I/O failures
 * and drains the send queue. Groups go to reads, and bit or word blocks go to writes. Each request
 * is one frame built in three steps. Header supplies the common start; the caller then adds a
 * length, a zero byte and a checksum, followed by a fixed body with an ASCII address. Reads are
 * split into 700-word requests and joined into one group buffer, which bit and word blocks then
 * decode. The frame methods are synchronized on the instance, so outside calls such as Timeset
 * cannot interleave frames with the worker on the socket.
 */
using Dalravik.Callback;
using Dalravik.Common;
using Dalravik.LINQ;
using Dalravik.Net;
using Dalravik.PLC.Model;
using Dalravik.Utils;
using System;
using System.Linq;
using System.Runtime.CompilerServices;
using static Dalravik.LINQ.StringExt;
using static Dalravik.LINQ.ArrayExt;
using static Dalravik.LINQ.CollectionExt;
using static Dalravik.LINQ.ThreadExt;
using static Dalravik.LINQ.AssertExt;
using static Dalravik.LINQ.MonitorExt;

namespace Dalravik.PLC.XGT {
    public class XgtManager : FpcManager {
        public XgtConfig Config { get; set; } = new XgtConfig();

        /// <summary>
        /// Two-byte field sent right after the command code in read and word-write frames.
        /// </summary>
        private readonly int T_Conts = 20;
        /// <summary>
        /// Per-request limits: 700 words equals 1400 bytes, so the word and byte chunkers split at
        /// the same boundary.
        /// </summary>
        private const int MAX_WORD = 700;
        private const int MAX_BYTE = 1400;
        private readonly int T_Bit;
        private static readonly byte[] HEADER_XGT = "TELLEDEX".bytesOf(); // the 8-byte id of the 20-byte header
        private static readonly byte[] READ = DalravikExt.bsOf(DalravikExt.shortOf(0x54));
        private static readonly byte[] WRITE = DalravikExt.bsOf(DalravikExt.shortOf(0x58));

        /// <summary>
        /// Each frame takes the next value as its two-byte id, in the range 1 to 32767.
        /// </summary>
        protected readonly CycleCounter _cc = new(1, 32767);
        internal SimpleTcp _sp = new();

        /// <summary>
        /// Socket state changes are forwarded to the log queue.
        /// </summary>
        public XgtManager()
            => _sp.StateChanged += _OnLogEnque;
        public override bool IsConnected => _sp.Connected;
        public override string ToString() => Config.ToString();

        internal override FpcConfig ChildConfig => Config;

        /// <summary>
        /// TrySetTrue lets only the first of repeated Connect calls start a worker.
        /// </summary>
        public override void Connect() {
            if (_commFlag.TrySetTrue) {
                base.Connect();
                ThreadExt.start(ThreadContext.Default, CommWorker);
            }
        }
        /// <summary>
        /// The flag is cleared before the socket closes, so the worker's while loop exits instead
        /// of reconnecting.
        /// </summary>
        public override void Disconnect() {
            if (_commFlag.TrySetFalse) {
                _sp.Disconnect();
                base.Disconnect();
            }
        }

        /// <summary>
        /// Each pass either attempts one connect or drains the queue and dispatches its items.
        /// QoStop only breaks the foreach, so the loop ends once Disconnect has cleared the flag.
        /// An IOException drops the link and waits a second; other exceptions are logged and the
        /// loop continues.
        /// </summary>
        void CommWorker() {

            while (_commFlag.IsTrue)
                try {
                    if (!IsConnected) {
                        _sp.Connect(Config.IpAddress, Config.Port);
                        _sp.ReadTimeout = Timeout;
                        // _OnContd fires only when the connect succeeded. A failed attempt waits a
                        // second, as a lost link does, and is retried on the next pass.
                        if (IsConnected) _OnContd();
                        else TimeSpan.FromSeconds(1).wait();
                    }
                    else
                        foreach (var item in _qSend.Consume())
                            if (item is XgtGroup grp) {
                                // The read is timed so that slow responses can be reported per
                                // group.
                                var qw = QuickWatch.StartNew();
                                ReadGroup(grp);
                                CatchSlowPLC(qw, grp, Config.Id);
                            }
                            else if (item is XgtBitBlock bit) {
                                Write1B(bit);
                                _OnWrote(bit);
                            }
                            else if (item is XgtWordBlock word) {
                                Write1W(word.Device, word.Address, word.Encode);
                                _OnWrote(word);
                            }
                            else if (item is QoChgdChk) {
                                _ChgdChkWordsBits();
                            }
                            else if (item is QoStop) {
                                // Breaking leaves any remaining queued items for the next pass.
                                _sp.CleanupCore();
                                break;
                            }
                            else
                                AssertExt.assertTrue(false, "Unknown queue object:{0}", item);
                } catch (System.IO.IOException ex) {
                    // After cleanup, IsConnected is false, so the next pass reconnects.
                    _sp.CleanupIOEx(ex);
                    _OnDiscontd();
                    TimeSpan.FromSeconds(1).wait();
                } catch (Exception ex) {
                    logger.E(ex);
                }
            logger.Ictx("CommWorker End");
        }

        /// <summary>
        /// Builds the first 16 bytes: the 8-byte id, two zero pairs, the fixed pair 0,0x33 and a
        /// little-endian frame counter. Callers complete the header with a length, a zero and a
        /// checksum.
        /// </summary>
        protected virtual MemoryBuffer Header() {
            MemoryBuffer mb = 16;
            mb.Append(HEADER_XGT);
            mb.Append(new byte[2]);
            mb.Append(new byte[2]);
            mb.Append(new byte[] { 0, 0x33 }); // slmot
            mb.AppendLeUshort(_cc.Next);
            return mb;
        }

        /// <summary>
        /// Builds a byte image of the whole group starting at FromAddress, at two bytes per word,
        /// then reads each block's value from its offset. Changes are tracked for bit blocks only.
        /// </summary>
        void ReadGroup(XgtGroup grp) {
            // The buffer starts at the size it reached on the previous read, to avoid regrowing.
            var mb = (MemoryBuffer)grp.OptimizedBufSize;
            foreach (var pk in grp.PekenList) {
                // Zero padding places each read at its word offset. For example, with FromAddress
                // 100, a first read of 10 words at 100 fills 20 bytes, and a read at 120 needs 40
                // - 20 = 20 pad bytes. Entries must be ascending and non-overlapping, or the gap
                // is negative and the array allocation throws.
                var gap = (pk.Address - grp.FromAddress) * 2 - mb.Length;
                mb.Append(new byte[gap]);
                mb.Append(ReadArrAll(grp.Device, pk.Address, pk.Point));
            }
            grp.OptimizedBufSize = mb.Length;

            var bytes = mb.ToBytes;
            if (grp.IsBit) {
                foreach (Model.BitBlock blk in grp.BlockList) {
                    var idx = blk.Address - grp.FromAddress;
                    idx *= 2;
                    // Each word arrives low byte first, so bits 8 to 15 lie in the second byte:
                    // word 103 in a group starting at 100 with an upper bit gives index 7.
                    if (blk.BitIdxUpper) ++idx;
                    byte bv = (byte)(bytes[idx].bitMaskIsSet(blk.BitIdx_07) ? 1 : 0);
                    if (blk.WatchTime > 0) // with watch
                        bv = ChatWatchValue(blk, bv);
                    byte oldv = blk.Byte;
                    // ValueChgd compares with the previous value, or the watched value when a
                    // watch time is set.
                    blk.ValueChgd = (oldv != bv);
                    blk.Byte = bv;
                }
            }
            else {
                foreach (WordBlock blk in grp.BlockList) {
                    var idx = blk.Address - grp.FromAddress;
                    idx *= 2;
                    // A word block takes Point * 2 bytes from its offset.
                    blk.Decode(bytes.copy(idx, blk.Point * 2));
                }
            }
        }

        /// <summary>
        /// Reads point words in 700-word requests: 1500 words gives requests of 700 at addr, 700 at
        /// addr + 700 and 100 at addr + 1400. When point is an exact multiple, the last request has
        /// 0 points and returns an empty buffer without sending.
        /// </summary>
        MemoryBuffer ReadArrAll(Model.Device d, int addr, int point) {
            MemoryBuffer mb = new(point * 2);
            var maxread = point / MAX_WORD;
            for (int i = 0; i < maxread; i++) {
                mb.Append(Read1BW(d, addr + i * MAX_WORD, MAX_WORD));
            }
            mb.Append(Read1BW(d, addr + maxread * MAX_WORD, point - mb.Length / 2));
            return mb.setRpos(0);
        }
        /// <summary>
        /// Synchronized so that a request and its response stay paired on the socket.
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        internal MemoryBuffer Read1BW(Model.Device d, int addr, int point) {
            if (point == 0)
                return 0;

            MemoryBuffer mb = 42;
            mb.Append(Header());
            // The body length of 22 covers the command, the two-byte field, the zero pair, block
            // count 1, name length 10, the ten-character address and the byte count.
            mb.AppendLeUshort(22);
            mb.Append(0);
            // The checksum covers every header byte appended so far.
            mb.Append(new byte[] { HeadChksum(mb.ToBytes) });
            mb.Append(READ);
            mb.AppendLeUshort(T_Conts);
            mb.Append(new byte[2]);
            mb.AppendLeUshort(1);
            mb.AppendLeUshort(10);
            // A byte address, so the word address is doubled: device D, word 100 gives %DB0000200.
            mb.AppendAscii("%{0}B{1:d7}".format(d, addr * 2));
            mb.AppendLeUshort(point * 2);
            _sp.Send(mb.ToBytes);
            // The response header is 20 bytes, with the body length at offset 16. A zero length
            // falls back to 12 header bytes plus the requested data.
            var v = _sp.Read(20).toMemBuf().setRpos(16).ReadLeUshort();
            if (v == 0) v = 12 + point * 2;
            var mr = _sp.Read(v).toMemBuf().setRpos(6);
            // A zero status word at offset 6 means success, and the data is then read after
            // rewinding to offset 4.
            var cnt = mr.ReadLeUshort();
            if (cnt == 0) {
                mr.setRpos(4);
                return mr.ReadBytes(point * 2);
            }
            else {
                // On failure, the byte after the status is the error code given to ErrText.
                var c = mr.ReadByte();
                logger.E($"XGT error {d},addr:{addr},{point}point '{ErrText(c)}'");
                assertTrue(false, ErrText(c));
                return 0;
            }
        }
        /// <summary>
        /// Consumes a write response the same way a read response is consumed. An error status is
        /// only logged, so the caller goes on as if the write had succeeded.
        /// </summary>
        void WriteAck(string comment) {
            var datalen = _sp.Read(20).toMemBuf().setRpos(16).ReadLeUshort();
            var mr = _sp.Read(datalen).toMemBuf().setRpos(6);
            var cnt = mr.ReadLeUshort();
            if (cnt != 0) {
                var c = mr.ReadByte();
                logger.E($"XGT {comment} error '{ErrText(c)}'");
            }
        }

        /// <summary>
        /// Sums all bytes and keeps the low 8 bits: a sum of 0x1F3 gives 0xF3.
        /// </summary>
        protected byte HeadChksum(byte[] bs) => (byte)bs.Sum(x => x);
        [MethodImpl(MethodImplOptions.Synchronized)]
        internal void Write1W(Model.Device d, int addr, byte[] bb) {
            MemoryBuffer mb = 42 + bb.Length;
            mb.Append(Header());
            mb.AppendLeUshort(22+bb.Length);
            mb.Append(0);
            mb.Append(new byte[] { HeadChksum(mb.ToBytes) });
            mb.Append(WRITE);
            mb.AppendLeUshort(T_Conts);
            mb.Append(new byte[2]);
            mb.AppendLeUshort(1);
            mb.AppendLeUshort(10);
            mb.AppendAscii("%{0}B{1:d7}".format(d, addr * 2));
            mb.AppendLeUshort(bb.Length);
            mb.Append(bb);
            _sp.Send(mb.ToBytes);
            WriteAck($"WriteWord {d},addr:{addr},{bb.Length}bytes");
        }
        [MethodImpl(MethodImplOptions.Synchronized)]
        internal virtual void Write1B(Model.BitBlock block) {
            MemoryBuffer mb = 43;
            mb.Append(Header());
            mb.AppendLeUshort(23);
            mb.Append(0);
            mb.Append(new byte[] { HeadChksum(mb.ToBytes) });
            mb.Append(WRITE);
            mb.AppendLeUshort(T_Bit);
            mb.Append(new byte[2]);
            mb.AppendLeUshort(1);
            mb.AppendLeUshort(10);
            // Bit address from WriteB1Addr, kept to ten characters to match the name length of 10.
            mb.AppendAscii(WriteB1Addr(block));
            mb.AppendLeUshort(1);
            mb.Append(block.IsBitOn ? 1 : 0);
            _sp.Send(mb.ToBytes);
            WriteAck($"WriteBit:{block}");
        }

        /// <summary>
        /// Writes the current time bytes from FpcUtils into consecutive words starting at addr.
        /// </summary>
        public void Timeset(XgtDevice d, int addr)
            => Write1W(d, addr, FpcUtils.CurrTimeLe.ToBytes);

        /// <summary>
        /// Buffers up to 1400 bytes go in one frame. Larger ones go in 1400-byte chunks, the word
        /// address advancing 700 per chunk: 3000 bytes become writes of 1400, 1400 and 200 at addr,
        /// addr + 700 and addr + 1400.
        /// </summary>
        public void WriteArrW(Model.Device d, int addr, MemoryBuffer mb) {
            var bs = mb.ToBytes;
            var maddr = addr;
            if (mb.Length <= MAX_BYTE)
                Write1W(d, maddr, mb.ToBytes);
            else
                foreach (var ch in bs.chunk(MAX_BYTE)) {
                    Write1W(d, maddr, ch.ToArray());
                    maddr += MAX_WORD;
                }
        }
        /// <summary>
        /// Bit number counted from the word start: word 100, bit 5 gives %DX0001605.
        /// </summary>
        protected virtual string WriteB1Addr(Model.BitBlock blk){
            var addr = blk.Address * 16 + blk.BitIndex;
            return "%{0}X{1:d7}".format(blk.Device, addr);
        }

        /// <summary>
        /// Maps a response error code to a readable message, and any code not listed to the text
        /// "unknown code".
        /// </summary>
        string ErrText(int code) {
            switch (code) {
                case 01: return "1 Hardware error";
                case 03: return "3 Not exist function block";
                case 04: return "4 Mismatch data type";
                case 05: return "5 Reset other station";
                case 06: return "6 Not ready comm command";
                case 07: return "7 Abnormal device state";
                case 08: return "8 Impossible data access ";
                case 09: return "9 Too many comm command";
                case 10: return "10 Response timeout";
                case 11: return "11 Invalid structure";
                case 12: return "12 Connection reset by critical error";
                case 13: return "13 Noise";
                case 14: return "14 Comm channel error";
                case 15: return "15 Connection service error";
                case 16: return "16 Invalid comm module position";
                case 17: return "17 Comm module init error";
                case 18: return "18 Input parameter setting error";
                case 19: return "19 Too long variable name";
                case 20: return "20 Invalid response other target";
                case 21: return "21 Waiting timeout";
                case 33: return "33 Not exist variable";
                case 34: return "34 Invalid address";
                case 50: return "50 Response error";
                case 80: return "80 Disconnect error";
                case 82: return "82 Not received frame";
                case 84: return "84 Data count error correspond frame";
                case 86: return "86 No match name";
                case 87: return "87 Not connected";
                case 89: return "89 Im TCP send error";
                case 90: return "90 Im UDP send error";
                case 91: return "91 Socket error";
                case 92: return "92 Channel disconnected";
                case 93: return "93 Parameter or frame is not set";
                case 94: return "94 Not ready channel";
                case 96: return "96 Already channel exist";
                case 97: return "97 Method input error";
                case 101: return "101 Channel no setting error";
                case 102: return "102 Target setting error";
                case 103: return "103 Waiting connection";
                case 104: return "104 IpAddress not exist in boundary";
                case 105: return "105 Target is not passive";
                case 106: return "106 Channel disposed by waiting time";
                case 107: return "107 Establish channel count exceed";
                case 108: return "108 Exceed max send bytes 1400";
                case 113: return "113 Invalid address or too long data request";
                case 117: return "117 Header error TELLEDEX-xxx";
                case 118: return "118 Header error length is invalid";
                case 119: return "119 Header error checksum is invalid";
                case 120: return "120 Unknown command";
                case 121: return "121 Domain PI error";
                case 187: return "187 Not defined error code received";
                default: return $"{code} unknown code";
            }
        }

    }
}

/*
 * Drives a Modbus TCP device. CommWorker reconnects when needed and consumes the send queue: it
 * reads MbGroup items, writes any other Block, and handles change checks and stop requests. Each
 * request starts with a transaction number, protocol 0, a length and a unit number. Each reply is
 * read as a 6-byte header whose last two bytes give how many bytes follow; a 3-byte remainder is
 * treated as an exception reply and fails with the code's text. Otherwise data starts after the
 * unit, function and byte count. Bit groups are buffered one byte per bit address and word groups
 * two bytes per word.
 */
using Dalravik.Callback;
using Dalravik.Common;
using Dalravik.LINQ;
using Dalravik.Net;
using Dalravik.PLC.Model;
using Dalravik.Utils;
using System;
using System.Threading;

namespace Dalravik.PLC.Modbus
{
    public class MbManager : FpcManager
    {
        /// <summary>
        /// Transaction numbers for request headers, in the range 1 to 32767.
        /// </summary>
        private readonly CycleCounter _cc = new CycleCounter(1, 32767);
        private readonly SimpleTcp _sp = new SimpleTcp();

        public MbConfig Config { get; set; }  = new MbConfig();

        public MbManager() {
            _sp.StateChanged += _OnLogEnque;
        }

        public override bool IsConnected => _sp.Connected;

        internal override FpcConfig ChildConfig => Config;

        public override void Connect() {
            if (_commFlag.TrySetTrue) {
                base.Connect();
                ThreadContext.Default.start(CommWorker);
            }
        }

        public override void Disconnect() {
            if (_commFlag.TrySetFalse) {
                _sp.Disconnect();
                base.Disconnect();
            }
        }

        private void CommWorker() {
            while (_commFlag.IsTrue) {
                try {
                    if (!IsConnected) {
                        _sp.Connect(Config.IpAddress, Config.Port, default(TimeSpan), null);
                        _sp.ReadTimeout = Timeout;
                        if (IsConnected) {
                            _OnContd();
                        }
                        continue;
                    }
                    foreach (var o in _qSend.Consume()) {
                        if (o is MbGroup) {
                            var qw = QuickWatch.StartNew();
                            var grp = o.grp();
                            ReadGroup(grp);
                            CatchSlowPLC(qw, grp, Config.Id);
                        }
                        else if (o is Block) {
                            var blk = o as Block;
                            WriteOneBlock(blk);
                            _OnWrote(blk);
                        }
                        else if (o is QoChgdChk) {
                            _ChgdChkWordsBits();
                        }
                        else if (o is QoStop) {
                            _sp.CleanupCore();
                            break;
                        }
                        else AssertExt.assertTrue(false, "Unknown queue object:{0}", o);
                    }
                }
                catch (System.IO.IOException e) {
                    _sp.CleanupIOEx(e);
                    _OnDiscontd();
                    // After an I/O failure the loop waits one second before it tries to reconnect.
                    MonitorExt.wait(TimeSpan.FromSeconds(1));
                }
                catch (Exception e) {
                    logger.E(e);
                }
            }
        }

        /// <summary>
        /// Bits of the B_INPUT device cannot be written, and the check runs before the base
        /// WriteBit.
        /// </summary>
        public override void WriteBit(string name, bool on)
        {
            var bt = GetBitBlock(name);
            Assert.AreNotEqual(MbDevice.B_INPUT, bt.Device, "{0} can't write bit", bt.Device);
            base.WriteBit(name, on);
        }

        public override void WriteWord(string name, string value)
        {
            var wd = GetWordBlock(name);
            // The same check for words: W_INPUT is refused.
            Assert.AreNotEqual(MbDevice.W_INPUT, wd.Device, "{0} can't write bit", wd.Device);
            base.WriteWord(name, value);
        }

        private void WriteOneBlock(Block block) {
            MbDevice md = block.Device.mem();
            MbGroup grp = block.Group.grp();
            MemoryBuffer t = new MemoryBuffer(64);
            t.AppendBeUshort(_cc.Next);
            t.AppendBeUshort(0);                      // protocol code
            if (block.IsBit) {
                // A bit write has 6 bytes after the length field: unit, function, 2-byte address,
                // then 0xFF, 0x00 for ON or 0x00, 0x00 for OFF.
                t.AppendBeUshort(6);
                // A unit number set on the group takes precedence over Config.UnitNo.
                t.Append(grp.UnitNo ?? Config.UnitNo);
                t.Append(new byte[] { md.WriteCode });
                t.AppendBeUshort(block.Address);
                t.Append(block.bit().IsBitOn ? 0xff : 0x00);
                t.Append(0);
            }
            else {
                // A word write adds a 2-byte count and a byte count to the same fields, giving 7 +
                // Point * 2. Writing 3 words gives a length of 13.
                t.AppendBeUshort(7 + block.Point * 2);
                t.Append(grp.UnitNo ?? Config.UnitNo);
                t.Append(new byte[] { md.WriteCode });
                t.AppendBeUshort(block.Address);
                t.AppendBeUshort(block.Point);
                t.Append(block.Point * 2);                 // byte count
                t.Append(block.Encode);

            }
            _sp.Send(t.ToBytes);
            var rsp = (MemoryBuffer)_sp.Read(6);
            // Bytes 4 and 5 of the header give the number of bytes still to read.
            var len = (rsp >> 4).ReadBeUshort();
            var write_rslt = (MemoryBuffer)_sp.Read(len);
            // A 3-byte reply is unit, function and exception code; ErrText turns the code at
            // offset 2 into text.
            if (len == 3) {
                int errcode = (int)(write_rslt >> 2).ReadByte();
                Assert.Fail("Modbus write error {0} /{1} /{2}", write_rslt.ToHex, ErrText(errcode), block);
            }
        }

        /// <summary>
        /// Bit devices always use the chunked read. Word devices use it unless Config.ReadEachWord
        /// is set, and only the chunked paths save the buffer length for the next read.
        /// </summary>
        private void ReadGroup(MbGroup grp) {
            MemoryBuffer mbT = (MemoryBuffer)grp.OptimizedBufSize;
            var md = grp.Device.mem();
            if (md.IsBit) {
                ReadGrpBit(grp, md, mbT);
                grp.OptimizedBufSize = mbT.Length;
            }
            else {
                if (Config.ReadEachWord) {
                    ReadEachWord(grp);
                }
                else {
                    ReadGrpWord(grp, md, mbT);
                    grp.OptimizedBufSize = mbT.Length;
                }
            }
        }

        /// <summary>
        /// Sends one request per block, skipping write-only blocks, and decodes each reply's data
        /// directly into its block.
        /// </summary>
        private void ReadEachWord(MbGroup grp) {
            foreach (MbWordBlock wd in grp.BlockList) {
                if (!wd.IsWriteOnly) {
                    MemoryBuffer t = new MemoryBuffer(128);
                    t.AppendBeUshort(_cc.Next);
                    t.AppendBeUshort(0);                      // protocol code
                    t.AppendBeUshort(6);
                    t.Append(grp.UnitNo ?? Config.UnitNo);
                    t.Append(new byte[] { grp.Device.mem().ReadCode });
                    t.AppendBeUshort(wd.Address);
                    t.AppendBeUshort(wd.Point);

                    _sp.Send(t.ToBytes);

                    var rsp = (MemoryBuffer)_sp.Read(6);
                    int len = (rsp >> 4).ReadBeUshort();
                    var rd_rslt = (MemoryBuffer)_sp.Read(len);

                    if (len == 3) {
                        int errcode = (int)(rd_rslt >> 2).ReadByte();

                        Assert.Fail("Modbus read error {0} /{1} /{2}", rd_rslt.ToHex, ErrText(errcode), wd);
                    }

                    wd.Decode((rd_rslt >> 3).ReadBytes(len - 3));
                }
            }
        }

        private void ReadGrpWord(MbGroup grp, MbDevice d, MemoryBuffer mbT) {
            foreach (Peken c in grp.PekenList) {
                // At two bytes per word, the gap is the chunk's byte offset minus what is already
                // buffered, filled with zeros.
                int gp = (c.Address - grp.FromAddress) * 2 - mbT.Length;
                mbT.Fill(gp, 0);
                mbT.Append(Read1BW(grp, d, c));
            }

            var b = mbT.ToBytes;
            foreach (WordBlock wdblk in grp.BlockList) {
                var offset = (wdblk.Address - grp.FromAddress) * 2;
                var dt = b.copy(offset, wdblk.Point * 2);
                wdblk.Decode(dt);
            }
        }

        private void ReadGrpBit(MbGroup grp, MbDevice d, MemoryBuffer mbT) {
            foreach (Peken c in grp.PekenList) {
                // The buffer holds one byte per bit address, so the gap is (Address - FromAddress)
                // minus the buffered length. Each reply is appended after BitUtils.Enlarge8.
                int gp = (c.Address - grp.FromAddress) - mbT.Length;
                mbT.Fill(gp, 0);
                var bytes = Read1BW(grp, d, c);
                mbT.Append(BitUtils.Enlarge8(bytes));
            }

            var b = mbT.ToBytes;
            foreach(BitBlock bit in grp.BlockList) {
                var offset = (bit.Address - grp.FromAddress);
                byte v = b[offset];
                // Bits with a WatchTime pass their value through ChatWatchValue before the change
                // test.
                if (bit.WatchTime>0) {
                    v = ChatWatchValue(bit, v);
                }
                bit.ValueChgd = bit.Byte!=v;
                bit.Byte = v;
            }
        }

        /// <summary>
        /// Reads pk.Point items starting at pk.Address. Reading 3 words leaves a remaining length
        /// of 9: unit, function, byte count and 6 data bytes, so len - 3 = 6 bytes are returned.
        /// </summary>
        private byte[] Read1BW(MbGroup grp, MbDevice d, Peken pk) {
            MemoryBuffer t = new MemoryBuffer(128);
            t.AppendBeUshort(_cc.Next);
            t.AppendBeUshort(0);                      // protocol code
            t.AppendBeUshort(6);
            t.Append(grp.UnitNo ?? Config.UnitNo);
            t.Append(new byte[] { d.ReadCode });
            t.AppendBeUshort(pk.Address);
            t.AppendBeUshort(pk.Point);

            _sp.Send(t.ToBytes);

            var rsp = (MemoryBuffer)_sp.Read(6);
            int len = (rsp >> 4).ReadBeUshort();
            var rd_rslt = (MemoryBuffer)_sp.Read(len);

            if (len == 3) {
                int errcode = (int)(rd_rslt >> 2).ReadByte();

                Assert.Fail("Modbus read error {0} /{1} /{2}", rd_rslt.ToHex, ErrText(errcode), pk);
            }

            return (rd_rslt >> 3).ReadBytes(len - 3);
        }

        /// <summary>
        /// Texts for the standard Modbus exception codes; any other code is shown as its number.
        /// </summary>
        private string ErrText(int errcode) {
            switch (errcode) {
            case 1: return "[0x01] illegal function";
            case 2: return "[0x02] illegal data address";
            case 3: return "[0x03] illegal data value";
            case 4: return "[0x04] slave device failure";
            case 5: return "[0x05] acknowledge";
            case 6: return "[0x06] slave device busy";
            case 8: return "[0x08] memory parity error";
            case 0xa: return "[0x0a] gateway path unavailable";
            case 0xb: return "[0x0b] gateway target device failed to respond";
            }
            return StringExt.format("Unk code:'{0}'", errcode);
        }

        public override string ToString() {
            return "Modbus " + Config?.ToString();
        }

    }

    [Serializable]
    public class MbConfig : FpcConfig
    {
        /// <summary>
        /// The default unit number, used for groups whose own UnitNo is null.
        /// </summary>
        public int UnitNo { get; set; } = 1;

        public MbConfig() {
            Port = 502;
            Id = "Modbus";
        }

        /// <summary>
        /// When set, word groups are read block by block instead of by optimized chunks.
        /// </summary>
        public bool ReadEachWord { get; set; }

        public int CommPort { get; set; }

        public override string ToString() {
            return StringExt.format("[{0}] UnitNo({1}) {2}/{3} COM:{4} {5}ms",
                Id, UnitNo, IpAddress, Port,CommPort, MonitorInterval);
        }

    }

}

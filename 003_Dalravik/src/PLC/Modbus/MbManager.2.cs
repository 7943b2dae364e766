/*
 * Drives a Modbus TCP device: Connect starts a worker that keeps the socket open, reads whole
 * groups and writes single blocks from the send queue. Every request starts with a transaction ID,
 * protocol ID 0, the remaining length and a unit ID, where the group's UnitNo overrides
 * Config.UnitNo. Each reply is a 6-byte head whose last two bytes give the body length, and a
 * 3-byte body marks an exception reply. Group buffers hold one byte per bit address or two bytes
 * per word address, measured from FromAddress.
 */
using System;
using System.IO;
using System.Linq;
using Dalravik.Callback;
using Dalravik.Common;
using Dalravik.Net;
using Dalravik.PLC.Model;
using Dalravik.LINQ;
using Dalravik.Utils;

namespace Dalravik.PLC.Modbus
{
    public class MbManager : FpcManager
    {
        public MbConfig Config { get; set; } = new MbConfig();
        public MbManager()
        {
            _sp.StateChanged += _OnLogEnque;
        }

        public override bool IsConnected => _sp.Connected;
        internal override FpcConfig ChildConfig => Config;

        public override void Connect()
        {
            if (_commFlag.TrySetTrue)
            {
                base.Connect();
                ThreadContext.Default.start(CommWorker);
            }
        }

        public override void Disconnect()
        {
            if (_commFlag.TrySetFalse)
            {
                _sp.Disconnect();
                base.Disconnect();
            }
        }

        /// <summary>
        /// Supplies the transaction ID for every request and is built with bounds 1 and 32767.
        /// </summary>
        private readonly CycleCounter _cc = new CycleCounter(1, 32767);
        private readonly SimpleTcp _sp = new SimpleTcp();

        /// <summary>
        /// Runs on its own thread while the flag is set. When disconnected, it retries the
        /// connection with the read timeout. When connected, it handles queued items one at a time,
        /// so each reply is read before the next request goes out.
        /// </summary>
        private void CommWorker()
        {
#pragma warning disable CS0162 // Unreachable code detected
            while (_commFlag.IsTrue)
            {
                try
                {
                    if (!IsConnected)
                    {
                        _sp.Connect(Config.IpAddress, Config.Port);
                        _sp.ReadTimeout = Timeout;
                        if (IsConnected)
                            _OnContd();
                        continue;
                    }

                    foreach (var queue in _qSend.Consume())
                        if (queue is MbGroup)
                        {
                            var qw = QuickWatch.StartNew(); // #--QUICKWATCH--#
                            var grp = queue.grp();
                            ReadGroup(grp);
                            CatchSlowPLC(qw, grp, Config.Id);
                        }

                        else if (queue is Dalravik.PLC.Model.Block)
                        {
                            // Every Block, bit or word, goes through WriteOneBlock.
                            var block = queue as Model.Block;
                            WriteOneBlock(block);
                            _OnWrote(block);
                        }
                        else if (queue is QoChgdChk)
                            _ChgdChkWordsBits();

                        else if (queue is QoStop)
                        {
                            // QoStop ends only this pass over the queue; the outer loop keeps
                            // running while the flag is set.
                            _sp.CleanupCore();
                            break;
                        }

                        else
                            AssertExt.assertTrue(false, "Unknown queue object:{0}", queue);
                }
                catch (IOException ioex)
                {
                    // An I/O failure marks the link down and pauses a second before the loop tries
                    // to reconnect.
                    _sp.CleanupIOEx(ioex);
                    _OnDiscontd();
                    MonitorExt.wait(TimeSpan.FromSeconds(1));
                }
                catch (Exception e)
                {
                    // Other exceptions are only logged.
                    logger.E(e);
                }
            }
#pragma warning restore CS0162 // Unreachable code detected
        }

        public override void WriteBit(string name, bool on)
        {
            // Bits on B_INPUT are refused here, before anything is queued.
            var bit = GetBitBlock(name);
            Assert.AreNotEqual(MbDevice.B_INPUT, bit.Device,
                "{0} can't write bit", bit.Device);

            base.WriteBit(name, on);
        }

        public override void WriteWord(string name, string value)
        {
            // Words on W_INPUT are refused here, before anything is queued.
            var wd = GetWordBlock(name);
            Assert.AreNotEqual(MbDevice.W_INPUT, wd.Device,
                "{0} can't write bit", wd.Device);
            base.WriteWord(name, value);
        }

        private void WriteOneBlock(Model.Block block)
        {
            var mem = block.Device.mem();
            var grp = block.Group.grp();

            var txbuf = new MemoryBuffer(64);
            txbuf.AppendBeUshort(_cc.Next);
            txbuf.AppendBeUshort(0);

            if (block.IsBit)
            {
                // For a single bit write, length 6 covers the unit ID, function code, address and
                // two state bytes. ON is sent as 0xFF 0x00 and OFF as 0x00 0x00.
                txbuf.AppendBeUshort(6);
                txbuf.Append(grp.UnitNo ?? Config.UnitNo);
                txbuf.Append(mem.WriteCode);
                txbuf.AppendBeUshort(block.Address);
                txbuf.Append(block.bit().IsBitOn ? 0xff : 0);
                txbuf.Append(      0);
            }
            else
            {
                // For a word write, length 7 + Point * 2 covers the unit ID, function code,
                // address, word count, a byte-count byte and the data. For example, Point 2 gives
                // a length of 11 and a byte count of 4.
                txbuf.AppendBeUshort(7 + block.Point * 2);
                txbuf.Append(grp.UnitNo ?? Config.UnitNo);
                txbuf.Append(mem.WriteCode);
                txbuf.AppendBeUshort(block.Address);
                txbuf.AppendBeUshort(block.Point);
                txbuf.Append(block.Point * 2);
                txbuf.Append(block.Encode);
            }
            _sp.Send(txbuf.ToBytes);

            // Skipping four bytes leaves the big-endian length, and that many body bytes are then
            // read. A body of exactly 3 bytes is an exception reply whose code is the third byte.
            var rxhead = (MemoryBuffer)_sp.Read(6) >> 4;
            var bodyLen = rxhead.ReadBeUshort();
            var rxbody = (MemoryBuffer)_sp.Read(bodyLen);
            if (bodyLen == 3)
            {
                var errcode = (rxbody>>2).ReadByte();
                Assert.Fail("Modbus write error {0} /{1} /{2}", rxbody.ToHex, ErrText(errcode), block);
            }
        }

        private void ReadGroup(MbGroup grp)
        {
            // The buffer starts at the size the last read of this group reached; the per-word path
            // in ReadEachWord does not update that size.
            var mbT = (MemoryBuffer) grp.OptimizedBufSize;
            var d = grp.Device.mem();

            if (d.IsBit)
            {
                ReadGrpBit(grp, d, mbT);
                grp.OptimizedBufSize = mbT.Length;
            }
            else
            {
                if (Config.ReadEachWord)
                    ReadEachWord( grp );
                else
                {
                    ReadGrpWord(grp, d, mbT);
                    grp.OptimizedBufSize = mbT.Length;
                }
            }
        }

        private void ReadEachWord(MbGroup grp)
        {
            // Read each word
            foreach (MbWordBlock wordBlock in grp.BlockList)
            {
                // Write-only blocks get no read request.
                if (wordBlock.IsWriteOnly)
                    continue;

                var txbuf = new MemoryBuffer(128);
                txbuf.AppendBeUshort(_cc.Next);     // TI : Transaction ID
                txbuf.AppendBeUshort(0);            // PI : Protocol ID
                txbuf.AppendBeUshort(6);            // Len Length of Remaining Fields
                txbuf.Append(grp.UnitNo ?? Config.UnitNo);     // UI : Unit ID
                txbuf.Append(grp.Device.mem().ReadCode);           // Function Code
                txbuf.AppendBeUshort(wordBlock.Address);
                txbuf.AppendBeUshort(wordBlock.Point);
                _sp.Send(txbuf.ToBytes);

                var rxhead = (MemoryBuffer)_sp.Read(6) >> 4;
                var bodyLen = rxhead.ReadBeUshort();
                var rxbody = (MemoryBuffer)_sp.Read(bodyLen);
                if (bodyLen == 3)
                {
                    var errcode = (rxbody>>2).ReadByte();
                    Assert.Fail("Modbus read error {0} /{1} /{2}", rxbody.ToHex, ErrText(errcode), wordBlock);
                }
                // The body is the unit ID, function code, byte count and data, so skipping three
                // leaves bodyLen - 3 data bytes.
                wordBlock.Decode((rxbody>>3).ReadBytes(bodyLen-3));
            }
        }

        private void ReadGrpWord(MbGroup grp, MbDevice d, MemoryBuffer mbT)
        {
            foreach (var pk in grp.PekenList)
            {
                // Pads so each reply lands at (address - FromAddress) * 2. From 100, after 4
                // registers (8 bytes), a read at 106 needs 12 - 8 = 4 filler bytes.
                var agap = (pk.Address - grp.FromAddress) * 2 - mbT.Length;
                mbT.Fill(agap);
                mbT.Append(Read1BW(grp, d, pk));
            }

            byte[] buffer = mbT.ToBytes;
            foreach (WordBlock wordBlock in grp.BlockList)
            {
                // base on zero
                int index = (wordBlock.Address - grp.FromAddress) * 2;
                // Each word block slices Point * 2 bytes at the same offset rule used for the
                // padding.
                byte[] btBuf = buffer.copy(index, wordBlock.Point * 2);
                wordBlock.Decode(btBuf);
            }
        }

        private void ReadGrpBit(MbGroup grp, MbDevice d, MemoryBuffer mbT)
        {
            foreach (var pk in grp.PekenList)
            {
                // Bit groups take one byte per bit address, so the gap has no factor of two. From
                // 0, with 16 bytes already buffered, a read at 20 needs 4 filler bytes.
                var agap = (pk.Address - grp.FromAddress) - mbT.Length;
                mbT.Fill(agap);

                byte[] bt = Read1BW(grp, d, pk);
                // Enlarge8 expands the packed reply before it is appended, and the indexing below
                // takes one buffered byte per bit address.
                mbT.Append(BitUtils.Enlarge8(bt));
            }

            byte[] buffer = mbT.ToBytes;
            foreach (BitBlock bitBlock in grp.BlockList)
            {
                // base on zero
                int index = bitBlock.Address - grp.FromAddress;
                byte data = buffer[index];

                // check byte valued or changed
                if (bitBlock.WatchTime > 0)
                    data = ChatWatchValue(bitBlock, data);

                // A positive WatchTime first lets ChatWatchValue replace the raw byte. ValueChgd
                // is then computed against the old byte before it is replaced.
                bitBlock.ValueChgd = (bitBlock.Byte != data);
                bitBlock.Byte = data;
            }
        }

        /// <summary>
        /// Sends one read for a Peken's Address and Point and returns only the data bytes, ending
        /// in Assert.Fail on an exception reply.
        /// </summary>
        private byte[] Read1BW(MbGroup grp, MbDevice d, Peken pk)
        {
            var txbuf = new MemoryBuffer(128);
            txbuf.AppendBeUshort(_cc.Next);  // TI : Transaction ID
            txbuf.AppendBeUshort(   0     ); // PI : Protocol ID
            // The 6 counts the unit ID, function code, start address and quantity that follow.
            txbuf.AppendBeUshort(   6     ); // Len Length of Remaining Fields
            txbuf.Append(grp.UnitNo ?? Config.UnitNo); // UI : Unit ID

            txbuf.Append(d.ReadCode);  // Function Code
            txbuf.AppendBeUshort(pk.Address);
            txbuf.AppendBeUshort(pk.Point);
            _sp.Send(txbuf.ToBytes);

            var rxhead = (MemoryBuffer)_sp.Read(6) >> 4;
            var bodyLen = rxhead.ReadBeUshort();
            var rxbody = (MemoryBuffer)_sp.Read(bodyLen);
            if (bodyLen == 3)
            {
                var errcode = (rxbody>>2).ReadByte();
                Assert.Fail("Modbus read error {0} /{1} /{2}", rxbody.ToHex, ErrText(errcode), pk);
            }
            return (rxbody >> 3).ReadBytes(bodyLen-3);
        }

        private string ErrText(int errcode)
        {
            // Maps the standard Modbus exception codes; any other code is shown as Unk code with
            // its number.
            switch (errcode)
            {
                case 0x01: return "[0x01] illegal function";
                case 0x02: return "[0x02] illegal data address";
                case 0x03: return "[0x03] illegal data value";
                case 0x04: return "[0x04] slave device failure";
                case 0x05: return "[0x05] acknowledge";
                case 0x06: return "[0x06] slave device busy";
                case 0x08: return "[0x08] memory parity error";
                case 0x0a: return "[0x0a] gateway path unavailable";
                case 0x0b: return "[0x0b] gateway target device failed to respond";
            }
            return "Unk code:'{0}'".format(errcode);
        }

        public override string ToString()
        {
            return "Modbus " + Config?.ToString();
        }
    }
}

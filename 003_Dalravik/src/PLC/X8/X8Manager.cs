/*
 * Runs a TCP client for an X8 device on a background worker. The worker reconnects when needed and
 * drains a send queue: groups are read, single blocks are written, and stop items clean up the
 * socket. Every request is wrapped by WriteWithDataLayer in a node header and CRC-16 tail before
 * it is sent. The matching response is then read back synchronously, and a nonzero status byte
 * raises a failure. Group reads fill one buffer laid out by word offset from the group's
 * FromAddress, which is then decoded into each block.
 */
using System;
using System.Collections;
using System.IO;
using Dalravik.Callback;
using Dalravik.Common;
using Dalravik.Utils;
using Dalravik.Net;
using Dalravik.LINQ;
using Dalravik.PLC.Model;

namespace Dalravik.PLC.X8 {
    public class X8Manager : FpcManager {
        private const byte CTRL_BYTE = 0;
        private readonly SimpleTcp _sp = new SimpleTcp();
        /// <summary>
        /// Supplies the sequence number of each request; it is constructed with the bounds 1 and
        /// 32767.
        /// </summary>
        private readonly CycleCounter _cc = new CycleCounter(1, 32767);
        public X8Config Config { get; set; } = new X8Config();

        public X8Manager() {
            // Forwards socket state changes to the log queue.
            _sp.StateChanged += _OnLogEnque;
        }

        public override bool IsConnected => _sp.Connected;

        internal override FpcConfig ChildConfig => Config;

        public override string ToString() {
            return Config.ToString();
        }

        public override void Connect() {
            // The worker starts only when TrySetTrue returns true, so repeated Connect calls do
            // not start extra workers.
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
            // Loops until Disconnect clears the flag. Exceptions are handled inside the loop, so
            // the thread keeps running after errors.
            while (_commFlag.IsTrue) {
                try {
                    if (!IsConnected) {
                        // The read timeout is applied after each connect attempt. On failure the
                        // worker waits one second before the next pass tries again.
                        _sp.Connect(Config.IpAddress, Config.Port);
                        _sp.ReadTimeout = Timeout;
                        if (IsConnected)
                            _OnContd();
                        else MonitorExt.wait(TimeSpan.FromSeconds(1));
                    }
                    else {
                        // Each queued item is dispatched by its runtime type; an unknown type hits
                        // Assert.Fail.
                        foreach (var item in _qSend.Consume()) {
                            if (item is X8Group) {
                                var grp = item as X8Group;
                                ReadBitOrWordGroup(grp);
                            }
                            else if (item is Block) {
                                var block = item as Block;
                                WriteOneBlock(block);
                            }
                            else if (item is QoChgdChk) {
                                _ChgdChkWordsBits();
                            }
                            else if (item is QoStop) {
                                logger.I("XnetTcp disconnect req.:{0}", Config.Id);
                                _sp.CleanupCore();
                                // Leaves only this batch of queued items; the outer while loop
                                // keeps running while the flag is set.
                                break;
                            }
                            else {
                                Assert.Fail("Unknown queue object");
                            }
                        }
                    }
                }
                catch (IOException ioex) {
                    // An IO error fires the disconnect notice and cleans up the socket, then
                    // pauses one second before the loop continues.
                    _OnDiscontd();
                    _sp.CleanupIOEx(ioex);
                    MonitorExt.wait(TimeSpan.FromSeconds(1));
                }
                catch (Exception ex) {
                    // Other errors are logged and the loop continues with the next pass.
                    logger.E(ex);
                }
            }
        }

        private void WriteOneBlock(Block block) {
            // The block's IsBit picks the bit or word path; the cast to the X8 type assumes the
            // block came from an X8Group.
            if (block.IsBit)
                WriteOneBit(block as X8BitBlock);
            else
                WriteOneWord(block as X8WordBlock);
            // Fired only after the write call and its response parsing return.
            _OnWrote(block);
        }

        private void WriteOneWord(X8WordBlock block) {
            var grp = block.Group as X8Group;
            // Sends the request first, then blocks reading the reply from the same socket.
            var bufw = MakeWriteWord(block, grp);
            WriteWithDataLayer(bufw);

            var mb = new MemoryBuffer(16);
            // DATA LAYER HEADER
            mb.Append(_sp.Read(5));
            // DATA LAYER TAILER
            int readLen = _sp.Read(1)[0];
            // A length byte tells how many content bytes follow; the two later 2-byte reads
            // consume the tail.
            mb.Append(readLen);
            mb.Append(_sp.Read(readLen));
            mb.Append(_sp.Read(2)); // drop lower four partition
            mb.Append(_sp.Read(2)); // drop lower four partition

            mb.PosBegin();
            // The status byte comes right after these first five bytes; a nonzero value means the
            // write failed.
            mb.ReadBytes(5); // drop 1byte (Dest ID) 1 byte (Src ID) 1byte(Reserved 0) 2 byte(CTR)
            var retWriteInstantByte = mb.ReadByte(); // dropt 1byte (WTR)
            mb.ReadLeShort(); // Response code.

            if (retWriteInstantByte != 0) // check retInterlockByte's zero or not.
            {
                // The byte after the response code is the extended status, used only when the code
                // is 0xF0.
                var retExtByte = mb.ReadByte();
                var errstr = GetErrText(retWriteInstantByte, retExtByte);
                Assert.Fail("Write word Err {0}:{1}", retWriteInstantByte, errstr);
            }
        }

        /// <summary>
        /// Builds the outer frame around a request: destination node, source node, a zero reserved
        /// field and the content length, then the contents. It appends a CRC-16 over all of that,
        /// little-endian, and sends the whole frame in one call.
        /// </summary>
        private void WriteWithDataLayer(MemoryBuffer pre) {
            // DATA LAYER = 10 + (pre.Length)
            var mb = new MemoryBuffer(pre.Length + 10);
            // data layer1 - header
            mb.Append(Config.DestNodeNo); // Destination Node ID
            mb.Append(Config.SrcNodeNo); // Source Node ID
            mb.Append(new byte[] {0}); // reserved = 0
            mb.Append(pre.Length); // Length of Contents
            // data layer2 - cotents
            mb.Append(pre.ToBytes); // Contents
            // data layer3 - tailer
            if (table.Length < 1) {
                table = ChksumUtils.Crc16GenTable(0xA001);
            }

            // The checksum covers header and contents but not itself.
            var checksum = ChksumUtils.Crc16IBM(table, 0, mb.ToBytes);
            mb.AppendLeUshort(checksum); // checksum

            // data layer send 
            _sp.Send(mb.ToBytes);
        }

        /// <summary>
        /// Word write request: control and area fields, sequence number, write command, data
        /// length, table, device and start address, then the encoded values.
        /// </summary>
        private MemoryBuffer MakeWriteWord(X8WordBlock block, X8Group grp) {
            var mb = new MemoryBuffer(128);
            // DATA LAYER HEADER
            mb.Append(2); // CTR: bit0..2: 2(data) bit3..7: 0(reserved)                
            mb.Append(0); // Area 0(master)
            mb.AppendLeUshort(_cc.Next); // sequence number
            // INSTRUCTION TEXT
            mb.Append(151); // CODE12 (save)
            // Two bytes per word point, so Point 3 gives 6.
            mb.Append(block.Point * 2); // Instruction Data Length
            mb.Append(grp.DataTableNo); // Data Table Number          
            mb.Append(new[] {block.Device.Code}); // Device
            mb.Append(255);
            // The address is written little-endian.
            mb.AppendLeUshort(block.Address); // Write Point Index
            mb.Append(0); // Instruction EXT
            mb.Append(new[] {(byte) 255, (byte) 255});
            mb.Append(block.Encode); // Write Data! 
            return mb;
        }

        /// <summary>
        /// Single-bit write request. It writes one word at the block's address together with a
        /// 16-bit mask, so only the selected bit changes.
        /// </summary>
        private MemoryBuffer MakeWriteBit(X8BitBlock block, X8Group grp) {
            var mb = new MemoryBuffer(128);
            // DATA LAYER HEADER
            mb.Append(2); // CTR: bit0..2: 2(data) bit3..7: 0(reserved)                
            mb.Append(0); // Area 0(master)
            mb.AppendLeUshort(_cc.Next); // sequence number
            // INSTRUCTION TEXT
            mb.Append(151); // CODE12 (save)
            // Always two bytes, because a bit write carries a single mask word.
            mb.Append(0x02); // Instruction Data Length
            mb.Append(grp.DataTableNo); // Data Table Number          
            mb.Append(new[] {block.Device.Code}); // Device
            mb.Append(255);
            mb.AppendLeUshort(block.Address); // Write Point Index

            mb.Append(0); // Instruction EXT

            // BitArray.CopyTo packs bits least significant first, so BitIndex 10 gives the mask
            // bytes 0x00, 0x04. An index outside 0..15 throws.
            var ba = new BitArray(16);
            ba[block.BitIndex] = true;
            var tmp = new byte[2];
            ba.CopyTo(tmp, 0);
            mb.Append(tmp); // Writing MASK.

            // All ones or all zeros; the mask limits the change to the one bit.
            mb.AppendLeUshort(block.IsBitOn ? 0xFFFF : 0); // writing data

            return mb;
        }

        /// <summary>
        /// Read request for one Peken range, asking for Point words from its start address.
        /// </summary>
        private MemoryBuffer MakeXnetPeken(X8Group grp, Peken pek) {
            var mb = new MemoryBuffer(64);
            // DATA LAYER HEADER
            mb.Append(2); // CTR: bit0..2: 2(data) bit3..7: 0(reserved) ok
            mb.Append(0); // Area 0(master)
            mb.AppendLeUshort(_cc.Next); // sequence number
            // INSTRUCTION TEXT
            mb.Append(148); // CODE12 (load) OK
            mb.Append(pek.Point * 2); // Instruction Data Length OK
            mb.Append(grp.DataTableNo); // Data Table Number OK          
            // The device comes from the group, not from a block, so every range read in a group
            // uses the same device.
            mb.Append(new[] {grp.Device.Code}); // Device
            mb.Append(255); // OK
            mb.AppendLeUshort(pek.Address); // Write Point Index
            mb.Append(0); // Instruction AXT
            return mb;
        }

        private void WriteOneBit(X8BitBlock block) {
            var grp = block.Group as X8Group;
            var bufw = MakeWriteBit(block, grp);
            WriteWithDataLayer(bufw);

            var mb = new MemoryBuffer(16);
            // DATA LAYER HEADER
            mb.Append(_sp.Read(5));
            // DATA LAYER TAILER
            int readLen = _sp.Read(1)[0];
            mb.Append(readLen);
            mb.Append(_sp.Read(readLen));
            mb.Append(_sp.Read(2)); // drop lower four partition
            mb.Append(_sp.Read(2)); // drop lower four partition

            mb.PosBegin();
            mb.ReadBytes(5); // drop 1byte (Dest ID) 1 byte (Src ID) 1byte(Reserved 0) 2 byte(CTR)
            var retWriteInstantByte = mb.ReadByte(); // dropt 1byte (WTR)
            mb.ReadLeShort(); // Response code.

            if (!retWriteInstantByte.Equals((byte) 0)) // check retInterlockByte's zero or not.
            {
                var retExtByte = mb.ReadByte();
                var errstr = GetErrText(retWriteInstantByte, retExtByte);
                Assert.Fail("Read Err {0}:{1}", retWriteInstantByte, errstr);
            }
        }

        /// <summary>
        /// Reads each Peken range of the group in order and places each reply at its word offset in
        /// one shared buffer. The results are then decoded into the group's blocks, and the final
        /// length is kept as the group's buffer size hint.
        /// </summary>
        private void ReadBitOrWordGroup(X8Group grp) {
            var sw = QuickWatch.StartNew();
            {
                // The group's last recorded length is converted to the starting buffer, and it is
                // updated after this read.
                var mbIndicateDataBuf = (MemoryBuffer) grp.OptimizedBufSize;
                foreach (var pek in grp.PekenList) {
                    // Zero padding puts each range at its offset. With FromAddress 100 and 20
                    // bytes already read, a range at 120 gets (20*2)-20 = 20 zero bytes, so its
                    // data starts at byte 40.
                    var gap = (pek.Address - grp.FromAddress) * 2 - mbIndicateDataBuf.Length;
                    mbIndicateDataBuf.Append(new byte[gap]);
                    var mb = MakeXnetPeken(grp, pek);
                    WriteWithDataLayer(mb);

                    var mbIndicateData = new MemoryBuffer(256);
                    // DATA LAYER HEADER
                    mbIndicateData.Append(_sp.Read(3));
                    // DATA LAYER TAILER
                    int readLen = _sp.Read(1)[0];
                    mbIndicateData.Append(readLen);
                    mbIndicateData.Append(_sp.Read(readLen));
                    mbIndicateData.Append(_sp.Read(2)); // check sum.

                    mbIndicateData.PosBegin();
                    mbIndicateData.ReadBytes(5); // drop 1byte (Dest ID) 1 byte (Src ID) 1byte(Reserved 0) 2 byte(CTR)
                    var retHeaderByte = mbIndicateData.ReadByte(); // dropt 1byte (INTERLOCK CODE)
                    mbIndicateData.ReadLeShort(); // skip ext

                    // A nonzero status means the range read failed; the next byte is the extended
                    // code passed to GetErrText.
                    if (!retHeaderByte.Equals((byte) 0)) // check retInterlockByte's zero or not.
                    {
                        var retExtByte = mbIndicateData.ReadByte();
                        var errstr = GetErrText(retHeaderByte, retExtByte);
                        Assert.Fail("Read Err {0}:{1}", retHeaderByte, errstr);
                    }

                    // The payload is two bytes per point requested for this range.
                    var mbIndicatedData = mbIndicateData.ReadBytes(pek.Point * 2); // now peken result.
                    mbIndicateDataBuf.Append(mbIndicatedData);
                }

                // Timed over all range requests of the group.
                CatchSlowPLC(sw, grp, Config.Id);

                grp.OptimizedBufSize = mbIndicateDataBuf.Length;
                var tmpbuf = mbIndicateDataBuf.ToBytes;
                if (grp.IsBit) {
                    foreach (BitBlock item in grp.BlockList) {
                        // Two bytes per word address; the upper byte of the word is used for bits
                        // 8 to 15. Address 105, FromAddress 100 and an upper bit give byte 11.
                        var byteidx2 = item.Address - grp.FromAddress;
                        byteidx2 *= 2;
                        if (item.BitIdxUpper) byteidx2++;
                        var tmpv2 = (tmpbuf[byteidx2].bitMaskIsSet(item.BitIdx_07)) ? (byte) 1 : (byte) 0;
                        // Compared before the overwrite, so ValueChgd reflects only this read.
                        item.ValueChgd = item.Byte != tmpv2;
                        item.Byte = tmpv2;
                    }
                }
                else {
                    foreach (WordBlock item in grp.BlockList) {
                        // Each word block decodes Point*2 bytes starting at its own word offset.
                        var byteidx1 = item.Address - grp.FromAddress;
                        byteidx1 *= 2;
                        item.Decode(tmpbuf.copy(byteidx1, item.Point * 2));
                    }
                }
            }
        }


        /// <summary>
        /// Maps a response status byte to text; 0x00 gives an empty string.
        /// </summary>
        private string GetErrText(byte code, byte ext) {
            switch (code) {
                case 0x00:
                    return string.Empty;
                case 0x10:
                    return "Illegal format";
                case 0x20:
                    return "Unsupported command";
                case 0x30:
                    return "Bad parameter";
                case 0x40:
                    return "Bad address";
                case 0x50:
                    return "Command protection";
                case 0xF0:
                    // Only the 0xF0 status uses the extended byte; an unknown extended value is
                    // shown in hex.
                    switch (ext) {
                        case 0x01:
                            return "Access denied";
                        case 0x02:
                            return "Cannot do";
                        case 0x03:
                            return "Resource not avaiable";
                        case 0x04:
                            return "Command can't be executed";
                        case 0x05:
                            return "Integrity fault";
                        case 0x11:
                            return "Invalid parameter";
                        case 0x12:
                            return "Fail processing code";
                        case 0x21:
                            return "Insufficient size";
                        case 0x22:
                            return "Data Table open by another node";
                        case 0x23:
                            return "Program owned by another node";
                        default:
                            return StringExt.format("Unk F0 Ext({0:X2}) STS error", ext);
                    }
                default:
                    return "Unk error";
            }
        }

        /// <summary>
        /// Empty until WriteWithDataLayer first needs it.
        /// </summary>
        private static ushort[] table = new ushort[0];
    }
}

/*
 * Drives a PLC over TCP with a binary protocol. Connect checks the station numbers and starts a
 * worker thread that keeps the socket open and drains the send queue: group items become reads,
 * and bit or word blocks become writes. Each frame is the 12-byte EtLanHeader, a 7-byte command
 * and any data; the 15th reply byte is a completion code that CheckError checks. FpManager
 * overrides Read1BW, WriteOneWord and WriteOneBit for the ASCII dialect, while ReadBitWdGroup and
 * the worker loop are shared.
 */
using System;
using System.Linq;
using Dalravik.Callback;
using Dalravik.Common;
using Dalravik.Net;
using Dalravik.PLC.Model;
using Dalravik.LINQ;
using Dalravik.Utils;

namespace Dalravik.PLC.MEW
{
    public class MewManager:FpcManager
    {
        private const byte HEADER = 0x80;
        private const byte WRITE_WORD = 0x50;
        private const byte READ_WORD = 0x51;
        private const byte WRITE_BIT = 0x52;
        private const int ET_HEADER_SIZE = 12;

        public MewConfig Config { get; set; } = new MewConfig();
        public MewManager()
        {
            _sp.StateChanged += _OnLogEnque;
        }

        /// <summary>
        /// Only FpManager returns true; ReadBitWdGroup uses this to decide whether ASCII word
        /// blocks go through middle().
        /// </summary>
        protected virtual bool FpMode => false;

        public override bool IsConnected => _sp.Connected;
        internal override FpcConfig ChildConfig => Config;

        public override string ToString() => Config.ToString();

        public override void Connect()
        {
            // TrySetTrue lets only the first Connect through, so only one worker thread starts.
            // Both station numbers must lie in 1 to 64 before anything else happens.
            if (_commFlag.TrySetTrue)
            {
                Assert.IsTrue(Config.StNoMy.btw(1, 64), "Source station not 1~64");
                Assert.IsTrue(Config.StNoPLC.btw(1, 64), "Dest station not 1~64");
                base.Connect();
                ThreadContext.Default.start(CommWorker);
            }
        }

        public override void Disconnect()
        {
            // Clearing the flag lets the worker's while loop end at its next check.
            if (_commFlag.TrySetFalse)
            {
                _sp.Disconnect();
                base.Disconnect();
            }
        }
        protected SimpleTcp _sp = new SimpleTcp();

        /// <summary>
        /// Runs on its own thread while the flag is set. When disconnected, it retries the
        /// connection with the read timeout and waits a second after a failed attempt. When
        /// connected, it handles queued items in order.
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
                        else MonitorExt.wait(TimeSpan.FromSeconds(1));
                        continue;
                    }

                    // Items are handled one at a time on this thread, so each request's reply is
                    // read before the next request is sent.
                    foreach (var item in _qSend.Consume())
                    {
                        if (item is MewGroup)
                        {
                            var grp = item.grp();
                            var qw = QuickWatch.StartNew(); // #--QUICKWATCH--#
                            ReadBitWdGroup(grp);
                            CatchSlowPLC(qw, grp, Config.Id);
                        }
                        else if (item is MewBitBlock)
                        {
                            var bk = item.bit();
                            WriteOneBit(bk);
                            _OnWrote(bk);
                        }
                        else if (item is MewWordBlock)
                        {
                            var wd = item.wd();
                            WriteOneWord(wd);
                            _OnWrote(wd);
                        }
                        else if (item is QoChgdChk)
                            _ChgdChkWordsBits();

                        else if (item is QoStop)
                        {
                            // QoStop ends only this pass over the queue; the outer loop keeps
                            // running while the flag is set.
                            _sp.CleanupCore();
                            break;
                        }

                        else
                            Assert.Fail("Unknown queue object:{0}", item);
                    }
                }
                catch (System.IO.IOException ioex)
                {
                    // An I/O failure marks the link down and waits a second, and the next pass
                    // reconnects if IsConnected is false.
                    _sp.CleanupIOEx(ioex);
                    _OnDiscontd();
                    MonitorExt.wait(TimeSpan.FromSeconds(1));
                }
                catch (Exception e)
                {
                    // Any other exception is only logged, and the loop carries on.
                    logger.E(e);
                }
            }
#pragma warning restore CS0162 // Unreachable code detected
        }

        /// <summary>
        /// ET H Format
        /// </summary>
        private byte[] EtLanHeader(int data_size)
        {
            // Builds the 12-byte header in this order: two send-op bytes, the payload length as a
            // little-endian ushort, two fixed 2,0 pairs, two reserved zeros, then the PLC and PC
            // station numbers. data_size counts only the bytes after the header, for example 7 for
            // a read.
            var sbuf = (MemoryBuffer)16;
            sbuf.Append(0x10); // send op
            sbuf.Append(0);    // send op
            sbuf.AppendLeUshort(data_size); // data size

            sbuf.Append(2); sbuf.Append(0);
            sbuf.Append(2); sbuf.Append(0);

            sbuf.Append(0);    // reserve
            sbuf.Append(0);    // reserve

            sbuf.Append(Config.StNoPLC);
            sbuf.Append(Config.StNoMy);
            return sbuf.ToBytes;
        }

        protected virtual void ReadBitWdGroup(MewGroup grp)
        {
            // The buffer starts at the size this group's previous read reached, and the final
            // length is stored back afterwards.
            var memory = (MemoryBuffer)grp.OptimizedBufSize;
            foreach (var pk in grp.PekenList)
            {
                // Pads so each reply lands at byte offset (address - FromAddress) * 2. With
                // FromAddress 100, after a first read of 5 words (10 bytes), a read at 110 needs
                // 20 - 10 = 10 filler bytes.
                var agap = (pk.Address - grp.FromAddress) * 2 - memory.Length;
                memory.Fill(agap);
                var buffer = Read1BW(grp.Device as MewDevice, pk.Address, pk.Point);
                memory.Append(buffer);
            }
            grp.OptimizedBufSize = memory.Length;

            var buff = memory.ToBytes;
            if (grp.IsBit)
            {
                foreach (BitBlock bitBlock in grp.BlockList)
                {
                    // base on zero
                    var index = bitBlock.Address - grp.FromAddress;
                    // Words are two bytes, so the bit's byte is (Address - FromAddress) * 2, plus
                    // one when BitIdxUpper is set. For example, Address 102 with FromAddress 100
                    // and the upper flag reads byte 5, then tests bit BitIdx_07 there.
                    index *= 2;
                    if (bitBlock.BitIdxUpper)
                        index++;

                    byte data = buff[index].bitMaskIsSet(bitBlock.BitIdx_07)?(byte)1:(byte)0;
                    // ValueChgd compares against the old byte before it is overwritten, so these
                    // two lines must stay in this order.
                    bitBlock.ValueChgd = (bitBlock.Byte != data);
                    bitBlock.Byte = data;
                }
            }
            else
            {
                foreach (WordBlock wordBlock in grp.BlockList)
                {
                    // Each word block slices Point * 2 bytes at the same offset rule used for the
                    // padding.
                    var index = (wordBlock.Address - grp.FromAddress);
                    index *= 2;   // byte offset
                    var bt = buff.copy(index, wordBlock.Point * 2);
                    if (FpMode && wordBlock.IsAscii)
                        wordBlock.Decode(bt.middle());
                    else
                        wordBlock.Decode(bt);
                }
            }
        }

        /// <summary>
        /// Sends HEADER, READ_WORD, the device code and the little-endian start address and word
        /// count. It then takes the completion code from the 15th reply byte and returns the point
        /// * 2 data bytes that follow.
        /// </summary>
        protected virtual MemoryBuffer Read1BW(MewDevice d, int wddr, int point)
        {
            var tx = (MemoryBuffer)32;
            tx.Append(EtLanHeader(7));
            tx.Append(HEADER);             // FINS Command
            tx.Append(READ_WORD);          // WORD READ COMMAND
            tx.Append(d.Code);             // Code
            tx.AppendLeUshort(wddr);       // wddr -->(2B)
            tx.AppendLeUshort(point);      // point -->(2B)
            _sp.Send(tx.ToBytes);
            var rsphead = _sp.Read(15).toMemBuf() >> 14;
            var cc = rsphead.ReadByte();
            CheckError(cc);

            return _sp.Read(point * 2);
        }


        protected virtual void WriteOneWord(WordBlock wd)
        {
            var rawbuf = (MemoryBuffer)64;
            // The payload is the 7 command bytes plus two bytes per word, so Point 3 gives 13.
            var cmdlen = 7 + wd.Point * 2;
            rawbuf.Append(EtLanHeader(cmdlen));
            rawbuf.Append(HEADER);           // FINS Command
            rawbuf.Append(WRITE_WORD);       // WORD WRITE COMMAND
            rawbuf.Append(wd.Device.Code);   // Code
            rawbuf.AppendLeUshort(wd.Address);  // wddr -->(2B)
            rawbuf.AppendLeUshort(wd.Point);    // point -->(2B)
            rawbuf.Append(wd.Encode);           // point -->(2x Point B)
            _sp.Send(rawbuf.ToBytes);

            var rsphead = _sp.Read(15).toMemBuf() >> 14;
            var cc = rsphead.ReadByte();
            CheckError(cc);
        }

        protected virtual void WriteOneBit(BitBlock block)
        {
            // The payload is HEADER, WRITE_BIT, the device code, the little-endian address, the
            // bit index and the block's Encode bytes, and the header declares its size as 7.
            var rawbuf = (MemoryBuffer)32;
            rawbuf.Append(EtLanHeader(7));
            rawbuf.Append(HEADER);        // FINS Command
            rawbuf.Append(WRITE_BIT);     // BIT WRITE COMMAND
            rawbuf.Append(block.Device.Code);   // Mixed Data Type Code
            rawbuf.AppendLeUshort(block.Address);  // wddr  -->(2B)
            rawbuf.Append(block.BitIndex);
            rawbuf.Append(block.Encode);     // Bit State On/Off
            _sp.Send(rawbuf.ToBytes);

            // As with the other commands, the 15th reply byte is the completion code.
            var rsphead = _sp.Read(15).toMemBuf() >> 14;
            var cc = rsphead.ReadByte();
            CheckError(cc);
        }

        void CheckError(int code)
        {
            // Both 0x00 and 0xFF count as success. Any other code builds a message and ends in
            // Assert.Fail, and unlisted codes are reported as unknown.
            if (code == 0x00 || code == 0xFF) return;
            string text;
            switch (code)
            {
                case 0x22:
                    text = "Code:'0x{0:X}' WACK error. > keep the data size within the maximum range".format(code);
                    break;
                case 0x23:
                    text = "Code:'0x{0:X}' MEWTOCOL station no overrap > change station number 01~64.".format(code);
                    break;
                case 0x24:
                    text = "Code:'0x{0:X}' Ethernet H/W error".format(code);
                    break;
                case 0x26:
                    text = "Code:'0x{0:X}' MEWTOCOL station no not set > set station no 01~64".format(code);
                    break;
                case 0x27:
                    text = "Code:'0x{0:X}' Invalid packet".format(code);
                    break;
                case 0x28:
                    text = "Code:'0x{0:X}' Timeout dest station no".format(code);
                    break;
                case 0x30:
                    text = "Code:'0x{0:X}' Send timeout".format(code);
                    break;
                case 0x32:
                    text = "Code:'0x{0:X}' Send fail overflow max data size".format(code);
                    break;
                case 0x33:
                    text = "Code:'0x{0:X}' Communication stop.".format(code);
                    break;
                case 0x36:
                    text = "Code:'0x{0:X}' No destination > set destination.".format(code);
                    break;
                case 0x38:
                    text = "Code:'0x{0:X}' Communication error".format(code);
                    break;
                case 0x42:
                    text = "Code:'0x{0:X}' Not support Error".format(code);
                    break;
                case 0x61:
                    text = "Code:'0x{0:X}' Invalid format code > set right format code.format( address range out of scope".format(code);
                    break;
                default:
                    text = "Code:'{0:X}' unknown error".format(code);
                    break;
            }

            Assert.Fail(text);
        }
    }
}

/*
 * Runs a background worker that keeps a TCP link to an FX-series PLC open and services a send
 * queue of read groups, bit writes, word writes, change checks and stop requests. Connect arms the
 * comm flag, builds the port cycler, marks each added group's device as an FX CPU and starts
 * CommWorker on a thread; Disconnect clears the flag and drops the socket. Every request is a
 * binary frame of command byte, PC number, little-endian alive time, address, device code and
 * point count. The second reply byte is a completion code that is zero on success. Reads are split
 * into chunks of at most MAX_B bits or MAX_W words, laid into one buffer at offsets from the
 * group's start address, then compared or decoded into blocks.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using Dalravik.Common;
using Dalravik.LINQ;
using Dalravik.PLC.Model;
using Dalravik.Utils;
using static Dalravik.LINQ.ArrayExt;
using static Dalravik.PLC.LINQ;
using static Dalravik.LINQ.StringExt;
using static Dalravik.LINQ.ThreadExt;
using static Dalravik.LINQ.MonitorExt;

namespace Dalravik.PLC.SLMP
{
    public class FxManager : FpcManager
    {
        //setting file
        public SlmpConfig Config { get; set; } = new SlmpConfig();

        /// <summary>
        /// Single TCP client shared by every request; all frames are sent and read on the
        /// CommWorker thread, so replies are read back in the order requests were sent.
        /// </summary>
        internal Net.SimpleTcp _sp = new Net.SimpleTcp();

        /// <summary>
        /// Chunk limits per frame: bit reads take at most MAX_B (254) points and word reads at most
        /// MAX_W (63) words, and ReadPkB and ReadPkW split larger requests by them.
        /// </summary>
        const int MAX_BYTE = 127;
        const int MAX_B = MAX_BYTE * 2;
        const int MAX_W = 63;
        /// <summary>
        /// Command codes placed in the first byte of each request frame.
        /// </summary>
        const byte READ_B = 0x00;
        const byte READ_W = 0x01;
        const byte WRITE_W = 0x03;
        const byte WRITE_B = 0x04;

        public FxManager()
        {
            _sp.StateChanged += _OnLogEnque;
        }

        public override bool IsConnected { get => _sp.Connected; }
        internal override FpcConfig ChildConfig { get => Config; }

        public override string ToString()
        {
            return $"{nameof(FxManager)} {Config}";
        }

        /// <summary>
        /// 통신 포트
        /// </summary>
        CycleCounter _ccTcpPort;

        /// <summary>
        /// 통신 시작
        /// </summary>
        public override void Connect()
        {
            // TrySetTrue lets only the first Connect start a worker; calling it again while
            // running does nothing.
            if (_commFlag.TrySetTrue)
            {
                // Port range runs from Config.Port to Port+RollingCount-1, for example 5000 and 3
                // give 5000..5002; each connect attempt in CommWorker takes the next port from it.
                _ccTcpPort = new CycleCounter(Config.Port, Config.Port + Config.RollingCount - 1);
                AddedGroups.each(x =>
                {
                    x.Device.asSlmp().FxCpu = true;
                });
                base.Connect();
                ThreadContext.Default.start(CommWorker);
            }
        }

        /// <summary>
        /// 통신 종료
        /// </summary>
        public override void Disconnect()
        {
            // TrySetFalse makes a repeated Disconnect do nothing; clearing the flag also ends the
            // CommWorker loop.
            if (_commFlag.TrySetFalse)
            {
                _sp.Disconnect();
                base.Disconnect();
            }
        }

        /// <summary>
        /// 통신 작업 
        /// </summary>
        private void CommWorker()
        {
            while (_commFlag.IsTrue)
            {
                try
                {
                    // While disconnected, one connect attempt is made per pass; on success the
                    // model is queried and logged, on failure it waits one second, and continue
                    // skips the queue so nothing is sent without a link.
                    if (!IsConnected)
                    {
                        _sp.Connect(Config.IpAddress, _ccTcpPort.Next);
                        _sp.ReadTimeout = Timeout;
                        if (IsConnected)
                        {
                            logger.I("PLC Model {0}/{1}", ModelName(), Config.IpAddress);
                            _OnContd();
                        }
                        else TimeSpan.FromSeconds(1).wait();
                        continue;
                    }

                    foreach (var obj in _qSend.Consume())
                    {
                        if (obj is SlmpGroup grp)
                        {
                            var qw = QuickWatch.StartNew();

                            // Buffer starts from the size this group reached last cycle, and the
                            // length reached now is stored back afterwards.
                            MemoryBuffer mb = grp.OptimizedBufSize;
                            if (grp.IsBit)
                            {
                                //FX는 최적화 안함
                                if (grp.Device == SlmpDevice.M)
                                    ReadGrpBitM(grp, mb);
                                else
                                    ReadBitXY(grp, mb);
                            }
                            else
                                ReadGrpWord(grp, mb);
                            grp.OptimizedBufSize = mb.Length;

                            CatchSlowPLC(qw, grp, Config.Id);
                        }
                        else if (obj is SlmpBitBlock blockBit)
                        {
                            Write1B(blockBit);
                            _OnWrote(blockBit);
                        }
                        else if (obj is SlmpWordBlock blockWord)
                        {
                            Write1W(blockWord);
                            _OnWrote(blockWord);
                        }
                        else if (obj is QoChgdChk)
                        {
                            _ChgdChkWordsBits();
                        }
                        else if (obj is Callback.QoStop)
                        {
                            logger.I("FX3 disconnect req.:{0}", Config.Id);
                            _sp.CleanupCore();
                            // break leaves only the foreach; the outer while keeps running as long
                            // as the comm flag is set.
                            break;
                        }
                        else
                            Assert.Fail("Unk object:{0}", obj);
                    }
                }
                catch (IOException ex)
                {
                    // An IO failure marks the link down and cleans the socket, so the next pass
                    // reconnects after a one-second pause; other exceptions are only logged and
                    // the loop continues.
                    _OnDiscontd();
                    _sp.CleanupIOEx(ex);
                    TimeSpan.FromSeconds(1).wait();
                }
                catch (Exception ex)
                {
                    logger.E(ex);
                }
            }
        }

        //FX3 비트주소는 Modbus와 같은 Enlarge 관련해서 고려 해보지 않음.
        private void ReadBitXY(SlmpGroup grp, MemoryBuffer mb)
        {
            //FX3에서 M3275~ : 3270 ~ 3279 : 3280,  즉 홀수필요(?) XY는 8진수
            var count = grp.BlockList.groupKey(x => x.Address / 10).Last() + 1;
            // Addresses are grouped by tens; count is the number of groups up to the highest one,
            // and each 16-bit word holds two groups of eight bits, so count is halved and rounded
            // up, for example blocks up to X25 give keys 0..2, count 3 and 2 words read from
            // address 0.
            var readCount = count.odd() ? (count + 1) / 2 : count / 2;
            var src = Read1W(grp.Device.asSlmp(), 0, readCount).ToBytes.Enlarge8();
            foreach (BitBlock bitBlock in grp.BlockList)
            {
                // Tens digit selects a group of eight and ones digit the bit inside it, so address
                // 25 maps to 2*8+5 = 21.
                var offset = bitBlock.Address / 10 * 8 + bitBlock.Address % 10;
                if (bitBlock.Byte != src[offset])
                {
                    bitBlock.ValueChgd = true;
                    bitBlock.Byte = src[offset];
                }
            }
        }

        private void ReadGrpBitM(Group grp, MemoryBuffer mb)
        {
            foreach (var pk in grp.PekenList)
            {
                // Zero bytes pad the buffer so each packet lands at its distance from FromAddress,
                // one byte per bit point; for example FromAddress 100, length 10 and a packet at
                // 120 add 10 padding bytes.
                var addrMargin = pk.Address - grp.FromAddress - mb.Length;
                mb.Append(new byte[addrMargin]);
                mb.Append(ReadPkB(grp.Device.asSlmp(), pk.Address, pk.Point).makeBCD());
            }

            var srcBuf = mb.ToBytes;
            foreach (BitBlock blk in grp.BlockList)
            {
                // Each bit block is one byte at its offset from the group start; only a differing
                // value sets ValueChgd.
                var blkFrom = blk.Address - grp.FromAddress;
                if (blk.Byte != srcBuf[blkFrom])
                {
                    blk.ValueChgd = true;
                    blk.Byte = srcBuf[blkFrom];
                }
            }
        }

        private string ModelName()
        {
            // Sends command 0x15 and asserts on the reply's second byte before reading two more
            // bytes whose first byte is mapped to a model name.
            MemoryBuffer mb = 20;
            mb.Append(0x15);//MC Protocol Init.
            mb.Append(Config.PcNo);
            mb.AppendLeUshort(Config.AliveTime);
            _sp.Send(mb.ToBytes);
            Assert.IsTrue((_sp.Read(2).toMemBuf() >> 1).ReadByte() != 0x50, "Not passive(MC Protocol) setting");
            var modelCode = ((MemoryBuffer)_sp.Read(2)).ReadByte();
            switch (modelCode)
            {
                case 0xF3: return "FX3U,FX3UC";
                case 0xF4: return "FX3G,FX3GC";
                case 0xF5: return "FX3S";
                default: return $"Unk{modelCode:X2}";
            }
        }

        private void Loopback()
        {
            // Sends command 0x16 with two data bytes and reads a four-byte reply, and only when
            // the link is up.
            if (IsConnected)
            {
                MemoryBuffer mb = 20;
                mb.Append(0x16);//Loopback
                mb.Append(Config.PcNo);
                mb.AppendLeUshort(Config.AliveTime);
                mb.Append(new byte[] { 1, 1 });
                _sp.Send(mb.ToBytes);
                _sp.Read(4);
            }
        }

        private void ReadGrpWord(Group grp, MemoryBuffer mb)
        {
            grp.PekenList.ForEach(x =>
            {
                // Offsets here are in bytes, two per word; for example FromAddress 100, buffer
                // length 8 and a packet at 110 add 12 padding bytes.
                var addrMargin = (x.Address - grp.FromAddress) * 2 - mb.Length;
                mb.Append(new byte[addrMargin]);
                mb.Append(ReadPkW(grp.Device.asSlmp(), x.Address, x.Point * 2));

            });

            var srcBuf = mb.ToBytes;
            foreach (WordBlock blk in grp.BlockList)
            {
                // Each word block decodes Point*2 bytes copied from its word offset times two.
                var blkFrom = (blk.Address - grp.FromAddress) * 2;
                blk.Decode(srcBuf.copy(blkFrom, blk.Point * 2));
            }
        }

        private MemoryBuffer ReadPkB(SlmpDevice d, int addr, int psize)
        {
            MemoryBuffer mb = psize;
            // t is the number of full 254-point chunks; each chunk returns half as many bytes as
            // points, so mb.Length*2 counts points read so far; for example psize 300 reads 254
            // points into 127 bytes, then 46 more from addr+254.
            var t = psize / MAX_B;
            for (int i = 0; i < t; i++)
            {
                mb.Append(Read1B(d, addr + i * MAX_B, MAX_B));
            }
            //remain
            if (psize > mb.Length * 2)
                mb.Append(Read1B(d, addr + t * MAX_B, psize - mb.Length * 2));
            return mb >> 0;
        }

        //byte       \x01\x00"dat"
        internal MemoryBuffer Read1B(SlmpDevice d, int addr, int psize)
        {
            MemoryBuffer send = 20;
            send.Append(new byte[] { READ_B }); //Command
            send.Append(Config.PcNo);
            send.AppendLeUshort(Config.AliveTime);
            // Bit reads send the address through the device's octaInt conversion, while Read1W
            // sends addr unchanged.
            send.AppendLeInt(d.octaInt(addr));
            send.AppendLeUshort(d.CodeFX);

            // Point count byte followed by a zero byte.
            send.Append(psize);
            send.Append(0);

            _sp.Send(send.ToBytes);

            var compCode = (_sp.Read(2).toMemBuf() >> 1).ReadByte();
            if (compCode == 0)//Success
            {
                //BCD 값이 3 일때 read 값이 4일 수 있다.
                var byteCount = psize.odd() ? psize / 2 + 1 : psize / 2;
                return _sp.Read(byteCount);
            }
            else //Failure
            {
                logger.W("Read bit code:0x{0:X},{1}", compCode, CompCode(compCode));
                // A 0x5B failure carries two more bytes, which are read off the stream and logged.
                if (compCode == 0x5B)
                    logger.W("Read bit err:{0:d4}", _sp.Read(2).ushortOf());
            }

            return 0;
        }

        private MemoryBuffer ReadPkW(SlmpDevice d, int addr, int bsize)
        {
            MemoryBuffer mb = bsize;
            // bsize is in bytes, so chunks are 126 bytes; for example bsize 300 reads two 63-word
            // chunks (252 bytes), then (300-252)/2 = 24 words from addr+126.
            var t = bsize / (MAX_W * 2);
            for (int i = 0; i < t; i++)
            {
                mb.Append(Read1W(d, addr + i * MAX_W, MAX_W));
            }
            //remain
            if (bsize > mb.Length)
                mb.Append(Read1W(d, addr + t * MAX_W, (bsize - mb.Length) / 2));
            return mb >> 0;
        }

        //byte       \x01\x00"dat"
        internal MemoryBuffer Read1W(SlmpDevice d, int addr, int psize)
        {
            MemoryBuffer send = 20;
            send.Append(new byte[] { READ_W }); //Command
            send.Append(Config.PcNo);
            send.AppendLeUshort(Config.AliveTime);
            send.AppendLeInt(addr);
            send.AppendLeUshort(d.CodeFX);

            send.Append(psize);
            send.Append(0);

            _sp.Send(send.ToBytes);

            var compCode = (_sp.Read(2).toMemBuf() >> 1).ReadByte();
            if (compCode == 0)//Success
            {
                // On success the reply holds two bytes per requested word.
                return _sp.Read(psize * 2);
            }
            else //Failure
            {
                logger.W("Read word code:0x{0:X},{1}", compCode, CompCode(compCode));
                if (compCode == 0x5B)
                    logger.W("Read word err:{0:d4}", _sp.Read(2).ushortOf());
            }

            return 0;
        }

        internal void Write1W(SlmpWordBlock blk)
        {
            // Capacity is the 20-byte header plus two bytes per word written.
            MemoryBuffer send = 20 + blk.Point * 2;
            send.Append(new byte[] { WRITE_W }); //Command
            send.Append(Config.PcNo);
            send.AppendLeUshort(Config.AliveTime);
            send.AppendLeInt(blk.Address);
            send.AppendLeUshort(blk.Device.asSlmp().CodeFX);

            // Point count, a zero byte, then the block's encoded word data.
            send.Append(blk.Point);
            send.Append(0);
            send.Append(blk.Encode);

            _sp.Send(send.ToBytes);

            var compCode = (_sp.Read(2).toMemBuf() >> 1).ReadByte();
            if (compCode != 0)//Failure
            {
                logger.W("Write word code:0x{0:X},{1}", compCode, CompCode(compCode));
                if (compCode == 0x5B)
                    logger.W("Write word err:{0:d4}", _sp.Read(2).ushortOf());
            }
        }

        internal void Write1B(SlmpBitBlock block)
        {
            MemoryBuffer send = 20;
            send.Append(new byte[] { WRITE_B }); //Command
            send.Append(Config.PcNo);
            send.AppendLeUshort(Config.AliveTime);
            // Two fixed bytes precede the address in the bit-write frame.
            send.Append(new byte[] { 1, 0 });
            send.AppendLeInt(block.Device.octaInt(block.Address));
            send.AppendLeUshort(block.Device.asSlmp().CodeFX);

            // One point per frame: 1 turns the bit on and 0 turns it off.
            send.Append(block.IsBitOn ? 1 : 0);

            _sp.Send(send.ToBytes);

            var compCode = (_sp.Read(2).toMemBuf() >> 1).ReadByte();
            if (compCode != 0)//Failure
            {
                logger.W("Write bit code:0x{0:X},{1}", compCode, CompCode(compCode));
                if (compCode == 0x5B)
                    logger.W("Write bit err:{0:d4}", _sp.Read(2).ushortOf());
            }
        }

        public void WriteWord(string name, int bitIdx, bool on)
        {
            // Passes straight to the inherited WriteWord1Bit.
            WriteWord1Bit(name, bitIdx, on);
        }

        string CompCode(int code)
        {
            // Maps a nonzero completion code to text for the logs; 0x57 and 0x58 share a message
            // and unknown codes print as hex.
            switch (code)
            {
                case 0x10: return "PC number error(not 0xff)";
                case 0x11: return "Mode error";
                case 0x18: return "Remote run/stop not accessible";
                case 0x50: return "Check correct command";
                case 0x54: return "Change binary mode";
                case 0x56: return "Device can't read external";
                case 0x57:
                case 0x58: return "Over max point address or size";
                case 0x5B: return "Ethernet adaptor can't comm";
                case 0x60: return "Increase monitor time";
                default: return $"Unk:{code:X2}";
            }
        }
    }
}

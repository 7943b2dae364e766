/*
 * Exchanges FINS frames with a PLC through the Udp5 socket. Connect optionally binds a local IPv4
 * address and starts one worker running RW, which drains a queue fed by EnQTcp: groups are read in
 * requests of up to 700 words and decoded into their bit or word blocks, blocks are written one
 * frame per request, QoChgdChk runs change checks, and QoSleep closes the socket and ends the
 * worker. Each request is a cached 10-byte header, a transaction id and a command, and the reply's
 * echoed id and end code are checked. Socket faults mark the link down and, after a pause, signal
 * reconnection.
 */
using Dalravik.Concurrent;
using Dalravik.LINQ;
using Dalravik.PLC.Model;
using Dalravik.QO;
using Dalravik.UDP;
using Dalravik.Utils;

using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;

namespace Dalravik.PLC.FINS
{
    /// <summary>FINS-IP protocol connector. NO thread safe</summary>
    public class FinsConnector : FpcManager
    {
        /// <summary>
        /// Defaults are the usual FINS port 9600, PLC node 1, PC node 64 and monitor interval 200;
        /// GatewayCount 2 becomes the third header byte.
        /// </summary>
        public FinsConnector()
        {
            Config = new FinsConfig
                         {
                             Port = 9600,
                             NodePLC = 1,
                             NodeMy = 64,
                             MonitorInterval = 200
                         };
            GatewayCount = 2;
        }

        /// <summary>
        /// MAX_W is the most words one read frame asks for; MAX_B is the same limit in bytes (700 *
        /// 2) and is used to split writes.
        /// </summary>
        const int MAX_W = 700, MAX_B = 1400;
        /// <summary>
        /// Read1 sends READ then MEMORY (01 01) and Write1 sends MEMORY then WRITE (01 02); because
        /// MEMORY and READ are both 0x01, both orders give the FINS memory-area read and write
        /// command codes.
        /// </summary>
        const byte MEMORY = 0x01, READ = 0x01, WRITE = 0x02;
        /// <summary>
        /// One socket serves every read and write; Read1 and Write1 are synchronized so each send
        /// stays paired with the reply read right after it.
        /// </summary>
        readonly Udp5 dp5 = new Udp5
                                {
                                    DontFragment = true,
                                    TTL = 8,
                                    BufSize = 4096,
                                    Timeout = 2000,
                                };

        /// <summary>
        /// Used as both the destination and the source network byte of the header.
        /// </summary>
        private int Network { get; set; }
        int GatewayCount { get; set; }
        private FinsConfig Config { get; set; }
        public string BindIp { get; set; }
        public string Id { get { return Config.Id; } set { Config.Id = value; } }

        public string IpAddress { get { return Config.IpAddress; } set { Config.IpAddress = value; } }
        public int PortNo { get { return Config.Port; } set { Config.Port = value; } }
        public int UnitNo { get; set; }
        public int NodeNo { get { return Config.NodePLC; } set { Config.NodePLC = value; } }
        public int NodeNoPC { get { return Config.NodeMy; } set { Config.NodeMy = value; } }
        public int Interval { get { return Config.MonitorInterval; } set { Config.MonitorInterval = value; } }

        #region IPlcConnection members
        public override void Connect()
        {
            if (!StringExt.empty(BindIp))
            {
                // Throws before binding when BindIp is not among the local IPv4 addresses.
                AssertExt.assertTrue(NetworkUtils.ListIPv4().Select(x => x.Address.ToString())
                                             .Contains(BindIp), "{0} find fail or not operation", BindIp);
                dp5.Bind(BindIp);
            }

            base.Connect();
            // Starts the worker that serves qqW until a QoSleep arrives.
            LinqConcurrent.thread(false, RW);
            _OnContd();
        }

        public override void Disconnect()
        {
            // QoSleep is queued behind any pending requests, so the worker handles those first,
            // then closes the socket and exits.
            EnQTcp(new QoSleep());
            base.Disconnect();
            hdr = new byte[0]; // reset for new PLC connect might be different net/node
        }
        #endregion
        IPEndPoint ep;
        /// <summary>
        /// Built from IpAddress and PortNo on first use and cached; SckError clears it when the
        /// socket is closed, so a changed address takes effect on the next request.
        /// </summary>
        IPEndPoint Dst { get { return ep ?? (ep = new IPEndPoint(IPAddress.Parse(IpAddress), PortNo)); } }

        readonly TsQueue<object> qqW = new TsQueue<object>();
        /// <summary>
        /// Single consumer of qqW: every socket exchange runs on this thread, in queue order. Only
        /// QoSleep ends the loop; each caught exception is handled and the loop takes the next
        /// item.
        /// </summary>
        void RW()
        {
            while (true)
            {
                try
                {
                    var x = qqW.Dequeue();
                    if (x is Group)
                    {
                        // Time of the group read, passed to CatchSlowIO, which warns when it goes
                        // past 1000.
                        var clk = SwUtils.T;
                        var grp = x.grp();
                        ReadGroup(grp);
                        CatchSlowIO(clk, grp, 1000, Id);
                        // contd becomes true only after a whole group is read, so IsConnected
                        // reports true from the first good read.
                        contd = true;
                    }
                    else if (x is Block)
                    {
                        var blk = x as Block;
                        // Bit blocks are addressed with the device's bit area code, word blocks
                        // with its word area code.
                        Write1(blk.IsBit ? blk.Device.BitCode : blk.Device.Code, blk.Address, blk.BitIndex, blk.Encode);
                        _OnWrote(blk);
                    }
                    else if (x is QoChgdChk)
                    {
                        if (IsConnected) _ChgdChkWordsBits();
                    }
                    else if (x is QoSleep)
                    {
                        logger.I("FinsConnector disconnect req. {0}", Config.Id);
                        SckError(closeSocket: true, nextPoll: false);
                        break;
                    }
                }
                catch (ObjectDisposedException e) // socket closed
                {
                    logger.E(e);
                    // Socket closed under the worker: drop the socket and endpoint, then schedule
                    // a reconnect.
                    SckError(closeSocket: true, nextPoll: true);
                }
                catch (SocketException e) // fins lost
                {
                    logger.E("{0}:{1}/{2}".format(IpAddress, PortNo, e.Message));
                    // Other socket errors keep the socket and endpoint but still mark the link
                    // down and schedule a reconnect.
                    SckError(closeSocket: false, nextPoll: true);
                }
                catch (Exception x) // env not prepared etc.
                {
                    logger.E(x);
                    // Errors outside the socket leave the connection state as it is; the message
                    // is only logged and enqueued.
                    _OnLogEnque(x.Message);
                }
            }
        }

        /// <summary>
        /// Raises the disconnected event only if a read had succeeded, optionally closes the
        /// socket, optionally waits 200 and signals reconnection, and always clears contd.
        /// </summary>
        void SckError(bool closeSocket, bool nextPoll)
        {
            if (IsConnected) _OnDiscontd();

            if (closeSocket)
            {
                dp5.Close(0);
                ep = null; // reset for new ip address
            }
            if (nextPoll)
            {
                LinqConcurrent.wait(200);
                _OnContd();
            }
            contd = false;
        }

        /// <summary>
        /// Reads each PekenList range into one buffer laid out from grp.FromAddress at two bytes
        /// per word, zero-filling gaps. With FromAddress 100, a 3-word range at 100 leaves 6 bytes,
        /// so a range at 110 first gets (110 - 100) * 2 - 6 = 14 zero bytes.
        /// </summary>
        void ReadGroup(Group grp)
        {
            var mb = new MemoryBuffer(grp.BufSize);
            foreach (var x in grp.PekenList)
            {
                var diff = (x.Address - grp.FromAddress) * 2 - mb.Length;
                mb.Fill(diff, 0);
                mb.Append(ReadArray(grp.Device as FinsDevice, x.Address, x.Point));
            }
            // Remembered so the next scan of this group allocates a buffer of the right size up
            // front.
            grp.BufSize = mb.Length;
            var bs = mb.ToBytes;

            if (grp.IsBit)
            {
                var bits = bs.middle(); // LSBs
                foreach (BitBlock x in grp.BlockList)
                {
                    // Indices below 8 are tested in the first of the word's two bytes, 8 to 15 in
                    // the second; a bit counts as 1 only when every bit of its ONs mask is set.
                    var bit = (x.Address - grp.FromAddress) * 2; // bit-hi, bit-lo
                    var on = ONs[x.BitIndex];
                    var rst = x.BitIndex < 8 ? bits[bit] & on : bits[bit + 1] & on;
                    var b = on == rst ? 1 : 0;
                    // With WatchTime set, the raw value passes through ChatWatchValue before
                    // change detection.
                    if (x.WatchTime > 0) b = ChatWatchValue(x, (byte)b);

                    x.Chgd = x.Byte != b;
                    x.Byte = (byte)b;
                }

                // On the first scan every bit block is flagged changed, so initial values are
                // reported even when they equal the default.
                if (grp.IsFirstScanInvoke)
                {
                    grp.BlockList.ForEach(x => x.Chgd = true);
                    grp.IsFirstScanInvoke = false;
                }
            }
            else
            {
                foreach (WordBlock x in grp.BlockList)
                {
                    const int chunk = 2;
                    // With FromAddress 100, a block at 103 with Point 2 decodes 4 bytes starting
                    // at offset 6.
                    var st = (x.Address - grp.FromAddress) * chunk; // local index of source buffer
                    var copy = bs.copy1(st, x.Point * chunk);
                    x.Decode(copy);
                }
            }
        }

        /// <summary>addr:word master, bit:number not index. BitIndex up to 15</summary>
        public MemoryBuffer ReadArray(FinsDevice d, int addr, int point)
        {
            var buf = new MemoryBuffer(point * 2);
            // n full 700-word reads, then one for the rest: 1500 points read 700 at addr, 700 at
            // addr + 700, and 100 at addr + 1400. For exactly 1400 the last call asks for 0 and
            // Read1 returns an empty buffer without sending.
            var n = point / MAX_W;
            for (int i = 0; i < n; i++) buf.Append(Read1(d, addr + i * MAX_W, MAX_W));
            buf.Append(Read1(d, addr + n * MAX_W, point - buf.Length / 2));
            return buf;
        }

        /// <summary>
        /// Id of the latest request, compared with byte 9 of its reply.
        /// </summary>
        int trxIdSent;
        byte[] hdr = new byte[0];
        readonly LimitInt trx = (LimitInt)0xF0;
        /// <summary>
        /// ICF 0x80, RSV, GCT, DNA, DA1, DA2, SNA, SA1, SA2 in that order. Built once and cached
        /// until Disconnect empties hdr, so NodeNo, UnitNo or NodeNoPC changed after first use
        /// apply only after a reconnect.
        /// </summary>
        byte[] Hdr /*10byte*/
        {
            get
            {
                if (hdr.Length == 0)
                {
                    var mb = new MemoryBuffer(10);
                    mb.Append(0x80);
                    mb.Append(0x00);
                    mb.Append(GatewayCount);
                    mb.Append(Network);
                    mb.Append(NodeNo);
                    mb.Append(UnitNo);
                    mb.Append(Network);
                    mb.Append(NodeNoPC);
                    mb.Append(0x00);
                    return hdr = mb.ToBytes;
                }
                return hdr;
            }
        }
        /// <summary>
        /// A transaction id mismatch is only logged. The two bytes at offset 12 are the end code;
        /// the result is true only when it is 0, and any other code is logged with its text.
        /// </summary>
        bool TrxId_Nak(byte[] rd)
        {
            if (trxIdSent != rd[9]) logger.E("Trx {0}!={1}", trxIdSent, rd[9]);
            var nak = LinqFw.ushortOf(rd.copy(12, 2).swap(false));
            if (nak != 0) logger.W("Nak:0x{0:X4},{1}", nak, GetErrText(nak));
            return nak == 0;
        }

        /// <summary>point:Max 700, bit count is not boundary address => bit */16 is needed.</summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        private MemoryBuffer Read1(Device d, int addr, int point)
        {
            // Lets ReadArray make its final call with a zero remainder.
            if (point < 1) return new MemoryBuffer(0);
            var mb = new MemoryBuffer(32);
            mb.Append(Hdr);
            mb.Append(trxIdSent = trx.Next); //Trx
            mb.Append(READ);
            mb.Append(MEMORY);
            mb.Append(d.Code);
            mb.AppendBeUshort(addr);
            mb.Append(0x00);
            mb.AppendBeUshort(point);
            // Frame is 10 header bytes, id, command 01 01, area code, 2-byte word address, bit 0
            // and 2-byte count: 18 bytes in all.
            dp5.Send(Dst, mb.ToBytes);
            var rd = dp5.Read();

            AssertExt.assertTrue(TrxId_Nak(rd), "Nak {0}{1},{2}", d, addr, point);
            // Data follows 10 header bytes, 2 command bytes and 2 end-code bytes, so it starts at
            // offset 14, two bytes per point.
            return (MemoryBuffer)rd.copy(14, point * 2);
        }

        [MethodImpl(MethodImplOptions.Synchronized)]
        void Write1(byte dcode, int wdr, int bitIdx, byte[] bs)
        {
            if (bs.empty()) return;
            var mb = new MemoryBuffer(20 + bs.Length);
            mb.Append(Hdr);
            mb.Append(trxIdSent = trx.Next); //Trx
            mb.Append(MEMORY);
            mb.Append(WRITE);
            mb.Append(dcode);
            mb.AppendBeUshort(wdr);
            mb.Append(bitIdx);
            // A one-byte payload counts as one element (a single bit); otherwise the count is
            // words, e.g. 4 bytes make 2.
            mb.AppendBeUshort(bs.Length == 1 ? 1 : bs.Length / 2);
            mb.Append(bs);
            dp5.Send(Dst, mb.ToBytes);
            AssertExt.assertTrue(TrxId_Nak(dp5.Read()), "Nak {0}{1},{2}", dcode, wdr, bitIdx); // only error Nak will be responsed
        }

        public void WriteArray(FinsDevice d, int addr, byte[] bytes)
        {
            // Odd lengths are rejected because writes are counted in whole words.
            AssertExt.assertFalse(bytes.Length.odd(), "WriteArray support even length:{0}", bytes.Length);

            var ad = addr;
            if (bytes.Length <= MAX_B)
            {
                Write1(d.Code, ad, 0, bytes);
                return;
            }
            // Longer arrays go in MAX_B-byte pieces, the address stepping MAX_W words each: 3000
            // bytes write 1400 at addr, 1400 at addr + 700 and 200 at addr + 1400.
            foreach (var x in bytes.chunk(MAX_B))
            {
                Write1(d.Code, ad, 0, x.ToArray());
                ad += MAX_W;
            }
        }

        /// <summary>
        /// Turns a FINS end code into text for the Nak warning; unlisted codes fall back to their
        /// hex value.
        /// </summary>
        string GetErrText(int code)
        {
            switch (code)
            {
                case 0x0001: return "Local node error";
                case 0x0002: return "Dest node error";
                case 0x0003: return "Comm. control error";
                case 0x0004: return "Not executable";
                case 0x0005: return "Routing error";

                case 0x0010: return "Command format error";
                case 0x0011: return "Parameter error";

                case 0x0020: return "Read not possible";
                case 0x0021: return "Write not possible";
                case 0x0022: return "Not executable in curr mode";
                case 0x0023: return "No unit";
                case 0x0024: return "Start/stop not possible";
                case 0x0025: return "Unit error";
                case 0x0026: return "Command error";
                case 0x0040: return "Abort";

                case 0x0030:
                    return "Access right error";
                case 0x2108:
                    return "Data cannot be changed, check NodeNoPC";
                case 0x9005:
                    return "UnitNo or NodeNo(station) invalid";
                default:
                    return "Unk code 0x{0:X4}".format(code);
            }
        }

        /// <summary>
        /// Tracks contd only, which goes true after a successful group read and false on any socket
        /// error or stop.
        /// </summary>
        public override bool IsConnected { get { return contd; } }
        internal override PFConfig CfgX { get { return Config; } }
        /// <summary>
        /// Only queues the object; all I/O for it happens later on the RW worker.
        /// </summary>
        protected override void EnQTcp(object o) { qqW.Enqueue(o); }
        bool contd;
    }
}

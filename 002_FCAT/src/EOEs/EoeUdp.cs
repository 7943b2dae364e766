/*
 * Bridges UDP traffic from the host network to EtherCAT nodes by carrying Ethernet frames through
 * each node's mailbox. Open starts two loops. ReadUdp receives datagrams addressed to the node
 * subnet and queues them. Queue takes them one at a time, wraps each in an Ethernet/IPv4/UDP frame
 * addressed by the destination's last octet, and pushes it through EoeFgmt, which collects the
 * node's reply fragments. ArpUdp then either answers an ARP request back into the node or forwards
 * an IPv4/UDP reply to the original sender over the raw socket, and Followed drains any further
 * frames. Because a single Queue thread does this work, exchanges with all nodes are serialized
 * and share one stopwatch.
 */
using FCAT.ECAT;
using Dalravik.Concurrent;
using Dalravik.LINQ;
using Dalravik.Logging;
using Dalravik.PLC.CAT;
using Dalravik.UDP;
using Dalravik.Utils;
using PacketDotNet;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace FCAT.EOEs {
    public class EoeUdp {
        protected static Logger logger = Logger.GetLogger();
        protected static Logger logE = Logger.GetLogger("EOE");

        /// <summary>
        /// 2 &lt;&lt; 10 is 2048 bytes per receive.
        /// </summary>
        Udp5 dp5 = new Udp5 { BufSize = 2 << 10 };
        /// <summary>
        /// Read from the EoePort option, 5001 by default. ReadUdp listens on this port, and Queue
        /// writes it as the destination port of every frame it builds.
        /// </summary>
        private ushort portNo = (ushort)OptName.EoePort.option("5001").intOf();
        /// <summary>
        /// Used only to send replies. Open sets HeaderIncluded on it so that ArpUdp can send the
        /// node's IPv4 packet with its own header.
        /// </summary>
        Socket rawSck = new Socket(AddressFamily.InterNetwork, SocketType.Raw, System.Net.Sockets.ProtocolType.Udp);
        /// <summary>
        /// Unbounded in practice; ReadUdp never waits on enqueue, so a slow node lets the queue
        /// grow.
        /// </summary>
        TsQueue<Qdata> queue = new TsQueue<Qdata>(int.MaxValue);

        public Channel ch { get; set; }
        /// <summary>
        /// Set ch before traffic arrives, since Queue, EoeFgmt and Followed use it on every
        /// datagram.
        /// </summary>
        public void Open() {
            rawSck.SetSocketOption(SocketOptionLevel.IP, SocketOptionName.HeaderIncluded, true);
            dp5.Bind(new IPEndPoint(IPAddress.Any, portNo));
            ThreadExt.thread(true, Queue);
            ThreadExt.thread(true, ReadUdp);
        }
        /// <summary>
        /// Times each EoeFgmt exchange in Queue, and ArpUdp logs the elapsed time. If EoeFgmt
        /// throws, Stop is skipped, so the next Queue pass finds the watch still running and logs
        /// the previous message as timed out.
        /// </summary>
        Stopwatch watch = new Stopwatch();

        /// <summary>
        /// Reads MbxSizeTx bytes at MbxAddrTx together with one byte at EoeTxAdr in a single
        /// SendWait, and returns the first frame or default. Callers dereference the result
        /// directly.
        /// </summary>
        Frame RspEoeData(CatNode cd) =>
            ch.SendWait(
                cd.MbxAddrTx.zFprD(cd.MbxSizeTx, cd.Adp),
                cd.EoeTxAdr.zFprD(1, cd.Adp)
                ).FirstOrDefault();

        /// <summary>
        /// First three octets of the channel's IPv4 option. ReadUdp drops any datagram whose
        /// destination does not start with them.
        /// </summary>
        static byte[] ip3b = Channel.optIP4.Take(3).ToArray();

        /// <summary>
        /// Sends one Ethernet frame to the node and returns the concatenated reply fragments. The
        /// result may be empty if the mailbox never fills within the wait.
        /// </summary>
        MemoryBuffer EoeFgmt(CatNode cd, params byte[] udpd) {
            // A mailbox that is already full is read once, and its content is only logged, so that
            // it is cleared before the new request.
            if (ch.MbxFulled(cd)) {
                var rn1 = RspEoeData(cd);
                logger.W("EOE Mbx aldy fulled -> clear, {0}", rn1.AllRd.hex(10));
            }
            var eoeCon1 = new EOE { MbxSize = cd.MbxSizeRx };
            var bs1 = eoeCon1.Fragment(udpd, true, 0);
            // Writes the fragment bytes to the receive mailbox and one zero byte at EoeRxAdr in
            // the same SendWait. The result fs1 is not read.
            var fs1 = ch.SendWait(
                cd.MbxAddrRx.zFpwR(cd.Adp, bs1),
                cd.EoeRxAdr.zFpwR(cd.Adp, new byte[1])
                );
            var sgRt = (MemoryBuffer)0x80;
            // Each fill holds one fragment: a little-endian length mps, then, after the shift, a
            // 4-byte header and mps - 4 data bytes. For example, mps 100 appends 96 bytes. The
            // loop stops on the last-fragment bit in be4[1] or when MbxWaitFull(400, 5) reports no
            // fill.
            while (ch.MbxWaitFull(cd, 400, 5)) {
                var mb0 = (MemoryBuffer)RspEoeData(cd).BodyRd;
                var mps = mb0.ReadLeUshort();
                var mb1 = mb0 >> 4;
                var be4 = mb1.ReadBytes(4);
                var bs2 = mb1.ReadBytes(mps - 4);
                sgRt.Append(bs2);

                if (be4[1].bitAndEq(0x1)) {
                    logE.I("EOE fragment last {0},{1}", be4.hex(), bs2.hex(14, 10));
                    break;
                } else {
                    logE.I("EOE fragment cont {0},{1}", be4.hex(), bs2.hex(14, 10));
                }
            }
            return sgRt;
        }

        void ReadUdp() {
            while (true) {
                try {
                    IPEndPoint ipe1;
                    IPPacketInformation ipi1;
                    var data1 = dp5.ReadFrom(out ipe1, out ipi1);
                    // IPPacketInformation.Address is the datagram's destination, so only traffic
                    // aimed at the node subnet is queued.
                    if (!ip3b.eq(ipi1.Address.GetAddressBytes().copy(0, 3))) {
                        continue;
                    }
                    logE.I(">>>> {0,-16} {1}", ipi1.Address, data1.hex(10));
                    // From keeps the sender endpoint for the reply. To keeps the destination,
                    // whose last octet later picks the node.
                    queue.Enqueue(new Qdata { From = ipe1, To = ipi1, Payload = data1 });
                } catch (Exception ex) {
                    logger.E(ex);
                }
            }
        }

        class Qdata {
            public IPEndPoint From { get; set; }
            public IPPacketInformation To { get; set; }
            public byte[] Payload { get; set; }
        }
        void Queue() {
            while (true) {
                try {
                    var q1 = queue.Dequeue();

                    // The last octet picks both the node and the last MAC byte. For example, octet
                    // 7 gives GetCatNode(7) and optEoeMac with byte 5 set to 7.
                    var lastOctet = q1.To.Address.GetAddressBytes()[3];
                    var cd2 = TcpNode.GetCatNode(lastOctet);
                    var arr = EOE.optEoeMac.copy(0, 6);
                    arr[5] = lastOctet;
                    var paS = new PhysicalAddress(arr);

                    // The frame keeps the sender's IP and port as its source, so the node replies
                    // to the original client. The source MAC is the adapter's.
                    var eth = new EthernetPacket(Channel.adap.MacAdr, paS, EthernetType.IPv4);
                    Packet ipd = eth.PayloadPacket = new IPv4Packet(q1.From.Address, q1.To.Address);
                    Packet udp = ipd.PayloadPacket = new UdpPacket((ushort)q1.From.Port, portNo) {
                        PayloadData = q1.Payload
                    };
                    // Lengths and both checksums are recomputed after the payload is attached,
                    // before the bytes are read.
                    eth.UpdateCalculatedValues();
                    (ipd as IPv4Packet).UpdateIPChecksum();
                    (udp as UdpPacket).UpdateUdpChecksum();

                    if (watch.IsRunning) {
                        logger.E(string.Format("**** {0,-15} prev. message timeout", q1.To.Address));
                    }
                    watch.Restart();
                    var bs3 = EoeFgmt(cd2, eth.Bytes);
                    watch.Stop();

                    // The first reply is handled here, and Followed then picks up anything the
                    // node sends afterwards for the same datagram.
                    ArpUdp(q1, cd2, bs3.ToBytes);
                    Followed(q1, cd2);
                } catch (Exception ex) {
                    // Only the message is logged. The datagram is dropped and the next one is
                    // dequeued.
                    logger.E(ex.Message);
                }
            }
        }

        /// <summary>
        /// Picks up frames the node sends after its first reply, looping while the mailbox keeps
        /// filling. The 10 is the wait before the first check.
        /// </summary>
        void Followed(Qdata qd, CatNode cd) {
            10.wait();
            while (ch.MbxFulled(cd)) {
                var bs1 = (MemoryBuffer)0x80;
                // Same fragment layout as in EoeFgmt, but with the shorter MbxWaitFull(100, 10)
                // wait.
                while (ch.MbxWaitFull(cd, 100, 10)) {
                    var mb0 = (MemoryBuffer)RspEoeData(cd).BodyRd;
                    var mps = mb0.ReadLeUshort();
                    var mb1 = mb0 >> 4;
                    var be4 = mb1.ReadBytes(4);
                    var bs2 = mb1.ReadBytes(mps - 4);
                    bs1.Append(bs2);
                    if (be4[1].bitAndEq(0x1)) {
                        logE.I("EOE(F) fragment last {0},{1}", be4.hex(), bs2.hex(14, 10));
                        break;
                    }
                    logE.I("EOE(F) fragment cont {0},{1}", be4.hex(), bs2.hex(14, 10));
                }
                // Each gathered frame goes through ArpUdp with the original Qdata, so UDP replies
                // reach the first sender.
                ArpUdp(qd, cd, bs1.ToBytes);
                10.wait();
            }
        }

        /// <summary>
        /// Frames that are neither ARP nor IPv4 carrying UDP are dropped without a log.
        /// </summary>
        void ArpUdp(Qdata qd, CatNode cd, byte[] ethd) {
            var ept1 = Packet.ParsePacket(LinkLayers.Ethernet, ethd);
            if (ept1.PayloadPacket is ArpPacket) {
                ArpReply(ept1.PayloadPacket as ArpPacket, cd);
                return;
            }
            if (ept1.PayloadPacket is IPv4Packet) {
                var ipr1 = ept1.PayloadPacket as IPv4Packet;
                // Bad checksums are only logged, and the packet is still forwarded.
                if (!ipr1.ValidChecksum || !ipr1.ValidIPChecksum) {
                    logger.W("EOE IPv4 malformed message {0}", ipr1.Bytes.hex());
                }

                if (ipr1.PayloadPacket is UdpPacket) {
                    var udp1 = ipr1.PayloadPacket as UdpPacket;
                    if (!udp1.ValidChecksum || !udp1.ValidUdpChecksum) {
                        logger.W("EOE UDP malformed message {0}", udp1.Bytes.hex(8, 10));
                    }
                    var bs1 = udp1.PayloadData;
                    // Sends the whole IPv4 packet, header included, to the datagram's sender
                    // endpoint. The UDP payload bs1 is used only for the log.
                    rawSck.SendTo(ipr1.Bytes, qd.From);
                    logE.I("<<<< {0,-16} {1} ({2}ms)", qd.To.Address, bs1.hex(10), watch.ElapsedMilliseconds);
                }
            }
        }

        /// <summary>
        /// Answers the node's ARP request with the adapter MAC for whatever target IP was asked,
        /// and sends the answer back into the node through EoeFgmt. The reply EoeFgmt collects is
        /// checked for null and then discarded.
        /// </summary>
        void ArpReply(ArpPacket rd, CatNode cd) {
            var eth1 = new EthernetPacket(Channel.adap.MacAdr, rd.SenderHardwareAddress, EthernetType.Arp);
            var arp1 = new ArpPacket(
                ArpOperation.Response, rd.SenderHardwareAddress, rd.SenderProtocolAddress, Channel.adap.MacAdr, rd.TargetProtocolAddress);
            eth1.PayloadPacket = arp1;
            EoeFgmt(cd, eth1.Bytes).assertNotNull("EOE ArpReply Fragment null, MbxFull fail");
        }
    }
}

/*
 * Serves the same memory and node requests over UDP. One thread receives datagrams into a queue,
 * and a second thread dispatches them one at a time through DeQMessage. Reads and writes reuse
 * ReadBlock and WriteBlock from TcpNode, while other commands change node states, run mailbox
 * reads and writes, or return diagnostics, node lists and states. Most commands answer the sender
 * with data or a one-byte acknowledgement. Mailbox commands run on the pool so that a slow
 * exchange does not hold up the dispatch thread. Init must be called once with the port before any
 * message is served.
 */
using Dalravik;
using Dalravik.Concurrent;
using Dalravik.LINQ;
using Dalravik.Logging;
using Dalravik.PLC.CAT;
using FCAT.CMD;
using FCAT.ECAT;
using FCAT.HUB;
using FCAT.MT;
using System;
using static Dalravik.Ztring;
using static Dalravik.LINQ.ArrayExt;
using static Dalravik.PLC.CAT.CatDevice;
using System.Linq;
using static Dalravik.TimeUnit;
using static Dalravik.LINQ.EnumExt;
using static Dalravik.LINQ.ThreadExt;
using static Dalravik.LINQ.MonitorExt;
using static System.Threading.Thread;
using static System.Threading.ThreadPriority;
using System.Net;
using static Dalravik.LINQ.AssertExt;
using static Dalravik.UDP.Udp5;
using Dalravik.Utils;
using System.ServiceProcess;
using static Dalravik.LINQ.CompressExt;
using static System.Net.IPAddress;
using Dalravik.UDP;
using Dalravik.Net;
namespace FCAT
{
    public class UdpCat : TcpNode
    {
        /// <summary>
        /// Replies go out through the same socket that receives requests, so they come from the
        /// bound port.
        /// </summary>
        readonly Udp5 dp5 = new Udp5 { DontFragment = false, BufSize = 2048 };
        readonly TsQueue<Udpd> queue = new TsQueue<Udpd>();
        public void Init(int port)
        {
            // Binds on all local addresses at the given port.
            dp5.Bind(new IPEndPoint(Any, port));
            dp5.Sck.ReceiveBufferSize = 65536;

            // The receiver only copies each datagram and its sender into the queue. Parsing
            // happens on the second thread, so a slow command cannot delay reception.
            thread(() => {
                CurrentThread.Priority = AboveNormal;
                for (; ; )
                {
                    try
                    {
                        var bytes = dp5.ReadFrom(out IPEndPoint sender);
                        queue.Enqueue(new Udpd{From=sender,Bytes=bytes});
                    }
                    catch (Exception x)
                    {
                        logger.E(x);
                    }
                }
            });
            // The dispatch loop never ends. An exception only loses the message that raised it.
            thread(() => {
                for (; ; )
                    try
                    {
                        DeQMessage();
                    }
                    catch (Exception x)
                    {
                        logger.E(x);
                    }
            });
        }

        /// <summary>
        /// The request names the node by number, but the channel is addressed with that node's Adp.
        /// </summary>
        void ChgCatState(MemoryBuffer mb)
        {
            var slNo = mb.ReadLeUshort();
            var state = (CatState)mb.ReadByte();
            ch.ChgState(GetCatNode(slNo).Adp, state);
        }

        private static Logger logUdp = Logger.GetLogger("UdpCat");

        /// <summary>
        /// Returns exactly four bytes. A mailbox read that failed, was aborted or did not give
        /// WorkCount 1 yields four zero bytes.
        /// </summary>
        byte[] MbxGet4byte(int slNo, int id, int subid)
        {
            var frame = GetCatNode(slNo).MbxGetValue(id, subid);
            var bin = new byte[4];
            if (frame.WorkCount == 1 && !frame.MbxAborted)
            {
                byte[] returnValue = frame.BodyRd;
                // Byte 8 of the reply holds the SDO type, and the value starts at byte 12. For
                // example, UP_2B copies bytes 12 and 13 into bin[0] and bin[1] and leaves the rest
                // zero. Any other type also leaves all four bytes zero.
                switch ((SdoType)returnValue[8])
                {
                    case SdoType.UP_1B: returnValue.copy(12, 1).copyTo(bin, 0); break;
                    case SdoType.UP_2B: returnValue.copy(12, 2).copyTo(bin, 0); break;
                    case SdoType.UP_3B: returnValue.copy(12, 3).copyTo(bin, 0); break;
                    case SdoType.UP_4B: returnValue.copy(12, 4).copyTo(bin, 0); break;
                }
            }

            return bin;
        }
        class Udpd
        {
            public byte[] Bytes { get; set; }
            public IPEndPoint From { get; set; }
        }
        /// <summary>
        /// Takes one datagram from the queue, waiting if it is empty, and handles it completely
        /// before the loop asks for the next one.
        /// </summary>
        void DeQMessage()
        {
            var deq = queue.Dequeue();
            var mb = (MemoryBuffer)deq.Bytes;

            // The first four bytes must equal the number of bytes after them. A 12-byte datagram
            // must start with 8.
            if (mb.ReadLeInt() != mb.Length - 4)
                AssertExt.assertTrue(false, "UDP invalid data,{0}", mb.ToHex);

            var cmd = (CatCmd)mb.ReadByte();
            var subCmd = (CatSubCmd)mb.ReadByte();
            switch (cmd)
            {
                case CatCmd.CatRead:
                    // The reply is the raw data block only, with no length prefix.
                    dp5.Send(deq.From, ReadBlock(mb)); break;

                case CatCmd.CatWrite:
                    // The acknowledgement goes out only after WriteBlock returns.
                    WriteBlock(subCmd, mb);
                    ReplyAck(deq); break;

                case CatCmd.CatState:
                    ChgCatState(mb);
                    ReplyAck(deq); break;

                case CatCmd.Mbx_Get:
                    // The lambda reads the rest of mb on a pool thread. This is safe because each
                    // datagram gets its own buffer. MbxIdOverride can map the requested id before
                    // the read.
                    pool(() =>
                    {
                        var slNo = mb.ReadLeUshort();
                        var id = mb.ReadLeUshort();
                        var psNo = GetCatNode(slNo).MbxIdOverride(id);
                        var sub = mb.ReadByte();

                        var dn = MbxGet4byte(slNo, psNo, sub);
                        dp5.Send(deq.From, dn);
                    });
                    break;

                case CatCmd.Mbx_Set:
                    pool(() =>
                    {
                        var slNo = mb.ReadLeUshort();
                        var id = mb.ReadLeUshort();
                        var enqID = GetCatNode(slNo).MbxIdOverride(id);
                        var sub = mb.ReadByte();
                        var dn = mb.ReadBytes(4);
                        GetCatNode(slNo).MbxGetSetValue(enqID, sub, dn);
                        // Set runs before the acknowledgement, so the ack is only sent after
                        // MbxGetSetValue returns.
                        ReplyAck(deq);
                    });
                    break;

                case CatCmd.UdpErr_Rq:
                    var errS = ch.LanDiagnose().ToString();
                    // Text replies are compressed with zip at level 1 to fit in a single datagram.
                    dp5.Send(deq.From, CompressExt.zip(errS, 1)); break;

                case CatCmd.UdpErr_Rst:
                    ch.LanErrRst();
                    ReplyAck(deq); break;
                case CatCmd.sdo_eprom:
                    var cn = GetCatNode(mb.ReadLeUshort());
                    var action = (ParamAction)mb.ReadByte();
                    var type = (ParamType)mb.ReadByte();
                    cn.ParamROM(action, type);
                    logger.I("EEPROM {0},{1},{2}", action, type, cn);
                    ReplyAck(deq);
                    break;

                case CatCmd.LanList:
                    var dict = TcpNode.nodeIdxed;
                    var sb = (Ztring)1024;
                    // The node count comes first as three digits, then one line per node with its
                    // network label and HybridNo.
                    sb.Add("{0:d3}", dict.Count);
                    foreach (var value in dict.Values)
                    {
                        sb.Add("{0} ({1})", value.Network, value.HybridNo);
                        sb.Line(1);
                    }

                    dp5.Send(deq.From, CompressExt.zip(sb.ToString(), 1)); break;

                case CatCmd.LanDetail:
                    {
                        var slNo = mb.ReadLeUshort();
                        var node = GetCatNode(slNo);
                        dp5.Send(deq.From, CompressExt.zip(node.NetDetail, 1)); break;
                    }

                case CatCmd.Status:
                    {
                        var slNo = mb.ReadLeUshort();
                        var node = GetCatNode(slNo);
                        var state = ch.CurrState(node);
                        // The node's state goes back as a single byte.
                        dp5.Send(deq.From, new byte[] { (byte)state });
                        break;
                    }
                default: break;
            }
            // Only commands that change state are written to the UdpCat log.
            if (cmd is 
                CatCmd.CatState or
                CatCmd.sdo_eprom or
                CatCmd.Mbx_Set or
                CatCmd.UdpErr_Rst
                )
                  logUdp.I("{0,-12},{1}", cmd, mb.ToBytes.hex(2, 2, 10));
        }

        /// <summary>
        /// The acknowledgement is a single byte, 1.
        /// </summary>
        void ReplyAck(Udpd deq)
        {
            dp5.Send(deq.From, new byte[] { 1 });
        }
    }
}

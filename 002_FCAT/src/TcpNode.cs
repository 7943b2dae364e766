/*
 * Serves a word-addressed memory image over a TCP connection. InitTCP reads length-prefixed
 * requests, and ReadBlock and WriteBlock copy words out of or into the static M, Xc and Yc
 * buffers. A bit write into the Y area is turned into a motor command instead of a memory change
 * when its offset maps to a Motor node and passes the div0 check. Motor commands go through
 * EnqMotorBit, which gives each motor its own queue and worker thread, so one motor's commands run
 * one at a time in arrival order. GetCatNode resolves node numbers through nodeIdxed or nodeAlias,
 * depending on optAliasAdr.
 */
using Dalravik;
using Dalravik.Concurrent;
using Dalravik.LINQ;
using Dalravik.Logging;
using Dalravik.Net;
using Dalravik.PLC.CAT;
using Dalravik.PLC.Model;
using FCAT.CMD;
using FCAT.ECAT;
using FCAT.HUB;
using FCAT.MT;
using System;
using System.Collections.Generic;
using static FCAT.ECAT.Channel;
using static Dalravik.Ztring;
using static Dalravik.LINQ.ArrayExt;
using System.IO;
using static Dalravik.PLC.CAT.CatDevice;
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

namespace FCAT
{
    public class TcpNode
    {
        protected static Logger logger = Logger.GetLogger();

        public Channel ch { get; set; }
        public SimpleTcp _sp { get; set; }

        const int MEM_SIZE = 65536;
        /// <summary>
        /// These buffers are static, so every TcpNode and UdpCat instance reads and writes the same
        /// memory. Each holds 32768 two-byte words.
        /// </summary>
        public static byte[] M = new byte[MEM_SIZE];
        public static byte[] Ye = new byte[MEM_SIZE];
        public static byte[] Xe = new byte[MEM_SIZE];
        public static byte[] Xc = new byte[MEM_SIZE];
        public static byte[] Yc = new byte[MEM_SIZE];

        /// <summary>
        /// Blocks the calling thread for the life of the connection and returns only after a
        /// disconnect.
        /// </summary>
        public void InitTCP()
        {
            _sp.StateChanged += logger.I;
            for (; ; )
                try
                {
                    var len = _sp.ReadLeInt();
                    // The request length must lie in 1 to 32767. Anything else means the stream
                    // can no longer be framed, so the connection is dropped rather than
                    // resynchronised.
                    if (!len.btw(1, 32767))
                    {
                        logger.E($"TcpNode invalid length:{len}");
                        _sp.Disconnect();
                        break;
                    }
                    var mb = (MemoryBuffer)_sp.Read(len);
                    // Every request starts with a command byte and a sub-command byte, and the
                    // rest of the buffer is left for ReadBlock or WriteBlock.
                    var cmd = (CatCmd)mb.ReadByte();
                    var subCmd = (CatSubCmd)mb.ReadByte();
                    switch (cmd)
                    {
                        case CatCmd.CatRead: _sp.Send(ReadBlock(mb)); break;
                        // Writes get no reply on TCP, while reads send back the raw block.
                        case CatCmd.CatWrite: WriteBlock(subCmd, mb); break;
                        default: break;
                    }

                }
                catch (IOException iox)
                {
                    logger.W("DISCONNECT {0}", iox.Message);
                    _sp.Disconnect(); break;
                }
                catch (Exception x)
                {
                    logger.E(x);
                }
            // Unsubscribing here stops a dropped connection from leaving a handler attached to
            // StateChanged.
            _sp.StateChanged -= logger.I;
        }

        /// <summary>
        /// Maps each motor to its own command queue. An entry exists only while that motor's worker
        /// thread is running.
        /// </summary>
        TsMap<Motor, TsQueue<OnlyOneMotor>> _kvMotor = new TsMap<Motor, TsQueue<OnlyOneMotor>>();
        void EnqMotorBit(Motor motor, MotorCmd mc)
        {
            // GetOrAdd starts the worker only on first use. The worker waits for commands with a
            // timeout derived from TimeUnit.Day, and a null result means the wait ran out. On
            // timeout the worker removes its map entry and exits, so the next command for that
            // motor creates a fresh queue and thread. Commands for one motor run strictly in
            // order, while different motors run in parallel.
            _kvMotor.GetOrAdd(motor, k => {

                var qOne = new TsQueue<OnlyOneMotor>();

                thread(() =>
                {
                    for (; ; )
                    {
                        var deq = qOne.Dequeue(EnumExt.intOf(TimeUnit.Day));
                        if (deq == null)
                            break;

                        ExecMotorCmd(deq);
                    };
                    _kvMotor.Remove(k);
                    logger.Ictx("Remove " + motor?.ToString());
                });

                logger.Ictx("Add " + motor?.ToString());

                return qOne;
            }).Enqueue(new OnlyOneMotor {Motor = motor, Cmd = mc});
        }
        /// <summary>
        /// One queued command, paired with the motor it targets.
        /// </summary>
        class OnlyOneMotor
        {
            public Motor Motor { get; set; }
            public MotorCmd Cmd { get; set; }
        }
        /// <summary>
        /// Runs on the motor's worker thread, so a long call such as Home delays the later commands
        /// for that motor until it returns.
        /// </summary>
        void ExecMotorCmd(OnlyOneMotor deq)
        {
            switch (deq.Cmd)
            {
                case MotorCmd.SvoOn: deq.Motor.ServoON(); break;

                // Waits through MonitorExt.wait(1) before stopping the jog with Jog(0).
                case MotorCmd.JogOff:
                    MonitorExt.wait(1);
                    deq.Motor.Jog(0); break;

                // Halt and continue are applied directly by MotorBit, so reaching them here does
                // nothing.
                case MotorCmd.MoveStop:
                case MotorCmd.Continue:
                    break;

                case MotorCmd.MoveTo: deq.Motor.MoveToOvd(); break;
                case MotorCmd.Move2nd: deq.Motor.Move2nd(); break;
                case MotorCmd.Home: deq.Motor.Home(); break;
                case MotorCmd.FaultReset: deq.Motor.FaultRst(); break;
                // Jog runs on the pool, so the worker does not wait for it and a later JogOff from
                // the same queue is not held behind it.
                case MotorCmd.JogP: pool(() => deq.Motor.Jog(+1)); break;
                case MotorCmd.JogM: pool(() => deq.Motor.Jog(-1)); break;
                case MotorCmd.MoveOne: deq.Motor.MoveOne(); break;
                default: break;
            }
        }

        /// <summary>
        /// Turns one bit of a motor's control word into a command. The bit index is cast straight
        /// to MotorCmd.
        /// </summary>
        void MotorBit(Motor cd, byte bitIdx, bool bitOn)
        {
            // Clearing bits 0 to 7 is ignored. So the bitOn-false branches below are reached only
            // for bit indices above 7.
            if (!bitOn && bitIdx <= 7)
                return;

            var mc = (MotorCmd)bitIdx;
            switch (mc)
            {
                case MotorCmd.Home:
                case MotorCmd.FaultReset:
                case MotorCmd.MoveOne:
                case MotorCmd.MoveTo:
                case MotorCmd.Move2nd: EnqMotorBit(cd, mc); break;

                // Servo off and halt on or off are applied at once rather than queued, so they
                // never wait behind a queued move.
                case MotorCmd.SvoOn:
                    if (bitOn) EnqMotorBit(cd, mc);
                    else cd.ServoOFF();
                    break;
                
                case MotorCmd.MoveStop: cd.HaltON(); break;
                case MotorCmd.Continue: cd.HaltOFF(); break;
                case MotorCmd.JogP:
                case MotorCmd.JogM:
                    if (bitOn) EnqMotorBit(cd, mc);
                    else EnqMotorBit(cd, MotorCmd.JogOff);
                    break;
            }
        }

        /// <summary>
        /// Offset and length count two-byte words. For example, offset 10 and length 3 return bytes
        /// 20 to 25 of the selected buffer.
        /// </summary>
        protected byte[] ReadBlock(MemoryBuffer mb)
        {
            byte cd = mb.ReadByte();           //  Addr   Cnt  읽기 시작 주소  읽기 개수
            int offset = mb.ReadLeInt(); int length = mb.ReadLeInt();// => 요청의 출력 수
            // If the memory code is unknown, the reply is still length * 2 bytes, all zero, so the
            // requester always gets the size it asked for.
            var m = new byte[length * 2];
            if (cd == CatDevice.M.Code)
                m = M.copy(offset * 2, length * 2);

            else if (cd == CatDevice.X.Code)
                m = Xc.copy(offset * 2, length * 2);

            else if (cd == CatDevice.Y.Code)
                m = Yc.copy(offset * 2, length * 2);

            else
                logger.E($"Unk memory code ({cd})");
            return m;
        }

        protected void WriteBlock(CatSubCmd subcmd, MemoryBuffer mb)
        {
            mb >>= 2;
            byte cd = mb.ReadByte();
            int offs = mb.ReadLeInt();

            // The X area is never written from outside. Any sub-command for it only logs a
            // warning.
            if (cd == CatDevice.X.Code)
            {
                logger.W("Memory X readonly, WriteBlock ignore");
                return;
            }
            switch (subcmd)
            {
                case CatSubCmd.BIT_RW:
                {
                    var bitIdx = mb.ReadByte();
                    var bOn = mb.ReadByte() == 1;
                    // Bits 0 to 7 fall in the low byte of the word and bits 8 to 15 in the high
                    // byte. For example, offs 5 with bitIdx 10 changes byte 11.
                    int idx = offs * 2 + (bitIdx > 7 ? 1 : 0);
                    if (cd == CatDevice.M.Code)
                    {
                        // ONs[bitIdx] is ORed in to set the bit, and OFFs[bitIdx] is ANDed in to
                        // clear it.
                        if (bOn)  M[idx] |= CatNode.ONs[bitIdx];
                        else      M[idx] &= CatNode.OFFs[bitIdx];
                    }
                    else if (cd == CatDevice.Y.Code)
                    {
                        // The node number is the word offset divided by optMapSzW. If optMapSzW
                        // were 8, word 17 would belong to node 2.
                        var sl = GetCatNode(offs / optMapSzW);
                        // Only a Motor node whose offset passes div0 gets the bit as a command.
                        // Every other Y bit is stored in Yc.
                        if (sl is Motor && offs.div0(optMapSzW))
                            MotorBit(sl as Motor, bitIdx, bOn);
                        else
                        {
                            if (bOn)  Yc[idx] |= CatNode.ONs[bitIdx];
                            else      Yc[idx] &= CatNode.OFFs[bitIdx];
                            
                        }
                    }
                    else AssertExt.assertTrue(false, "Unk memory code ({0})", cd);
                    break;
                }

                 // Writes a single byte: byteIdx picks the byte after the word's first byte, so
                 // offs 3 with byteIdx 1 sets byte 7. The write goes to M or Yc only.
                 case CatSubCmd.WORD_LE:
                {
                    var byteIdx = mb.ReadByte(); var value = mb.ReadByte();
                    if (cd == CatDevice.M.Code)
                    {
                        M[offs * 2 + byteIdx] = value;
                    }
                    else if (cd == CatDevice.Y.Code)
                    {
                        Yc[offs * 2 + byteIdx] = value;
                    }
                    break;
                }

                 // Copies every remaining byte of the request into M or Yc, starting at the word
                 // offset.
                 case CatSubCmd.BLK_WW:
                {
                    if (cd == CatDevice.M.Code)
                        mb.ReadBytesRest().copyTo(M, offs * 2);

                    else if (cd == CatDevice.Y.Code)
                        mb.ReadBytesRest().copyTo(Yc, offs * 2);
                    break;
                 }
            }
        }
        /// <summary>
        /// Uses nodeAlias when optAliasAdr is set and nodeIdxed otherwise. A missing key is
        /// reported through assertTrue before the lookup.
        /// </summary>
        public static CatNode GetCatNode(int slNo)
        {
            AssertExt.assertTrue((optAliasAdr ? nodeAlias : nodeIdxed).ContainsKey(slNo), "CatNode[{0}] not exist", slNo);

            return (optAliasAdr ? nodeAlias : nodeIdxed)[slNo];
        }
        /// <summary>
        /// Static and shared by all instances. LanList in UdpCat always lists nodeIdxed, whatever
        /// optAliasAdr is set to.
        /// </summary>
        public static Dictionary<int, CatNode> nodeIdxed = new Dictionary<int, CatNode>();
        public static Dictionary<int, CatNode> nodeAlias = new Dictionary<int, CatNode>();
    }
}

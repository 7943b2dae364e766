using System;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using Dalravik.Common;
using Dalravik.Callback;
using Dalravik.LINQ;
using Dalravik.PLC.Model;
using Dalravik.Utils;

namespace Dalravik.PLC.CAT
{
    /// <summary>
    /// Client of FCAT's process image over UDP (IpAddress:PortNo, 12004). A worker thread drains
    /// the send queue: each group is read with CatCmd.Read, each block is written with its Make
    /// frame and CatCmd.Write, and every request reads its reply before the next one is sent.
    /// </summary>
    public class CatManager : CatConnector
    {
        /// <summary>
        /// Words per read request; the reply (2 bytes a word) stays within the socket's BufSize.
        /// </summary>
        private const int MAX_WORD = 1000;
        private volatile bool linked;

        /// <summary>
        /// True after FCAT answered, false again after a request went unanswered.
        /// </summary>
        public override bool IsConnected => linked;

        public override void Connect()
        {
            if (!_commFlag.IsTrue)
            {
                base.Connect();
                ThreadContext.Default.start(CommWorker);
            }
        }

        void CommWorker()
        {
            while (_commFlag.IsTrue)
                try
                {
                    if (!IsConnected)
                    {
                        // Any answered read shows FCAT is there; M word 0 is its power-off marker.
                        ReadWords(CatDevice.M, 0, 1);
                        linked = true;
                        _OnContd();
                        continue;
                    }
                    foreach (var item in _qSend.Consume())
                        if (item is CatGroup grp)
                        {
                            var qw = QuickWatch.StartNew();
                            ReadGroup(grp);
                            CatchSlowPLC(qw, grp, Id);
                        }
                        else if (item is CatBitBlock bit)
                        {
                            WriteBlock(bit.Make(CatCmd.Write));
                            _OnWrote(bit);
                        }
                        else if (item is CatWordBlock word)
                        {
                            WriteBlock(word.Make(CatCmd.Write));
                            _OnWrote(word);
                        }
                        else if (item is QoChgdChk)
                            _ChgdChkWordsBits();
                        else if (item is QoStop)
                            break;
                        else
                            AssertExt.assertTrue(false, "Unknown queue object:{0}", item);
                }
                catch (SocketException ex)
                {
                    // No reply within the socket timeout: the link counts as lost until a read is
                    // answered again. The wait keeps the retries from spinning.
                    logger.W("FCAT {0}:{1} {2}", IpAddress, PortNo, ex.Message);
                    if (linked)
                    {
                        linked = false;
                        _OnDiscontd();
                    }
                    TimeSpan.FromSeconds(1).wait();
                }
                catch (Exception ex)
                {
                    logger.E(ex);
                }
            logger.Ictx("CommWorker End");
        }

        void ReadGroup(CatGroup grp)
        {
            var bytes = new byte[grp.OptimizedBufSize];
            foreach (var pk in grp.PekenList)
            {
                var rd = ReadWords(grp.Device, pk.Address, pk.Point);
                var at = (pk.Address - grp.FromAddress) * 2;
                if (bytes.Length < at + rd.Length) Array.Resize(ref bytes, at + rd.Length);
                Array.Copy(rd, 0, bytes, at, rd.Length);
            }
            grp.OptimizedBufSize = bytes.Length;

            if (grp.IsBit)
            {
                foreach (BitBlock blk in grp.BlockList)
                {
                    // Two bytes per word, low byte first: bits 8-15 are in the second byte.
                    var idx = (blk.Address - grp.FromAddress) * 2 + (blk.BitIdxUpper ? 1 : 0);
                    byte bv = (byte)(bytes[idx].bitMaskIsSet(blk.BitIdx_07) ? 1 : 0);
                    if (blk.WatchTime > 0)
                        bv = ChatWatchValue(blk, bv);
                    blk.ValueChgd = blk.Byte != bv;
                    blk.Byte = bv;
                }
            }
            else
            {
                foreach (WordBlock blk in grp.BlockList)
                    blk.Decode(bytes.copy((blk.Address - grp.FromAddress) * 2, blk.Point * 2));
            }
        }

        /// <summary>
        /// Read frame: length, command, frame kind 0x02, device code, 4-byte word address and
        /// 4-byte word count; FCAT answers with the words' bytes.
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        byte[] ReadWords(Device d, int addr, int point)
        {
            var rt = new byte[point * 2];
            for (int done = 0; done < point; done += MAX_WORD)
            {
                var n = Math.Min(MAX_WORD, point - done);
                var mb = (MemoryBuffer)16;
                mb.AppendLeInt(2 + 9);
                mb.Append((byte)CatCmd.Read);
                mb.Append((byte)CatSubCmd.WORD);
                mb.Append(new byte[] { d.Code });
                mb.AppendLeInt(addr + done);
                mb.AppendLeInt(n);
                dp5.Send(ipe, mb.ToBytes);
                var rd = dp5.Read();
                Array.Copy(rd, 0, rt, done * 2, Math.Min(rd.Length, n * 2));
            }
            return rt;
        }

        /// <summary>
        /// FCAT acknowledges a write with one byte.
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        void WriteBlock(MemoryBuffer frame)
        {
            dp5.Send(ipe, frame.ToBytes);
            dp5.Read();
        }
    }
}

/*
 * Drives a board through the native mdfunc32.dll functions. Connect hands BoardOpenWriteRead to
 * ThreadContext.Default. That loop opens the path, then takes items from _qSend one at a time: it
 * reads a whole group, writes one bit or word block, runs a change check, or closes the path and
 * stops. Group reads join several driver reads into one MemoryBuffer, so every block can slice its
 * data by address offset. The path handle in _openedCode is the only connection state, and the
 * synchronized read and write helpers keep callers on other threads from interleaving driver calls
 * with the loop.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Threading;
using Dalravik.Callback;
using Dalravik.Common;
using Dalravik.LINQ;
using Dalravik.PLC.Model;
using Dalravik.Utils;

namespace Dalravik.PLC.SLMP
{
    public class CclManager : FpcManager
    {
        /// <summary>
        /// Path handle filled by mdOpen through its ref parameter; a positive value means open (see
        /// IsConnected), and CloseBd resets it to 0.
        /// </summary>
        int _openedCode;
        
        #region dll Import - [Single Thread] - use [Synchronized] only at write/read

        [DllImport("mdfunc32.dll")]
        static extern short
            mdOpen(short channel, short mode, ref int path);

        [DllImport("mdfunc32.dll")]
        static extern short
            mdClose(int path);

        [DllImport("mdfunc32.dll")]
        static extern int
            mdSendEx(int path, int network, int station, int device, int addr, ref int size, ref byte buf);

        [DllImport("mdfunc32.dll")]
        static extern int
            mdReceiveEx(int path, int network, int station, int device, int addr, ref int size, ref byte buf);

        [DllImport("mdfunc32.dll")]
        static extern int
            mdDevSetEx(int path, int network, int station, int device, int addr);

        [DllImport("mdfunc32.dll")]
        static extern int
            mdDevRstEx(int path, int network, int station, int device, int addr);

        [DllImport("mdfunc32.dll")]
        static extern int
            mdBdLedRead(int path, ref short buf);

        #endregion

        public int Mode { get; set; } = 1; // 1: online

        public int Channel { get; set; } = 0x33; // 0x33 fix

        SlmpConfig Config { get; set; } = new SlmpConfig { MonitorInterval = 100 };

        public string Id
        {
            get => Config.Id;
            set => Config.Id = value;
        }

        public int Interval
        {
            get => Config.MonitorInterval;
            set => Config.MonitorInterval = value;
        }

        public override bool IsConnected => _openedCode > 0;

        internal override FpcConfig ChildConfig => Config;

        public override void Connect()
        {
            base.Connect();
            // The board is opened inside BoardOpenWriteRead, not here, so opening and all queued
            // work share that one loop.
            ThreadContext.Default.start(BoardOpenWriteRead);
        }

        const int CHUNK_SZ = 8192;

        public void Timeset(SlmpDevice d, int addr, int network = 0, int station = 0xff)
        {
            // Writes the current time as a word array; WriteArrW asserts an open path first.
            WriteArrW(d, addr, FpcUtils.CurrTimeLe.ToBytes, network, station);
        }

        #region comm loop

        protected void OpenBd()
        {
            // A nonzero result is only logged by ChkCode, so the handle value alone decides
            // whether the connected event fires.
            int r = mdOpen(Channel.shortOf(), Mode.shortOf(), ref _openedCode);
            ChkCode(r);
            if (IsConnected)
                _OnContd();
        }

        protected void CloseBd()
        {
            if (IsConnected)
            {
                int r = mdClose(_openedCode);
                ChkCode(r);
                // Reset before _OnDiscontd so handlers already see IsConnected as false.
                _openedCode = 0;
                _OnDiscontd();
            }
        }

        protected virtual void BoardOpenWriteRead()
        {
            OpenBd();

            while (true)
            {
                try
                {
                    // Each item is handled to completion before the next one is taken; its runtime
                    // type picks the action.
                    object q = _qSend.Dequeue();
                    if (q is SlmpGroup g)
                    {
                        var t1 = QuickWatch.StartNew();
                        // The buffer is built from the group's remembered size through an implicit
                        // int conversion, and its final length is stored back afterwards for the
                        // next cycle.
                        MemoryBuffer mb = g.OptimizedBufSize;

                        if (g.IsBit)
                        {
                            GrpReadB(g, mb);
                        }
                        else
                        {
                            GrpReadW(g, mb);
                        }

                        g.OptimizedBufSize = mb.Length;
                        CatchSlowPLC(t1, g, Id);
                    }
                    else if (q is SlmpBitBlock b)
                    {
                        WriteBit(b);
                        _OnWrote(b);
                    }
                    else if (q is SlmpWordBlock w)
                    {
                        // Word writes go straight to WriteW1, without WriteArrW's connection
                        // assert, using the owning group's network and station numbers.
                        SlmpGroup sg = w.Group.asSlmp();

                        WriteW1(w.Device.asSlmp().CodeCCIE, w.Address,
                            w.Encode,
                            sg.NetNo, sg.StNo);
                        _OnWrote(w);
                    }
                    else if (q is QoChgdChk)
                    {
                        _ChgdChkWordsBits();
                    }
                    else if (q is QoStop)
                    {
                        logger.W("CclManager stop req.");
                        CloseBd();
                        // Leaving the loop ends BoardOpenWriteRead; nothing in it reopens the
                        // path.
                        break;
                    }
                    else
                    {
                        Assert.Fail("Unknown queue object");
                    }
                }
                catch (Exception e)
                {
                    // An exception from one item is logged and reported through _OnLogEnque, and
                    // the loop goes on with the next item.
                    logger.E(e);
                    _OnLogEnque(e.Message);
                }
            }
        }

        /// <summary>
        /// Places each peken read at byte offset (Address - FromAddress) * 2, zero-filling gaps.
        /// Example: FromAddress 100, empty mb: peken 100 with Point 10 appends 20 bytes; peken 120
        /// with Point 5 then needs 40 - 20 = 20 zero bytes before its 10 bytes. Entries must come
        /// in rising address order without overlap, otherwise need turns negative and the zero
        /// array cannot be allocated.
        /// </summary>
        protected void GrpReadW(SlmpGroup grp, MemoryBuffer mb)
        {
            foreach (Peken pk in grp.PekenList)
            {
                int need = (pk.Address - grp.FromAddress) * 2 - mb.Length;
                mb.Append(new byte[need]);
                mb.Append(ReadArrW(grp.Device.asSlmp(), pk.Address, pk.Point * 2, grp.NetNo, grp.StNo));
            }

            var bufWhole = mb.ToBytes;

            foreach (WordBlock b in grp.BlockList)
            {
                int begOfst = (b.Address - grp.FromAddress) * 2;
                // Example: a block at address 125 with Point 3, in a group starting at 100, takes
                // bytes 50 to 55 of the whole buffer.
                b.Decode(bufWhole.copy(begOfst, b.Point * 2));
            }
        }

        /// <summary>
        /// Keeps one byte per bit point, so offsets are plain address differences without the * 2
        /// used for words.
        /// </summary>
        protected void GrpReadB(SlmpGroup grp, MemoryBuffer mb)
        {
            SlmpDevice sd = grp.Device.asSlmp();

            foreach (Peken pk in grp.PekenList)
            {
                int need = pk.Address - grp.FromAddress - mb.Length;
                mb.Append(new byte[need]);
                // Reads start at the 16-aligned address at or below pk.Address, and two extra
                // words cover the skipped bits and the remainder of Point. Example: Address 0x25,
                // Point 40 reads 40/16*2 + 4 = 8 bytes (64 bits, 0x20 to 0x5F) from 0x20; the
                // append skips 5 entries and keeps 40, covering 0x25 to 0x4C.
                int alignedAddr = pk.Address / 16 * 16;
                var buf = ReadArrW(sd, alignedAddr, (pk.Point / 16 * 2) + 4, grp.NetNo, grp.StNo);
                var bytes = BitUtils.Enlarge8(buf);
                mb.Append(bytes, pk.Address - alignedAddr, pk.Point);
            }

            var bufWhole = mb.ToBytes;

            foreach (BitBlock b in grp.BlockList)
            {
                int offs = (b.Address - grp.FromAddress);
                byte pkBit = bufWhole[offs];

                // Blocks with a watch time pass the raw value through ChatWatchValue before it is
                // compared and stored.
                if (b.WatchTime > 0)
                    pkBit = ChatWatchValue(b, pkBit);

                // Compared with the old Byte before it is overwritten, so ValueChgd reflects only
                // this read.
                b.ValueChgd = !(b.Byte == pkBit);
                b.Byte = pkBit;
            }
        }

        #endregion

        #region Read / Write

        public byte[] ReadArrW(SlmpDevice d, int addr, int bsize, int network = 0, int station = 255)
        {
            return ReadArrW(d.CodeCCIE, addr, bsize, network, station);
        }

        [MethodImpl(MethodImplOptions.Synchronized)]
        public byte[] ReadArrW(int device, int addr, int bsize, int network = 0, int station = 255)
        {
            IsConnected.assertTrue("Not connected");
            byte[] buf = new byte[bsize];
            int r = mdReceiveEx(_openedCode, network, station, device, addr, ref bsize, ref buf[0]);
            ChkCode(r);
            // Unlike writes, a nonzero receive code throws after ChkCode logs it, so a failing
            // group read ends in the loop's catch.
            if (r != 0)
                throw new InvalidOperationException("Receive failed, code:'{0}'".format(r));
            return buf;
        }

        public void WriteArrW(SlmpDevice d, int addr, byte[] bs, int network = 0, int station = 255)
        {
            WriteArrW(d.CodeCCIE, addr, bs, network, station);
        }

        public void WriteArrW(int device, int addr, byte[] bs, int network = 0, int station = 255)
        {
            IsConnected.assertTrue("Not connected");
            WriteW1(device, addr, bs, network, station);
        }

        [MethodImpl(MethodImplOptions.Synchronized)]
        protected void WriteW1(int device, int adr, byte[] buf, int network, int station)
        {
            var t1 = QuickWatch.StartNew();
            int sz = buf.Length;
            int r = mdSendEx(_openedCode, network, station, device, adr, ref sz, ref buf[0]);
            if (logger.IsDE)
                logger.Dctx("{0} WriteWord".format(t1));
            ChkCode(r);
        }

        [MethodImpl(MethodImplOptions.Synchronized)]
        protected virtual void WriteBit(SlmpBitBlock block)
        {
            SlmpGroup sg = block.Group.asSlmp();
            int dev = block.Device.asSlmp().CodeCCIE;
            int r;
            if (block.IsBitOn)
                r = mdDevSetEx(_openedCode, sg.NetNo, sg.StNo, dev, block.Address);
            else
                r = mdDevRstEx(_openedCode, sg.NetNo, sg.StNo, dev, block.Address);

            ChkCode(r);
        }

        public void WriteWord(string name, int bitIdx, bool on)
        {
            WriteWord1Bit(name, bitIdx, on);
        }

        [MethodImpl(MethodImplOptions.Synchronized)]
        public short[] LedState()
        {
            // The driver receives this two-element buffer through its first element, and the array
            // is returned as filled.
            short[] buf = new short[2];
            mdBdLedRead(_openedCode, ref buf[0]);
            return buf;
        }

        #endregion

        /// <summary>
        /// A nonzero code is only logged as a warning. Nothing is thrown, so callers carry on after
        /// a failed driver call unless they check the code themselves.
        /// </summary>
        private void ChkCode(int code)
        {
            if (code == 0)
                return;

            string m;
            // Codes -2303 and -16 share one message, and any code not listed is logged as "Unk
            // code".
            switch (code)
            {
                case 1:
                    m = "Code:'{0}' The driver has not been started.".format(code);
                    break;
                case 2:
                    m = "Code:'{0}' Board response error.".format(code);
                    break;
                case 68:
                    m = "Code:'{0}' Specify the number with an open path.".format(code);
                    break;
                case -1:
                    m = "Code:'{0}' path error".format(code);
                    break;
                case -2:
                    m = "Code:'{0}' device number error, check the head device number for the specified device."
                        .format(code);
                    break;
                case -3:
                    m = "Code:'{0}' device type error, check if the device type used is in the device list."
                        .format(code);
                    break;
                case -5:
                    m = "Code:'{0}' size error, check the device number and size.".format(code);
                    break;
                case -6:
                    m = "Code:'{0}' number of block error, check the number of blocks specified in dev[0].".format(code);
                    break;
                case -8:
                    m = "Code:'{0}' channel number error".format(code);
                    break;
                case -13:
                    m = "Code:'{0}' write protection error".format(code);
                    break;
                case -2303:
                case -16:
                    m = "Code:'{0}' network or station error >> set right network or station".format(code);
                    break;

                case -6672: // mdReceive:-6672
                    m = "Code:'{0}' check CCLink loop state".format(code);
                    break;
                case -7672: // mdSend:-7672
                    m = "Code:'{0}' transient data target station number error or 0".format(code);
                    break;
                case -7656: // mdReceive:-7656 -> write 0 size
                    m = "Code:'{0}' transient data target station number error or 0".format(code);
                    break;
                case -7673: // mdSend:-7673
                    m = "Code:'{0}' transient data target network number error or 0".format(code);
                    break;
                case -11746:
                    m = "Code:'{0}' check the network number and station number".format(code);
                    break;
                case 101:
                    m = "Code:'{0}' Correct the routing parameter.".format(code);
                    break;
                case 129:
                    m = "Code:'{0}' Check the device type.".format(code);
                    break;
                case 130:
                    m = "Code:'{0}' Check the device number.".format(code);
                    break;
                case 131:
                    m = "Code:'{0}' Check the size.".format(code);
                    break;
                case 70:
                    m = "Code:'{0}' Correct the specification of the station number in the user program.".format(code);
                    break;
                default:
                    m = "Unk code:'{0}'".format(code);
                    break;
            }

            logger.W(m);
        }

        public override string ToString()
        {
            return "CclManager channel({0}) mode({1})".format(Channel, Mode);
        }
    }
}

/*
 * Talks to a network board through the native mdfunc32.dll calls. OpenBd opens a path on Channel
 * and Mode and stores the handle in _openedCode, which every later call passes and which
 * IsConnected tests. Connect starts BoardOpenWriteRead, which opens the board and then handles
 * queued objects one at a time: group reads fill a byte image and decode it into blocks, bit and
 * word blocks are written, and a stop object closes the board and ends the loop. ChkCode only logs
 * native return codes; of the read and write paths, ReadArrW alone turns a failure into an
 * exception. ReadArrW, WriteW1, WriteBit and LedState are Synchronized, so calls from other
 * threads are serialized with the worker.
 */
using Dalravik;
using Dalravik.Callback;
using Dalravik.Common;
using Dalravik.LINQ;
using Dalravik.PLC;
using Dalravik.Utils;
using System;
using System.Runtime.InteropServices;

namespace Dalravik.PLC.SLMP
{
    public class CclManager : FpcManager
    {
        #region Pinvoke
        /// <summary>
        /// Each Ex call addresses a network and station. The size is passed by reference and the
        /// buffer as a reference to its first byte, so the native side reads or fills the managed
        /// array in place.
        /// </summary>
        [DllImport("mdfunc32.dll", CharSet = CharSet.Auto)]
        static extern short mdOpen(short channel, short mode, ref int path);

        [DllImport("mdfunc32.dll", CharSet = CharSet.Auto)]
        static extern short mdClose(int path);

        [DllImport("mdfunc32.dll", CharSet = CharSet.Auto)]
        static extern int mdSendEx(int path, int network, int station, int device, int addr, ref int size, ref byte buf);

        [DllImport("mdfunc32.dll", CharSet = CharSet.Auto)]
        static extern int mdReceiveEx(int path, int network, int station, int device, int addr, ref int size, ref byte buf);

        [DllImport("mdfunc32.dll", CharSet = CharSet.Auto)]
        static extern int mdDevSetEx(int path, int network, int station, int device, int addr);

        [DllImport("mdfunc32.dll", CharSet = CharSet.Auto)]
        static extern int mdDevRstEx(int path, int network, int station, int device, int addr);

        [DllImport("mdfunc32.dll", CharSet = CharSet.Auto)]
        static extern int mdBdLedRead(int path, ref short buf);
        #endregion

        private const int CHUNK_SZ = 8192;

        /// <summary>
        /// Mode and Channel are narrowed to short and used only when OpenBd runs, so changing them
        /// while the board is open has no effect until the next open.
        /// </summary>
        public int Mode { get; set; } = 1;
        public int Channel { get; set; } = 51;
        /// <summary>
        /// Backs Id and Interval, and is what the base sees through ChildConfig.
        /// </summary>
        private SlmpConfig Config { get; set; } = new SlmpConfig() { MonitorInterval = 100 };

        public CclManager() : base() { }

        public string Id
        {
            get => Config.Id;
            set
            {
                Config.Id = value;
            }
        }

        public int Interval
        {
            get => Config.MonitorInterval;
            set => Config.MonitorInterval = value;
        }

        /// <summary>
        /// mdOpen sets _openedCode and CloseBd resets it to 0, so only a positive handle counts as
        /// connected.
        /// </summary>
        public override bool IsConnected => _openedCode > 0;


        internal override FpcConfig ChildConfig => Config;

        int _openedCode = 0;
        /// <summary>
        /// The board is opened inside BoardOpenWriteRead, not here, so IsConnected reflects the
        /// open only once that method has run OpenBd.
        /// </summary>
        public override void Connect()
        {
            base.Connect();
            ThreadContext.Default.start(this.BoardOpenWriteRead);
        }

        /// <summary>
        /// Writes the bytes of FpcUtils.CurrTimeLe as words starting at addr, by default on network
        /// 0 and station 255.
        /// </summary>
        public void Timeset(SlmpDevice d, int addr, int network = 0, int station = 255)
        {
            WriteArrW(d, addr, FpcUtils.CurrTimeLe.ToBytes, network, station);
        }
        #region Inner

        protected void OpenBd()
        {
            // ChkCode only logs a nonzero code and never throws, so _OnContd is raised only when
            // mdOpen returned 0.
            int ret = mdOpen(DalravikExt.shortOf(Channel), DalravikExt.shortOf(Mode), ref _openedCode);
            ChkCode(ret);
            if (ret == 0)
                _OnContd();
        }

        /// <summary>
        /// Does nothing when not connected, so repeated stops never call mdClose twice. The handle
        /// is cleared before _OnDiscontd, so handlers already see IsConnected as false.
        /// </summary>
        protected void CloseBd()
        {
            if (IsConnected)
            {
                short ret = mdClose(_openedCode);
                ChkCode(ret);
                _openedCode = 0;
                _OnDiscontd();
            }
        }

        /// <summary>
        /// Runs until a QoStop arrives. An exception from one item is logged and passed to
        /// _OnLogEnque, and the loop goes on with the next item. A failed OpenBd does not end the
        /// loop; later reads then fail the connection check in ReadArrW.
        /// </summary>
        protected virtual void BoardOpenWriteRead()
        {
            OpenBd();

            while (true)
            {
                try
                {
                    object obj = _qSend.Dequeue();
                    if (obj is SlmpGroup grp)
                    {
                        QuickWatch qw = QuickWatch.StartNew();
                        // The group's OptimizedBufSize from its previous read sizes the new
                        // buffer. The final length is stored back after reading, so the next cycle
                        // of this group starts from it.
                        MemoryBuffer buf = (MemoryBuffer)grp.OptimizedBufSize;
                        if (grp.IsBit)
                            GrpReadB(grp, buf);
                        else
                            GrpReadW(grp, buf);

                        grp.OptimizedBufSize = buf.Length;

                        CatchSlowPLC(qw, grp, Id);
                    }
                    else if (obj is SlmpBitBlock blk)
                    {
                        WriteBit(blk);
                        _OnWrote(blk);
                    }
                    else if (obj is SlmpWordBlock blk2)
                    {
                        // Word blocks go straight to WriteW1 with the group's network and station,
                        // without WriteArrW's connection check.
                        SlmpGroup grp2 = blk2.Group.asSlmp();
                        WriteW1(blk2.Device.asSlmp().CodeCCIE, blk2.Address, blk2.Encode, grp2.NetNo, grp2.StNo);
                        _OnWrote(blk2);
                    }
                    else if (obj is QoChgdChk)
                    {
                        _ChgdChkWordsBits();
                    }
                    else if (obj is QoStop)
                    {
                        logger.W("CclManager stop req.");
                        CloseBd();
                        break;
                    }
                    else
                        Assert.Fail("Unknown queue object");
                }
                catch (Exception ex)
                {
                    logger.E(ex);
                    _OnLogEnque(ex.Message);
                }
            }
        }

        /// <summary>
        /// Builds a byte image of the group from FromAddress, two bytes per word, by zero-padding
        /// up to each Peken and appending what it reads. Example: with FromAddress 100, a Peken at
        /// 100 with 10 points gives 20 bytes; a Peken at 120 then needs (120-100)*2-20 = 20 zero
        /// bytes first. PekenList must be ascending and non-overlapping, because a negative gap
        /// makes new byte[gap] throw.
        /// </summary>
        protected void GrpReadW(SlmpGroup grp, MemoryBuffer mb)
        {
            SlmpDevice d = grp.Device.asSlmp();
            foreach (Peken p in grp.PekenList)
            {
                int gap = (p.Address - grp.FromAddress) * 2 - mb.Length;
                mb.Append(new byte[gap]);
                mb.Append(ReadArrW(d, p.Address, p.Point * 2, grp.NetNo, grp.StNo));
            }

            byte[] bs = mb.ToBytes;
            // Each block slices Point*2 bytes at its word offset; for example, a block at 105 with
            // 3 points takes bytes 10 to 15.
            foreach (WordBlock blk in grp.BlockList)
            {
                int idx = (blk.Address - grp.FromAddress) * 2;
                byte[] data = Dalravik.LINQ.ArrayExt.copy(bs, idx, blk.Point * 2);
                blk.Decode(data);
            }
        }

        /// <summary>
        /// Builds an image with one byte per bit, indexed by bit offset from FromAddress. Bits are
        /// read as whole words and cut down to each Peken's range.
        /// </summary>
        protected void GrpReadB(SlmpGroup grp, MemoryBuffer mb)
        {
            SlmpDevice d = grp.Device.asSlmp();
            foreach (Peken p in grp.PekenList)
            {
                int gap = p.Address - grp.FromAddress - mb.Length;
                mb.Append(new byte[gap]);

                // Rounds the start down to a 16-bit word boundary and reads Point/16+2 words,
                // which covers the offset into the first word. Example: address 37 with 20 points
                // gives bitalign 32 and (20/16+2)*2 = 6 bytes, bits 32 to 79; the append then
                // skips 5 bit-bytes and takes 20.
                int bitalign = p.Address / 16 * 16;
                int bytes = (p.Point / 16 + 2) * 2; // Additional 16bit +

                byte[] align = ReadArrW(d, bitalign, bytes, grp.NetNo, grp.StNo);
                byte[] exbit = BitUtils.Enlarge8(align);
                mb.Append(exbit, p.Address - bitalign, p.Point);
            }
            byte[] bs = mb.ToBytes;

            // Each block uses only the byte at its own bit offset. When WatchTime is above 0, the
            // raw value first passes through ChatWatchValue, and ValueChgd compares it with the
            // byte kept from the previous read.
            foreach (BitBlock blk in grp.BlockList)
            {
                int start = blk.Address - grp.FromAddress;
                byte b = bs[start];
                if (0 < blk.WatchTime)
                    b = ChatWatchValue(blk, b);

                blk.ValueChgd = blk.Byte != b;
                blk.Byte = b;
            }
        }

        public byte[] ReadArrW(SlmpDevice d, int addr, int bsize, int network = 0, int station = 255)
        {
            return ReadArrW(d.CodeCCIE, addr, bsize, network, station);
        }

        /// <summary>
        /// bsize is the byte count and must be positive, since buf[0] is taken for the native call.
        /// A nonzero return is logged by ChkCode and then thrown as InvalidOperationException, so
        /// inside the worker loop a failed read aborts only that queue item.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
        public byte[] ReadArrW(int device, int addr, int bsize, int network = 0, int station = 255)
        {
            AssertExt.assertTrue(IsConnected, "Not connected");

            byte[] buf = new byte[bsize];
            int ret = mdReceiveEx(_openedCode, network, station, device, addr, ref bsize, ref buf[0]);
            ChkCode(ret);
            if (ret != 0)
                throw new InvalidOperationException("Read failed, code " + ret);
            return buf;
        }

        public void WriteArrW(SlmpDevice d, int addr, byte[] bs, int network = 0, int station = 255)
        {
            WriteArrW(d.CodeCCIE, addr, bs, network, station);
        }

        /// <summary>
        /// Unlike ReadArrW, a failed write is not thrown; WriteW1 only logs it through ChkCode.
        /// </summary>
        public void WriteArrW(int device, int addr, byte[] bs, int network = 0, int station = 255)
        {
            AssertExt.assertTrue(IsConnected, "Not connected");

            WriteW1(device, addr, bs, network, station);
        }

        /// <summary>
        /// The send is timed and logged only when debug logging is on. buf must be non-empty
        /// because buf[0] is passed.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
        protected void WriteW1(int device, int adr, byte[] buf, int network, int station)
        {
            QuickWatch qw = QuickWatch.StartNew();
            int size = buf.Length;
            int ret = mdSendEx(_openedCode, network, station, device, adr, ref size, ref buf[0]);
            if (logger.IsDE)
                logger.Dctx($"{qw} WriteWord");
            ChkCode(ret);
        }

        /// <summary>
        /// Sets or resets one bit with mdDevSetEx or mdDevRstEx according to IsBitOn, at the
        /// group's network and station. An error code is only logged.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
        protected virtual void WriteBit(SlmpBitBlock block)
        {
            SlmpGroup grp = block.Group.asSlmp();
            int device = block.Device.asSlmp().CodeCCIE;
            int ret;
            if (block.IsBitOn)
                ret = mdDevSetEx(_openedCode, grp.NetNo, grp.StNo, device, block.Address);
            else
                ret = mdDevRstEx(_openedCode, grp.NetNo, grp.StNo, device, block.Address);

            ChkCode(ret);
        }

        public void WriteWord(string name, int bitIdx, bool on)
        {
            WriteWord1Bit(name, bitIdx, on);
        }

        /// <summary>
        /// The two shorts are whatever mdBdLedRead writes into a zero-filled array; its return code
        /// is not passed to ChkCode.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
        public short[] LedState()
        {
            short[] bf = new short[2];
            mdBdLedRead(_openedCode, ref bf[0]);
            return bf;
        }

        /// <summary>
        /// Returns at once for 0. Any other code is matched to a message, with a generic one for
        /// unknown codes, and logged as a warning. It never throws, so callers that must stop on
        /// failure test the code themselves, as OpenBd and ReadArrW do.
        /// </summary>
        private void ChkCode(int code)
        {
            if (code == 0)
                return;

            string errMsg;
            switch (code)
            {
                case 1:
                    errMsg = "Code:'{0}' The driver has not been started.".format(code);
                    break;
                case 2:
                    errMsg = "Code:'{0}' Board response error.".format(code);
                    break;
                //0x44 board channel number error
                case 68:
                    errMsg = "Code:'{0}' Specify the number with an open path.".format(code);
                    break;
                //0xFFFF path error
                case -1:
                    errMsg = "Code:'{0}' path error".format(code);
                    break;
                //0xFFFE device number error
                case -2:
                    errMsg = "Code:'{0}' device number error, check the head device number for the specified device.".format(code);
                    break;
                //0xFFFD device type error
                case -3:
                    errMsg = "Code:'{0}' device type error, check if the device type used is in the device list.".format(code);
                    break;
                //0xFFFB size error
                case -5:
                    errMsg = "Code:'{0}' size error, check the device number and size.".format(code);
                    break;
                //0xFFFA number of block error
                case -6:
                    errMsg = "Code:'{0}' number of block error, check the number of blocks specified in dev[0].".format(code);
                    break;
                //0xFFF8 channel number error
                case -8:
                    errMsg = "Code:'{0}' channel number error".format(code);
                    break;
                case -13:
                    errMsg = "Code:'{0}' write protection error".format(code);
                    break;
                //0xFFF0 network or station error >> set right network or station
                case -16:
                case -2303:
                    errMsg = "Code:'{0}' network or station error >> set right network or station".format(code);
                    break;
                case -6672:
                    errMsg = "Code:'{0}' check CCLink loop state".format(code);
                    break;
                case -7672:
                case -7656:
                    errMsg = "Code:'{0}' transient data target station number error or 0".format(code);
                    break;
                case -7673:
                    errMsg = "Code:'{0}' transient data target network number error or 0".format(code);
                    break;
                case 101:
                    errMsg = "Code:'{0}' Correct the routing parameter.".format(code);
                    break;
                case 70:
                    errMsg = "Code:'{0}' Correct the specification of the station number in the user program.".format(code);
                    break;
                case -11746:
                    errMsg = "Code:'{0}' check the network number and station number".format(code);
                    break;
                //0x0081 device type error
                case 129:
                    errMsg = "Code:'{0}' Check the device type.".format(code);
                    break;
                case 130:
                    errMsg = "Code:'{0}' Check the device number.".format(code);
                    break;
                //0x0083 size error
                case 131:
                    errMsg = "Code:'{0}' Check the size.".format(code);
                    break;

                default:
                    errMsg = "Unk code:'{0}'".format(code);
                    break;
            }
            logger.W(errMsg);
        }

        #endregion Inner
        public override string ToString()
        {
            return "CclManager channel({0}) mode({1})".format(Channel, Mode);
        }

    }
}

/*
 * Drives one TCP connection to the PLC from a background worker that reconnects, drains a shared
 * send queue and turns each queued item into a binary request/response exchange. Connect and
 * Disconnect toggle a shared flag that both starts the worker and ends its loop. Group reads fetch
 * each chunk and pad the gaps so buffer offsets match address offsets, then refresh the group's
 * blocks. Writes send one frame per block. Every exchange reads the whole response before checking
 * its error code, which keeps the stream aligned for the next frame.
 */
#region

using System;
using System.IO;
using System.Linq;
using Dalravik.Callback;
using Dalravik.Common;
using Dalravik.LINQ;
using Dalravik.Net;
using Dalravik.PLC.Model;
using Dalravik.Utils;

#endregion

namespace Dalravik.PLC.KNC
{
    /// <summary>
    ///     real implement
    /// </summary>
    public class KncManager : FpcManager
    {
        /// <summary>
        /// Every request frame is HEAD, a little-endian length, two wait-time bytes, READ or WRITE,
        /// BIT or WORD, then a 3-byte address, the device code and a count.
        /// </summary>
        private static readonly byte[] READ = DalravikExt.bsOf(DalravikExt.shortOf(0x0401));
        private static readonly byte[] WRITE = DalravikExt.bsOf(DalravikExt.shortOf(0x1401));
        private static readonly byte[] BIT = DalravikExt.bsOf(DalravikExt.shortOf(0x0001));
        private static readonly byte[] WORD = DalravikExt.bsOf(DalravikExt.shortOf(0x0000));
        private static readonly byte[] HEAD = { 0x50, 0x00, 0x00, 0xFF, 0xFF, 0x03, 0x00 };

        /// <summary>
        /// Send and Read on this connection are called only from methods the worker runs.
        /// </summary>
        private readonly SimpleTcp _sp = new SimpleTcp();

        public KncManager()
        {
            // Connection state changes are routed to the log queue.
            _sp.StateChanged += _OnLogEnque;
        }

        public KncConfig Config { get; set; } = new KncConfig();

        public override bool IsConnected => _sp.Connected;

        internal override FpcConfig ChildConfig => Config;

        // external -------------------------------------------------------------
        public override void Connect()
        {
            // The flag guard keeps a second Connect from starting another worker while the flag is
            // already set.
            if (!_commFlag.TrySetTrue)
                return;
            base.Connect();
            ThreadContext.Default.start(CommWorker);
        }

        public override void Disconnect()
        {
            // Clearing the flag ends the worker's loop at its next check.
            if (!_commFlag.TrySetFalse)
                return;
            _sp.Disconnect();
            base.Disconnect();
        }

        // internal stuff -------------------------------------------------------------
        private void CommWorker()
        {
            while (_commFlag.IsTrue)
                try
                {
                    // While disconnected, each pass makes one connect attempt and applies the read
                    // timeout. It then either raises the connected event or waits a second. The
                    // continue re-checks the flag before the queue is touched.
                    if (!IsConnected)
                    {
                        _sp.Connect(Config.IpAddress, Config.Port);
                        _sp.ReadTimeout = Timeout;

                        if (IsConnected)
                            _OnContd();
                        else MonitorExt.wait(TimeSpan.FromSeconds(1));

                        continue;
                    }

                    // Items are dispatched by type. Groups are read, blocks are written and then
                    // reported, and QoChgdChk runs the change check. QoStop closes the socket and
                    // leaves the current batch, so the next pass starts at the connection check.
                    foreach (var obj in _qSend.Consume())
                        if (obj is Group)
                            ReadGroup(obj.grp());
                        else if (obj is BitBlock)
                        {
                            var bb = obj.bit();
                            WriteOneBit(bb);
                            _OnWrote(bb);
                        }
                        else if (obj is WordBlock)
                        {
                            var wb = obj.wd();
                            WriteOneWord(wb);
                            _OnWrote(wb);
                        }
                        else if (obj is QoChgdChk)
                        {
                            _ChgdChkWordsBits();
                        }
                        else if (obj is QoStop)
                        {
                            _sp.CleanupCore();
                            break;
                        }
                        else
                        {
                            Assert.Fail("Unknown queue object");
                        }
                }
                catch (IOException ex)
                {
                    // An I/O failure marks the link down, cleans up the socket and pauses a second
                    // before the next pass retries.
                    _OnDiscontd();
                    _sp.CleanupIOEx(ex);
                    MonitorExt.wait(TimeSpan.FromSeconds(1));
                }
                catch (Exception e)
                {
                    // Any other exception is only logged, so one failing item does not stop the
                    // worker.
                    logger.E(e);
                }
        }

        private void WriteOneWord(WordBlock block)
        {
            var snd = new MemoryBuffer(128);
            snd.Append(HEAD);

            // The length counts everything after itself: wait time 2 + command 2 + sub-command 2 +
            // address 3 + device 1 + count 2 = 12, plus two bytes per word. A block of 3 words
            // gives 18.
            var len = 12 + block.Point * 2;
            snd.AppendLeShort(len);
            snd.Append(new byte[2]); // fixedWaitTime
            snd.Append(WRITE); // command
            snd.Append(WORD); // subCommand

            snd.AppendLeInt3(block.Address);
            snd.Append(new[] { block.Group.Device.Code });
            snd.AppendLeShort(block.Point);
            snd.Append(block.Encode);
            _sp.Send(snd.ToBytes);

            // read head, check length.
            var head = _sp.Read(11).toMemBuf() >> 7;
            var after = head.ReadLeUshort();
            var errCode = head.ReadLeUshort();
            // The remaining length includes the 2-byte error code already read, so after - 2 bytes
            // are left. They are drained even on error, so the next response starts at a frame
            // boundary.
            _sp.Read(after - 2);

            Assert.IsTrue(errCode.Equals(0), "{0} Write Error:{1:X4}", block, errCode);
        }

        private void WriteOneBit(BitBlock block)
        {
            var snd = new MemoryBuffer(64);
            snd.Append(HEAD);

            // The 12 fixed bytes plus a single data byte.
            snd.AppendLeShort(13);
            snd.Append(new byte[2]); // fixedWaitTime
            snd.Append(WRITE); // command
            snd.Append(BIT); // subCommand

            snd.AppendLeInt3(block.Address);
            snd.Append(new[] { block.Device.Code });
            snd.AppendLeShort(block.Point);
            // A single data byte: 0x10 sets the bit and 0x00 clears it.
            snd.Append(block.IsBitOn ? 0x10 : 0x00);
            _sp.Send(snd.ToBytes);

            var head = _sp.Read(11).toMemBuf() >> 7;
            var after = head.ReadLeUshort();
            var errCode = head.ReadLeUshort();
            _sp.Read(after - 2);
            Assert.IsTrue(errCode == 0, "{0} Write error:{1:X4} {2}", block, errCode, ErrText(errCode));
        }

        /// <summary>
        /// Maps the error codes this class recognizes to text. Any other code shows as hex, so
        /// 0xC059 gives "UnkCode:C059".
        /// </summary>
        private string ErrText(int code)
        {
            switch (code)
            {
                case 0xC050:
                    return
                        "A word device is specified when the sub-command is specified and an command for processing bit device is run.";
                case 0xC051:
                    return "Number of devices that is out of device range is specified.";
                case 0xC056:
                    return "A device No. that is out of range is specified";
                default:
                    return "UnkCode:{0:X}".format(code);
            }
        }

        private void ReadGroup(Group grp)
        {
            var qw = QuickWatch.StartNew();

            if (grp.IsBit)
                ReadBits(grp);
            else ReadWds(grp);

            // Passes the elapsed time, the group and the config id to CatchSlowPLC.
            CatchSlowPLC(qw, grp, Config.Id);
        }

        private void ReadBits(Group grp)
        {
            // The buffer is built from the length the previous read stored in OptimizedBufSize,
            // and the new length is saved back after the loop.
            var bs = (MemoryBuffer)grp.OptimizedBufSize;

            foreach (var peken in grp.PekenList)
            {
                // Bit data is indexed one byte per address, so the gap before each chunk is
                // padded. With FromAddress 100, 16 bytes already held and the next chunk at 120,
                // this gives 4 filler bytes.
                var emptyLen = peken.Address - grp.FromAddress - bs.Length;
                bs.Fill(emptyLen);

                var snd = new MemoryBuffer(32);
                snd.Append(HEAD);

                // A read request carries no data, so its length is always 12.
                snd.AppendLeShort(12);
                snd.Append(new byte[2]); // fixedWaitTime
                snd.Append(READ); // command
                snd.Append(BIT); // subCommand

                snd.AppendLeInt3(peken.Address);
                snd.Append(new[] { grp.Device.Code });
                snd.AppendLeUshort(peken.Point);
                _sp.Send(snd.ToBytes);

                var head = _sp.Read(11).toMemBuf() >> 7;
                var after = head.ReadLeUshort();
                var errCode = head.ReadLeUshort();
                var data = _sp.Read(after - 2).toMemBuf();
                Assert.IsTrue(errCode == 0, "{0} Read error:{1:X4} {2}", grp, errCode, ErrText(errCode));

                // The reply goes through makeBCD before it is appended, so the buffer holds the
                // form the per-address index below reads.
                bs.Append(PLC.LINQ.makeBCD(data));
            }

            grp.OptimizedBufSize = bs.Length;

            var bytes = bs.ToBytes;

            foreach (BitBlock block in grp.BlockList)
            {
                var idx = block.Address - grp.FromAddress;

                // Only blocks whose byte differs are marked changed, so an unchanged bit raises no
                // change.
                if (block.Byte == bytes[idx])
                    continue;

                block.ValueChgd = true;
                block.Byte = bytes[idx];
            }
        }

        private void ReadWds(Group grp)
        {
            var bs = (MemoryBuffer)grp.OptimizedBufSize;

            foreach (var peken in grp.PekenList)
            {
                // Words take two bytes each. With FromAddress 0, 8 bytes held and the next chunk
                // at 10, this gives (10 - 0) * 2 - 8 = 12 filler bytes.
                var emptyLen = (peken.Address - grp.FromAddress) * 2 - bs.Length;
                bs.Fill(emptyLen);

                var snd = new MemoryBuffer(32);
                snd.Append(HEAD);

                snd.AppendLeShort(12);
                snd.Append(new byte[2]); // fixedWaitTime
                snd.Append(READ); // command
                snd.Append(WORD); // subCommand

                snd.AppendLeInt3(peken.Address);
                snd.Append(new[] { grp.Device.Code });
                snd.AppendLeUshort(peken.Point);
                _sp.Send(snd.ToBytes);

                var head = _sp.Read(11).toMemBuf() >> 7;
                var after = head.ReadLeUshort();
                var errCode = head.ReadLeUshort();
                var data = _sp.Read(after - 2);
                Assert.IsTrue(errCode == 0, "{0} Read error:{1:X4} {2}", grp, errCode, ErrText(errCode));

                bs.Append(data);
            }

            grp.OptimizedBufSize = bs.Length;

            var bytes = bs.ToBytes;

            foreach (WordBlock block in grp.BlockList)
            {
                // Each block decodes its own two-bytes-per-point slice. Unlike bits, every word
                // block is decoded on every read.
                var idx = (block.Address - grp.FromAddress) * 2;
                block.Decode(bytes.copy(idx, block.Point * 2));
            }
        }

        /// <summary>
        /// Public entry that forwards to the base class's single-bit word write.
        /// </summary>
        public void WriteWord(string name, int bitIdx, bool on)
        {
            WriteWord1Bit(name, bitIdx, on);
        }
    }
}

/*
 * Runs the CC-Link worker. Thrw opens the board, builds an in-memory bit image for each station
 * and device, fills it with one initial read per bit group, then serves a queue of group reads,
 * single bit and word writes, change checks and a stop request. A bit write only sets or clears a
 * bit in its image and widens the touched address range; on each QoChgdChk, WriteBits sends every
 * image's touched range as words. Word writes go to the station directly.
 */
using Dalravik.Concurrent;
using Dalravik.LINQ;
using Dalravik.PLC.Model;
using Dalravik.QO;
using Dalravik.Utils;
using System;
using System.Runtime.CompilerServices;
using static System.Linq.Enumerable;
namespace Dalravik.PLC.SLMP
{
    /// <summary>CC-Link over Ethernet (MELSEC-Q CPU-Built-in CC-Link)</summary>
    public class CclConnector : CclManager
    {
        public CclConnector()
        {
            immediateBitOff = false; // affects BitTriggered only
        }

        /// <summary>
        /// Station number to device to that device's bit image; filled once in Thrw before polling
        /// starts.
        /// </summary>
        private readonly TsMap<int, TsMap<Device, StationBit>> stations = new TsMap<int, TsMap<Device, StationBit>>();
        class StationBit
        {
            public int NetNO
            {
                get;
                set;
            }
            public int StNO
            {
                get;
                set;
            }
            public SlmpDevice Memory
            {
                get;
                set;
            }
            public byte[] Buf = new byte[16384]; // 0x4000 => 16k bits
            /// <summary>
            /// Starts at int.MaxValue and MaxAdr at 0, so the first WriteBit sets both to that
            /// bit's address.
            /// </summary>
            public int MinAdr = int.MaxValue;
            public int MaxAdr;
        }

        protected override void Thrw()
        {
            OpenBd();

            // initial batch write for each/all stations
            // suppose that client logic own station.
            try
            {
                // Bit groups grouped by station number; one image is made per station and device.
                var gg = AddedGroups.OfType<SlmpGroup>().Where(x => x.IsBit).groupList(x => x.StNo);
                gg.each(x =>
                        {
                            stations[x.Key] = new TsMap<Device, StationBit>();
                            x.Value.ForEach(y =>
                                            {
                                                stations[x.Key][y.Device] = new StationBit
                                                {
                                                    Memory = y.Device.mem(),
                                                    NetNO = y.NetNo,
                                                    StNO = y.StNo
                                                };
                                            });
                        });

                var gg_bit = AddedGroups.Where(x => x.IsBit);
                gg_bit.each(x =>
                            {
                                var min = Min(x.BlockList, y => y.Address).blur(16);
                                var max = Max(x.BlockList, y => y.Address).blur(16);
                                // Word count between the two addresses, both ends included; if min
                                // is 32 and max 64, range is 3, cnt is 6 bytes and bAdr is 4.
                                var range = (max - min) / 16; range++;
                                var adr = min;
                                var cnt = range * 2; //16w(bit) * 2 = 32 bytes
                                var bAdr = adr / 8;

                                logger.I("CCL station:{0}, {1} adr:{2}(0x{2:x}), bsize:{3}, idx:{4}",
                                    x.grp().StNo, x.Device, adr, cnt, bAdr);
                                // Copies the station's current bits into the image at the matching
                                // byte offset, so later flushes write back real values for bits
                                // the client has not set.
                                ReadArrW(x.Device.mem(), adr, cnt, x.grp().NetNo, x.grp().StNo).CopyTo(stations[x.grp().StNo][x.Device].Buf, bAdr);
                            });
            }
            catch (Exception x)
            {
                logger.E(x);
                // Polling cannot run without the initial station bits: the board is closed and
                // the worker only waits for the stop request, as a QoSleep ends it.
                CloseBd();
                while (!(qqW.Dequeue() is QoSleep)) { }
                return;
            }

            while (true)
            {
                try
                {
                    var o = qqW.Dequeue();
                    if (o is SlmpGroup)
                    {
                        var clk = SwUtils.T;
                        var grp = o.grp();
                        // Sized from the group's last read size, then updated after the read.
                        MemoryBuffer mb = (MemoryBuffer)grp.BufSize;

                        if (grp.IsBit) GrpReadB(grp, mb);
                        else GrpReadW(grp, mb);

                        grp.BufSize = mb.Length;
                        CatchSlowIO(clk, grp, 1000, Id);
                    }
                    else if (o is SlmpBitBlock)
                    {
                        var x = o.bit();
                        WriteBit(x);
                        _OnWrote(x);
                    }
                    else if (o is SlmpWordBlock)
                    {
                        var b = o.wd();
                        var grp = b.Group.grp();
                        // Word blocks skip the bit image and are written at once to their group's
                        // network and station.
                        WriteW1(b.Device.mem().CodeCCIE, b.Address, b.Encode, grp.NetNo, grp.StNo);
                        _OnWrote(b);
                    }
                    else if (o is QoChgdChk)
                    {
                        // Change checks run first, then every station image is flushed.
                        _ChgdChkWordsBits();
                        WriteBits();
                    }
                    else if (o is QoSleep)
                    {
                        logger.W("CclConnector stop req.");
                        CloseBd();
                        break;
                    }
                    else AssertExt.assertTrue(false, "Unk queue object " + o);
                }
                catch (Exception x)
                {
                    logger.E(x); // CC-Link polling MUST be go on
                    _OnLogEnque(x.Message);
                }
            }
        }

        /// <summary>
        /// Sends each image's range from MinAdr to MaxAdr; neither bound is reset here, so each
        /// flush resends everything touched since startup.
        /// </summary>
        private void WriteBits() // TsQueue has plenty SlmpBit blocks
        {
            var clk = Clock4.Tick;
            stations.Values.SelectMany(z => z.Values).each(x =>
            {
                var min = x.MinAdr.blur(16);
                var max = x.MaxAdr.blur(16);
                var range = (max - min) / 16; range++;
                var adr = min;
                var cnt = range * 2; //16w(bit) * 2 = 32 bytes
                // Images whose range yields no bytes are skipped.
                if (cnt > 0)
                {
                    var bAdr = adr / 8;
                    if (logger.IsDE) logger.D("{3} adr:{0}(0x{0:x}), bsize:{1}, idx:{2} N{4}/{5}", adr, cnt, bAdr, x.Memory, x.NetNO, x.StNO);
                    WriteW1(x.Memory.CodeCCIE, adr, x.Buf.copy(bAdr, cnt), x.NetNO, x.StNO);
                }
            });
            if (logger.IsDE) logger.D("CCL WriteBits {0:f1} ms", Clock4.Millis(clk));
        }

        /// <summary>
        /// Edits the image only: byte Address / 8, bit Address % 8, set through ONs or cleared
        /// through OFFs; address 19 is byte 2, bit 3.
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        protected override void WriteBit(SlmpBitBlock block)
        {
            var i = block.Address / 8;
            var offset = block.Address % 8;
            var bb = stations[block.Group.grp().StNo][block.Device];

            if (block.IsBitOn) bb.Buf[i] |= ONs[offset];
            else bb.Buf[i] &= OFFs[offset];
            if (bb.MinAdr > block.Address) bb.MinAdr = block.Address;
            if (bb.MaxAdr < block.Address) bb.MaxAdr = block.Address;
        }
    }
}

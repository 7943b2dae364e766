/*
 * Tests the XGT manager against a loopback responder that keeps raw bytes per device letter, and
 * also tests a manager that connects without a peer and raises the changes it is handed.
 * XgtResponder reads a request's read-or-write flag, device name and byte count, then copies bytes
 * between the frame and memory, logging each write by its device name. The XGT tests cover change
 * events and writes through RunFamily, a peer that goes silent, a scaled float round trip, and the
 * retry pace against a port where no one listens.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Text;
using System.Threading;
using Dalravik.PLC.XGT;
using Xunit;

namespace Dalravik.Tests
{
    /// <summary>
    /// A stand-in XGT PLC on loopback answering FEnet frames from its byte memory per device
    /// letter: after the 20-byte header, 'T' reads and 'X' writes, "%" + device + B|X + 7 digits
    /// of byte or bit address + a little-endian count.
    /// </summary>
    sealed class XgtResponder : LoopbackPlc
    {
        /// <summary>
        /// Keyed by the device letter at the start of the request name, e.g. 'M' or 'D'.
        /// </summary>
        public readonly ConcurrentDictionary<char, byte[]> Memory = new ConcurrentDictionary<char, byte[]>();

        byte[] Mem(char device) => Memory.GetOrAdd(device, _ => new byte[65536]);

        protected override byte[] Answer(BinaryReader r)
        {
            // After the 20-byte header, only the 'T' byte decides read or write; the next ten
            // bytes are skipped.
            r.ReadBytes(20);
            var isRead = r.ReadByte() == 'T';
            r.ReadBytes(10);
            // Nine characters: the device letter, B for byte or X for bit addressing, and a
            // seven-digit address, e.g. DB0000400.
            var name = Encoding.ASCII.GetString(r.ReadBytes(9));
            // Byte count for reads, and the length of the data for writes.
            int count = r.ReadUInt16();
            var mem = Mem(name[0]);
            var addr = int.Parse(name.Substring(2));
            // A read reply is 32 bytes plus the data, with count+12 at byte 16; a write reply is
            // 30 bytes with 0x0A at byte 16.
            var reply = new byte[isRead ? 32 + count : 30];
            if (isRead)
            {
                BitConverter.GetBytes((ushort)(count + 12)).CopyTo(reply, 16);
                Array.Copy(mem, addr, reply, 32, count);
            }
            else
            {
                var data = r.ReadBytes(count);
                // X addresses number bits across the byte array: bit 12 of word 100 is byte 201
                // bit 4, i.e. 201*8+4 = 1612, hence MX0001612 for ALARM.
                if (name[1] == 'X')
                {
                    if (data[0] != 0) mem[addr / 8] |= (byte)(1 << addr % 8);
                    else mem[addr / 8] &= (byte)~(1 << addr % 8);
                }
                else Array.Copy(data, 0, mem, addr, count);
                reply[16] = 0x0A;
                Writes.Add(name + "=" + BitConverter.ToString(data));
            }
            return reply;
        }
    }

    public class PlcXgtTests
    {
        [Fact]
        public void FakeManagerIsAlwaysConnectedAndRaisesFakedChanges()
        {
            var fake = new Dalravik.PLC.FAKE.FakeManager();
            var seen = new BlockingCollection<string>();
            fake.OnBitChanged += b => seen.Add($"{b.Name}={b.IsBitOn}");
            fake.OnWordChanged += w => seen.Add($"{w.Name}={w.Value}");
            fake.Connect();
            // No address or port is configured, yet Connect leaves it connected; the two events
            // below come only from the two calls that follow.
            Assert.True(fake.IsConnected);
            fake.FakeBitChgd(new Dalravik.PLC.FAKE.FakeBitBlock { Name = "DOOR", IsBitOn = true });
            fake.FakeWordChgd(new Dalravik.PLC.FAKE.FakeWordBlock { Name = "TEMP", Value = "21" });
            Assert.True(seen.TryTake(out var bit, 5000));
            Assert.Equal("DOOR=True", bit);
            Assert.True(seen.TryTake(out var word, 5000));
            Assert.Equal("TEMP=21", word);
            fake.Disconnect();
        }

        [Fact]
        public void XgtManagerReportsChangesWritesWaitsAndReconnects()
        {
            using (var plc = new XgtResponder())
            {
                var mgr = new XgtManager();
                // The default Id is XGT, which RunFamily compares against the connect and
                // disconnect events.
                Assert.Equal("XGT", mgr.Config.Id);
                var bits = new XgtGroup { Name = "bits", IsBit = true, Device = XgtDevice.M };
                bits.AddBitBlock(new XgtBitBlock { Name = "RUN", Address = 100, BitIndex = 3 });
                bits.AddBitBlock(new XgtBitBlock { Name = "ALARM", Address = 100, BitIndex = 12 });
                // The PLC changes word 100 bit 3 (byte 200 bit 3) and word 200 (bytes 400-401); writes
                // by tag name reach it, a bit by bit address, a word by byte address.
                PlcFamilyTests.RunFamily(mgr, mgr.Config, plc, bits, new XgtGroup { Name = "words", Device = XgtDevice.D },
                    () => plc.Memory['M'][200] |= 1 << 3, bs => bs.CopyTo(plc.Memory['D'], 400), "MX0001612=01", "DB0000400=4D-00");
            }
        }

        [Fact]
        public void XgtManagerReportsAPeerSilentPastItsTimeoutAsALostLink()
        {
            using (var plc = new XgtResponder())
            {
                var mgr = new XgtManager();
                mgr.Config.IpAddress = "127.0.0.1";
                mgr.Config.Port = plc.Port;
                mgr.Config.MonitorInterval = 50;
                var words = new XgtGroup { Name = "words", Device = XgtDevice.D };
                words.AddWordBlock("SPEED", 200, 1, "N", true);
                mgr.AddGroup(words);
                var events = new BlockingCollection<string>();
                mgr.OnConnect += id => events.Add("connect");
                mgr.OnDisconnect += id => events.Add("disconnect");
                mgr.OnWordChanged += w => events.Add($"{w.Name}={w.Value}");
                string Next(string prefix)
                {
                    while (events.TryTake(out var e, 15000)) if (e.StartsWith(prefix)) return e;
                    return "none";
                }
                mgr.Connect();
                Assert.Equal("connect", Next("connect"));
                // Using the full text as the prefix skips any other SPEED values instead of
                // failing on them.
                Assert.Equal("SPEED=0", Next("SPEED=0"));

                // The manager reads with a 5 s timeout; replies after the silence are in step.
                plc.Silent = true;
                // Next waits up to 15 s here, leaving room for the manager's read timeout before
                // it reports the disconnect.
                Assert.Equal("disconnect", Next("disconnect"));
                plc.Silent = false;
                Assert.Equal("connect", Next("connect"));
                // Byte 400 is the low byte of word 200, so SPEED reads 7.
                plc.Memory['D'][400] = 7;
                Assert.Equal("SPEED=7", Next("SPEED=7"));
                mgr.Disconnect();
            }
        }

        [Fact]
        public void XgtManagerWritesAScaledFloatWordAsItReadsIt()
        {
            using (var plc = new XgtResponder())
            {
                var mgr = new XgtManager { Config = { IpAddress = "127.0.0.1", Port = plc.Port, MonitorInterval = 50 } };
                var words = new XgtGroup { Name = "words", Device = XgtDevice.D };
                // Raw 125.0 with Multiple 10 reads as 12.5; writing 12.5 back must store 125.0.
                words.AddWordBlock(new Dalravik.PLC.XLS.XlsWordBlock { TagName = "TEMP", Addr = 300, Point = 2, Format = "F", MultipleV = 10, Watch = true });
                mgr.AddGroup(words);
                // GetOrAdd is used because no request has created the 'D' entry yet; byte 600 is
                // word 300, and the float fills both of its points.
                BitConverter.GetBytes(125f).CopyTo(plc.Memory.GetOrAdd('D', _ => new byte[65536]), 600);
                var seen = new BlockingCollection<string>();
                mgr.OnWordChanged += w => seen.Add(w.Value);
                mgr.Connect();
                Assert.True(seen.TryTake(out var read, 10000));
                Assert.Equal("12.5", read);
                mgr.WriteWord("TEMP", "12.5");
                Assert.True(plc.Writes.TryTake(out var write, 10000));
                // The write is logged by byte address 600 with the four bytes of 125.0 as
                // BitConverter lays them out.
                Assert.Equal("DB0000600=" + BitConverter.ToString(BitConverter.GetBytes(125f)), write);
                mgr.Disconnect();
            }
        }

        [Fact]
        public void XgtManagerTriesARefusingPeerAboutOnceASecond()
        {
            var mgr = new XgtManager();
            mgr.Config.IpAddress = "127.0.0.1";
            // Nothing listens there, so each attempt is refused; the handler counts the log lines
            // that end with CONNECTING.
            mgr.Config.Port = Loopback.FreePort();
            var tries = 0;
            mgr.OnLog += s => { if (s.EndsWith("CONNECTING")) Interlocked.Increment(ref tries); };
            mgr.Connect();
            Thread.Sleep(3000);
            mgr.Disconnect();
            // Three seconds at about one attempt a second, with room for timing jitter, gives the
            // range 2 to 5.
            Assert.InRange(tries, 2, 5);
        }
    }
}

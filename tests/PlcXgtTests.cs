using System;
using System.Collections.Concurrent;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Dalravik.PLC.Model;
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
        public readonly ConcurrentDictionary<char, byte[]> Memory = new ConcurrentDictionary<char, byte[]>();

        byte[] Mem(char device) => Memory.GetOrAdd(device, _ => new byte[65536]);

        protected override byte[] Answer(BinaryReader r)
        {
            r.ReadBytes(20);
            var isRead = r.ReadByte() == 'T';
            r.ReadBytes(10);
            var name = Encoding.ASCII.GetString(r.ReadBytes(9));
            int count = r.ReadUInt16();
            var mem = Mem(name[0]);
            var addr = int.Parse(name.Substring(2));
            var reply = new byte[isRead ? 32 + count : 30];
            if (isRead)
            {
                BitConverter.GetBytes((ushort)(count + 12)).CopyTo(reply, 16);
                Array.Copy(mem, addr, reply, 32, count);
            }
            else
            {
                var data = r.ReadBytes(count);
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
                mgr.Config.IpAddress = "127.0.0.1";
                mgr.Config.Port = plc.Port;
                mgr.Config.MonitorInterval = 50;
                var bits = new XgtGroup { Name = "bits", IsBit = true, Device = XgtDevice.M };
                bits.AddBitBlock(new XgtBitBlock { Name = "RUN", Address = 100, BitIndex = 3 });
                bits.AddBitBlock(new XgtBitBlock { Name = "ALARM", Address = 100, BitIndex = 12 });
                var words = new XgtGroup { Name = "words", Device = XgtDevice.D };
                words.AddWordBlock("SPEED", 200, 1, "N", true);
                mgr.AddGroup(bits);
                mgr.AddGroup(words);

                var events = new BlockingCollection<string>();
                mgr.OnConnect += id => events.Add("connect " + id);
                mgr.OnDisconnect += id => events.Add("disconnect " + id);
                mgr.OnBitChanged += b => events.Add($"{b.Name}={b.IsBitOn}");
                mgr.OnWordChanged += w => events.Add($"{w.Name}={w.Value}");
                string Next(string prefix)
                {
                    while (events.TryTake(out var e, 10000)) if (e.StartsWith(prefix)) return e;
                    return "none";
                }
                mgr.Connect();
                Assert.Equal("connect XGT", Next("connect"));
                Assert.Equal("RUN=False", Next("RUN"));
                Assert.Equal("SPEED=0", Next("SPEED"));

                // The PLC changes: word 100 bit 3 (byte 200 bit 3) and word 200 (bytes 400-401).
                plc.Memory['M'][200] |= 1 << 3;
                Assert.Equal("RUN=True", Next("RUN"));
                plc.Memory['D'][400] = 0xD2;
                plc.Memory['D'][401] = 0x04;
                Assert.Equal("SPEED=1234", Next("SPEED"));

                // Writes by tag name reach the PLC: a bit by bit address, a word by byte address.
                mgr.WriteBit("ALARM", true);
                Assert.Equal("MX0001612=01", plc.Writes.Take());
                mgr.WriteWord("SPEED", "77");
                Assert.Equal("DB0000400=4D-00", plc.Writes.Take());
                Assert.Equal("ALARM=True", Next("ALARM"));

                Assert.False(mgr.WaitChgBit(TimeSpan.FromMilliseconds(300), "RUN", false));

                plc.Drop();
                Assert.Equal("disconnect XGT", Next("disconnect"));
                Assert.Equal("connect XGT", Next("connect"));
                mgr.Disconnect();
            }
        }
    }
}

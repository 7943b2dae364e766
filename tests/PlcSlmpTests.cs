/*
 * Runs the SLMP-family managers and a link-memory manager against loopback memory and checks the
 * same changes, writes and waits as the other families. MelsecResponder decodes either framing
 * into one request form: device code, start address, point count, and bit or word units. It then
 * passes that request to Read or Write, which share one memory layout, so both framings are
 * checked with identical expectations. The first three tests reuse PlcFamilyTests.RunFamily; the
 * last calls the board library through P/Invoke and reads the link memory back itself.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using Dalravik.PLC.SLMP;
using Xunit;

namespace Dalravik.Tests
{
    /// <summary>
    /// A stand-in Mitsubishi PLC on loopback. Memory holds one byte per bit point for bit devices
    /// and two bytes per word for word devices, keyed by the 3E device code. With fx it answers
    /// 1E frames (FX Ethernet adapter), otherwise 3E binary frames with 3-byte or, for
    /// subcommands 2 and 3, 4-byte addresses.
    /// </summary>
    sealed class MelsecResponder : LoopbackPlc
    {
        readonly bool fx;
        public readonly ConcurrentDictionary<int, byte[]> Memory = new ConcurrentDictionary<int, byte[]>();

        public MelsecResponder(bool fx = false) { this.fx = fx; }

        /// <summary>
        /// Bit devices use one byte per point, so point n is byte n; word devices keep word n at
        /// bytes 2n and 2n+1.
        /// </summary>
        public byte[] Mem(int code) => Memory.GetOrAdd(code, _ => new byte[65536]);

        /// <summary>
        /// Pairs of a 1E device code followed by its 3E code; ServeFx finds the 1E code and takes
        /// the entry after it.
        /// </summary>
        static readonly int[] FxCodes = { 0x5820, 0x9C, 0x5920, 0x9D, 0x4D20, 0x90, 0x4420, 0xA8, 0x5220, 0xAF };

        protected override byte[] Answer(BinaryReader r) => fx ? ServeFx(r) : Serve3E(r);

        byte[] Serve3E(BinaryReader r)
        {
            // The 9-byte header ends with the data length at bytes 7 and 8; the first two body
            // bytes are skipped before the command and subcommand.
            var head = r.ReadBytes(9);
            var body = new BinaryReader(new MemoryStream(r.ReadBytes(BitConverter.ToUInt16(head, 7))));
            body.ReadUInt16();
            int cmd = body.ReadUInt16(), sub = body.ReadUInt16();
            int addr, code;
            // Subcommands 0 and 1 carry a 3-byte address and a 1-byte device code; 2 and 3 carry a
            // 4-byte address and a 2-byte code. Odd subcommands count in bit units.
            if (sub < 2) { addr = body.ReadUInt16() | body.ReadByte() << 16; code = body.ReadByte(); }
            else { addr = body.ReadInt32(); code = body.ReadUInt16(); }
            int points = body.ReadUInt16();
            var isBit = sub == 1 || sub == 3;
            // 0x0401 reads; every other command is treated as a write, with bit data packed two
            // points a byte.
            var data = cmd == 0x0401 ? Read(code, addr, points, isBit) : Write(code, addr, points, isBit, true, body);
            // The reply is an 11-byte header plus data: 0xD0 first, bytes 2 to 6 echoed from the
            // request, and a length of data plus 2 that covers the zero bytes 9 and 10.
            var reply = new byte[11 + data.Length];
            reply[0] = 0xD0;
            Array.Copy(head, 2, reply, 2, 5);
            BitConverter.GetBytes((ushort)(data.Length + 2)).CopyTo(reply, 7);
            data.CopyTo(reply, 11);
            return reply;
        }

        byte[] ServeFx(BinaryReader r)
        {
            int cmd = r.ReadByte();
            r.ReadBytes(3);
            // Command 0x15 gets a fixed four-byte answer without any further reading.
            if (cmd == 0x15) return new byte[] { 0x95, 0, 0xF3, 0 };
            // Command 0x04 writes one point, with two extra header bytes, no count, and one
            // unpacked byte of data.
            if (cmd == 0x04) r.ReadBytes(2);
            int addr = r.ReadInt32(), fxCode = r.ReadUInt16();
            var code = FxCodes[Array.IndexOf(FxCodes, fxCode) + 1];
            int points = cmd == 0x04 ? 1 : r.ReadUInt16();
            var isBit = cmd == 0x00 || cmd == 0x04;
            // Commands 0x00 (bits) and 0x01 (words) read; every other command except 0x15 writes.
            var data = cmd <= 0x01 ? Read(code, addr, points, isBit) : Write(code, addr, points, isBit, cmd != 0x04, r);
            var reply = new byte[2 + data.Length];
            // The reply echoes the command with its top bit set, then a zero byte, then any read
            // data.
            reply[0] = (byte)(0x80 | cmd);
            data.CopyTo(reply, 2);
            return reply;
        }

        /// <summary>
        /// Codes kept one byte per point even when read in word units.
        /// </summary>
        static readonly int[] BitDevices = { 0x9C, 0x9D, 0x90, 0x92, 0xA0 };

        /// <summary>
        /// Bit units go two points a byte, the first in the high nibble; word units of a bit
        /// device sixteen points a word, the first in the lowest bit; word devices as their bytes.
        /// </summary>
        byte[] Read(int code, int addr, int points, bool bitUnits)
        {
            var mem = Mem(code);
            // Word devices read in word units are plain bytes. Otherwise each point's byte is
            // shifted into place: M100 alone on, read as four bit points, gives 0x10 0x00.
            if (!bitUnits && Array.IndexOf(BitDevices, code) < 0) return mem.Skip(addr * 2).Take(points * 2).ToArray();
            // Bit units round up to whole bytes, so 3 points take 2 bytes; word units take 2 bytes
            // per 16 points.
            var bs = new byte[bitUnits ? (points + 1) / 2 : points * 2];
            for (int i = 0; i < (bitUnits ? points : points * 16); i++)
                bs[bitUnits ? i / 2 : i / 8] |= (byte)(mem[addr + i] << (bitUnits ? (i % 2 == 0 ? 4 : 0) : i % 8));
            return bs;
        }

        byte[] Write(int code, int addr, int points, bool bitUnits, bool packed, BinaryReader data)
        {
            var mem = Mem(code);
            // Reads exactly as many bytes as the point count implies. The log shows the code as
            // two hex digits, e.g. 90:103=10 for one packed point that is on.
            var bs = data.ReadBytes(bitUnits ? (packed ? (points + 1) / 2 : points) : points * 2);
            if (bitUnits)
                for (int i = 0; i < points; i++) mem[addr + i] = (byte)(packed ? (bs[i / 2] >> (i % 2 == 0 ? 4 : 0)) & 1 : bs[i]);
            else Array.Copy(bs, 0, mem, addr * 2, bs.Length);
            Writes.Add($"{code:X2}:{addr}={BitConverter.ToString(bs)}");
            return new byte[0];
        }

    }

    public class PlcSlmpTests
    {
        static SlmpGroup DWords() => new SlmpGroup { Name = "words", Device = SlmpDevice.D };

        static SlmpGroup MBits()
        {
            var bits = new SlmpGroup { Name = "bits", Device = SlmpDevice.M };
            bits.AddBitBlock(new SlmpBitBlock { Name = "RUN", Address = 100 });
            bits.AddBitBlock(new SlmpBitBlock { Name = "ALARM", Address = 103 });
            return bits;
        }

        [Fact]
        public void SlmpManagerReportsChangesWritesWaitsAndReconnects()
        {
            using (var plc = new MelsecResponder())
            {
                var mgr = new SlmpManager();
                PlcFamilyTests.RunFamily(mgr, mgr.Config, plc, MBits(), DWords(), () => plc.Mem(0x90)[100] = 1, bs => bs.CopyTo(plc.Mem(0xA8), 400), "90:103=10", "A8:200=4D-00");
            }
        }

        [Fact]
        public void SlmpConnectorUsesTheExtendedDeviceFormat()
        {
            using (var plc = new MelsecResponder())
            {
                var mgr = new SlmpConnector();
                // The wider address and code form decodes to the same memory, so the expectations
                // match SlmpManager's.
                PlcFamilyTests.RunFamily(mgr, mgr.Config, plc, MBits(), DWords(), () => plc.Mem(0x90)[100] = 1, bs => bs.CopyTo(plc.Mem(0xA8), 400), "90:103=10", "A8:200=4D-00");
            }
        }

        [Fact]
        public void FxManagerReadsOctalInputsAndWritesThroughOneE()
        {
            using (var plc = new MelsecResponder(fx: true))
            {
                // Y17 is point 1*8+7 = 15 and X12 is point 10.
                var bits = new SlmpGroup { Name = "bits", Device = SlmpDevice.Y };
                bits.AddBitBlock(new SlmpBitBlock { Name = "RUN", Address = 12 });
                bits.AddBitBlock(new SlmpBitBlock { Name = "ALARM", Address = 17 });
                var mgr = new FxManager();
                // RUN at Y12 is point 10 under device code 0x9D; ALARM's write arrives through
                // command 0x04 as one unpacked byte at point 15.
                PlcFamilyTests.RunFamily(mgr, mgr.Config, plc, bits, DWords(), () => plc.Mem(0x9D)[10] = 1, bs => bs.CopyTo(plc.Mem(0xA8), 400), "9D:15=01", "A8:200=4D-00");
            }
        }

        // The other side of the board's link memory: the driver stand-in that CclManager calls.
        [DllImport("libmdfunc32.so")] static extern int mdSendEx(int path, int network, int station, int device, int addr, ref int size, byte[] buf);
        [DllImport("libmdfunc32.so")] static extern int mdReceiveEx(int path, int network, int station, int device, int addr, ref int size, byte[] buf);
        [DllImport("libmdfunc32.so")] static extern int mdDevSetEx(int path, int network, int station, int device, int addr);

        [Fact]
        public void CclManagerReadsAndWritesTheBoardLinkMemory()
        {
            // Device codes passed to the board library for M and D.
            const int M = 0x04, D = 0x0D;
            var mgr = new CclManager { Interval = 50 };
            var bits = MBits();
            var words = DWords();
            words.AddWordBlock("SPEED", 200, 1, "N", true);
            mgr.AddGroup(bits);
            mgr.AddGroup(words);
            var events = new BlockingCollection<string>();
            mgr.OnConnect += id => events.Add("connect");
            mgr.OnBitChanged += b => events.Add($"{b.Name}={b.IsBitOn}");
            mgr.OnWordChanged += w => events.Add($"{w.Name}={w.Value}");
            string Next(string prefix)
            {
                while (events.TryTake(out var e, 10000)) if (e.StartsWith(prefix)) return e;
                return "none";
            }
            // Reads size bytes of link memory through the library, with the same path, network and
            // station arguments the other calls use.
            byte[] Link(int device, int addr, int size)
            {
                var bs = new byte[size];
                mdReceiveEx(1, 0, 255, device, addr, ref size, bs);
                return bs;
            }

            mgr.Connect();
            Assert.Equal("connect", Next("connect"));
            Assert.Equal("RUN=False", Next("RUN"));
            Assert.Equal("SPEED=0", Next("SPEED"));
            // Sets M100 directly in link memory, which the manager must report as RUN turning on.
            mdDevSetEx(1, 0, 255, M, 100);
            Assert.Equal("RUN=True", Next("RUN"));
            // The library takes size by reference, so it needs a variable.
            int two = 2;
            mdSendEx(1, 0, 255, D, 200, ref two, new byte[] { 0xD2, 0x04 });
            Assert.Equal("SPEED=1234", Next("SPEED"));

            mgr.WriteBit("ALARM", true);
            Assert.Equal("ALARM=True", Next("ALARM"));
            // The byte at M96 holds points 96 to 103, lowest first, so ALARM at M103 is its top
            // bit, 0x80.
            Assert.Equal(0x80, Link(M, 96, 1)[0] & 0x80);
            mgr.WriteWord("SPEED", "77");
            Assert.Equal("SPEED=77", Next("SPEED"));
            // 77 is 0x4D, stored little-endian at word 200.
            Assert.Equal(new byte[] { 0x4D, 0 }, Link(D, 200, 2));

            Assert.False(mgr.WaitChgBit(TimeSpan.FromMilliseconds(300), "RUN", false));
            mgr.Disconnect();
        }
    }
}

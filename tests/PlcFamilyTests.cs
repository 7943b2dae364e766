/*
 * Runs one shared scenario against several PLC manager families. Each family talks over TCP on
 * loopback to an in-process responder, which decodes that family's request frames and answers from
 * byte arrays kept per device code. LoopbackPlc owns the listener and its accept thread and passes
 * each request to a subclass's Answer; WordPlc implements Answer for three frame layouts.
 * RunFamily configures the manager, subscribes to its events and drives the steps in a fixed
 * order, because each assertion consumes the events or writes that the step before it produced.
 * Tests change responder memory directly to act as the PLC, and read its Writes log to check what
 * the manager sent.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Dalravik.PLC;
using Dalravik.PLC.KNC;
using Dalravik.PLC.MEW;
using Dalravik.PLC.Model;
using Dalravik.PLC.SLMP;
using Dalravik.PLC.X8;
using Xunit;

namespace Dalravik.Tests
{
    /// <summary>
    /// A stand-in PLC on a loopback port: one client at a time, each request answered by Answer;
    /// writes it applies are noted in Writes.
    /// </summary>
    abstract class LoopbackPlc : IDisposable
    {
        /// <summary>
        /// Port 0 lets the operating system pick a free loopback port, which Port reads back, so no
        /// test depends on a fixed number.
        /// </summary>
        readonly TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
        public readonly BlockingCollection<string> Writes = new BlockingCollection<string>();
        /// <summary>
        /// Written by the Serve thread on each accept and read by Drop on the test thread, hence
        /// volatile; it stays null until a manager first connects, so Drop needs a connected
        /// client.
        /// </summary>
        volatile TcpClient client;

        /// <summary>
        /// While set, requests are read and left unanswered.
        /// </summary>
        public volatile bool Silent;

        public int Port => ((IPEndPoint)listener.LocalEndpoint).Port;

        /// <summary>
        /// The listener is started before the thread, so Port is valid as soon as the constructor
        /// returns, and a client that connects early waits in the backlog until Serve accepts it.
        /// </summary>
        protected LoopbackPlc()
        {
            listener.Start();
            new Thread(Serve) { IsBackground = true }.Start();
        }

        /// <summary>
        /// Reads exactly one request from r and returns the bytes to send back; a read past the end
        /// of the stream throws, which Serve takes as the end of the link.
        /// </summary>
        protected abstract byte[] Answer(BinaryReader r);

        /// <summary>
        /// Resets the current link; the next client is served.
        /// </summary>
        public void Drop()
        {
            // A zero linger time makes Close abort the connection with a reset instead of an
            // orderly shutdown, so the manager sees a broken link on its next read or write.
            client.LingerState = new LingerOption(true, 0);
            client.Close();
        }

        void Serve()
        {
            while (true)
            {
                // Stop in Dispose makes AcceptTcpClient throw, which is how this thread ends.
                try { client = listener.AcceptTcpClient(); } catch (Exception) { return; }
                // Any failure, including the client closing or Drop resetting the link, closes
                // this client and loops back to accept the next one.
                try
                {
                    var r = new BinaryReader(client.GetStream());
                    while (true)
                    {
                        // Requests are handled one at a time in arrival order; while Silent is
                        // set, each request is still consumed, so replies stay in step with
                        // requests once answering resumes.
                        var reply = Answer(r);
                        if (!Silent) client.GetStream().Write(reply, 0, reply.Length);
                    }
                }
                catch (Exception) { client.Close(); }
            }
        }

        /// <summary>
        /// This ends Serve only when it is back in AcceptTcpClient; a client already being served
        /// is not closed here.
        /// </summary>
        public void Dispose() => listener.Stop();
    }

    /// <summary>
    /// A PLC whose memory is words per device code (word n at bytes 2n, 2n+1), answering the MEW
    /// binary frames (12-byte ET-LAN header, then 0x80 and the command) or, with ascii, the
    /// "&lt;01#RD…**\r" text frames; or the X8 data-layer frames (node, node, 0, length,
    /// contents, CRC).
    /// </summary>
    sealed class WordPlc : LoopbackPlc
    {
        public enum Kind { Mew, MewAscii, X8 }
        readonly Kind kind;
        /// <summary>
        /// Keyed by the numeric device code from the frame; Mem creates the arrays on first use, so
        /// tests can seed or inspect a device before the manager touches it.
        /// </summary>
        public readonly ConcurrentDictionary<int, byte[]> Memory = new ConcurrentDictionary<int, byte[]>();

        public WordPlc(Kind kind) { this.kind = kind; }

        /// <summary>
        /// Each device gets 65536 bytes, i.e. 32768 little-endian words, with word n at bytes 2n
        /// and 2n+1.
        /// </summary>
        public byte[] Mem(int code) => Memory.GetOrAdd(code, _ => new byte[65536]);

        protected override byte[] Answer(BinaryReader r) => kind == Kind.Mew ? Mew(r) : kind == Kind.X8 ? X8(r) : Ascii(r);

        /// <summary>
        /// The length field at header bytes 2 and 3 gives the body size; the body's first byte is
        /// skipped, and then come the command, device code and 16-bit word address.
        /// </summary>
        byte[] Mew(BinaryReader r)
        {
            var head = r.ReadBytes(12);
            var body = new BinaryReader(new MemoryStream(r.ReadBytes(BitConverter.ToUInt16(head, 2))));
            body.ReadByte();
            int cmd = body.ReadByte(), code = body.ReadByte(), addr = body.ReadUInt16();
            // Every reply starts with 15 zero bytes; reads append the words after them, and writes
            // send the header alone.
            var reply = new byte[15];
            // Command 0x52 sets or clears one bit and logs it as code:addr.bit=on, e.g. 1:10.12=1
            // for ALARM.
            if (cmd == 0x52)
            {
                int bit = body.ReadByte(), on = body.ReadByte();
                SetBit(code, addr, bit, on != 0);
                Writes.Add($"{code}:{addr}.{bit}={on}");
                return reply;
            }
            // Word count, used both by reads (0x51) and by word writes (any other command).
            int points = body.ReadUInt16();
            if (cmd == 0x51) return reply.Concat(Mem(code).Skip(addr * 2).Take(points * 2)).ToArray();
            WriteWords(code, addr, body.ReadBytes(points * 2));
            return reply;
        }

        /// <summary>
        /// A letter's position in this string is its device code, so the text letters R and D map
        /// to 1 and 9, the same codes the binary test expects for WR and DT.
        /// </summary>
        static readonly string FpCodes = "LRYX_____DF";

        byte[] Ascii(BinaryReader r)
        {
            var sb = new StringBuilder();
            // Collects characters up to the carriage return; the terminator itself is dropped.
            for (char c; (c = (char)r.ReadByte()) != '\r';) sb.Append(c);
            // Drops the four leading header characters and the two trailing check characters,
            // leaving the command and its operands.
            var frame = sb.ToString(4, sb.Length - 6);
            var head = "%01$" + frame.Substring(0, 2);
            string data = "";
            if (frame.StartsWith("WCS"))
            {
                // WCS layout: the device letter at index 3, a three-digit word address, one hex
                // digit for the bit, then 1 or 0; so ALARM's bit 12 travels as C.
                int code = FpCodes.IndexOf(frame[3]), addr = int.Parse(frame.Substring(4, 3)), bit = Convert.ToInt32(frame.Substring(7, 1), 16);
                SetBit(code, addr, bit, frame[8] == '1');
                Writes.Add($"{code}:{addr}.{bit}={frame[8]}");
            }
            else
            {
                // RCC carries four-digit addresses after a three-letter command; RD and WD carry
                // five digits after two letters.
                var digits = frame.StartsWith("RCC") ? 4 : 5;
                var at = frame.StartsWith("RCC") ? 3 : 2;
                int code = FpCodes.IndexOf(frame[at]), addr = int.Parse(frame.Substring(at + 1, digits));
                // Operands are a start and an end address, both inclusive: 00200 to 00200 gives
                // one point.
                int points = int.Parse(frame.Substring(at + 1 + digits, digits)) - addr + 1;
                // WD writes the trailing hex pairs byte by byte from the start word. A read that
                // would run past the 65536-byte array gets the error reply instead: FAR at 40000
                // needs (40000+1)*2 = 80002 bytes.
                if (frame.StartsWith("WD"))
                {
                    var hex = frame.Substring(at + 1 + 2 * digits);
                    WriteWords(code, addr, Enumerable.Range(0, hex.Length / 2).Select(i => Convert.ToByte(hex.Substring(i * 2, 2), 16)).ToArray());
                }
                else if ((addr + points) * 2 > Mem(code).Length) return Encoding.ASCII.GetBytes("%01!61**\r");
                else data = string.Concat(Mem(code).Skip(addr * 2).Take(points * 2).Select(b => b.ToString("X2")));
            }
            return Encoding.ASCII.GetBytes(head + data + "**\r");
        }

        /// <summary>
        /// Layout: four layer bytes, the last of which gives the body length, then the body, then
        /// two trailing bytes that are read and ignored.
        /// </summary>
        byte[] X8(BinaryReader r)
        {
            var layer = r.ReadBytes(4);
            var body = new BinaryReader(new MemoryStream(r.ReadBytes(layer[3])));
            r.ReadBytes(2);
            body.ReadBytes(2);
            // The two sequence bytes are echoed back so the reply matches its request.
            var seq = body.ReadBytes(2);
            int cmd = body.ReadByte(), length = body.ReadByte();
            body.ReadByte();
            int code = body.ReadByte();
            body.ReadByte();
            int addr = body.ReadUInt16();
            body.ReadByte();
            var data = new byte[0];
            // Command 148 reads length bytes (not words) from byte 2*addr; any other command is a
            // masked write.
            if (cmd == 148) data = Mem(code).Skip(addr * 2).Take(length).ToArray();
            else
            {
                // The two mask bytes apply alternately to the low and high byte of each word, so
                // only masked bits change. ALARM's write 00-10/FF-FF touches only bit 4 of byte
                // 21, which is bit 12 of word 10.
                byte[] mask = body.ReadBytes(2), value = body.ReadBytes(length), mem = Mem(code);
                for (int i = 0; i < value.Length; i++)
                    mem[addr * 2 + i] = (byte)(mem[addr * 2 + i] & ~mask[i % 2] | value[i] & mask[i % 2]);
                Writes.Add($"{code}:{addr}={BitConverter.ToString(mask)}/{BitConverter.ToString(value)}");
            }
            // The reply swaps the two node bytes, gives 4 plus the data size as length, echoes the
            // sequence and ends with two zero bytes.
            return new byte[] { layer[1], layer[0], 0, (byte)(4 + data.Length), 2, 0 }.Concat(seq).Concat(data).Concat(new byte[2]).ToArray();
        }

        /// <summary>
        /// Bit b of word n is in byte 2n + b/8, low byte first: bit 3 of word 10 is 0x08 of byte
        /// 20, and bit 12 is 0x10 of byte 21.
        /// </summary>
        public void SetBit(int code, int addr, int bit, bool on)
        {
            var mem = Mem(code);
            if (on) mem[addr * 2 + bit / 8] |= (byte)(1 << bit % 8);
            else mem[addr * 2 + bit / 8] &= (byte)~(1 << bit % 8);
        }

        /// <summary>
        /// Copies the bytes as sent, so word values keep the wire's little-endian order, and logs
        /// them as code:addr=hex bytes.
        /// </summary>
        void WriteWords(int code, int addr, byte[] bs)
        {
            Array.Copy(bs, 0, Mem(code), addr * 2, bs.Length);
            Writes.Add($"{code}:{addr}={BitConverter.ToString(bs)}");
        }
    }

    public class PlcFamilyTests
    {
        /// <summary>
        /// Connects mgr to the stand-in with the bit tags RUN and ALARM of bits and the word tag
        /// SPEED (word 200) of words, and runs the family's jobs: change events, writes by tag name
        /// seen by the PLC, a wait that times out and a reset link reported and made again.
        /// </summary>
        internal static void RunFamily(FpcManager mgr, FpcConfig config, LoopbackPlc plc, Group bits, Group words,
            Action setRun, Action<byte[]> setSpeed, string alarmWrite, string speedWrite)
        {
            // Address, port and monitor interval are set before Connect; the 50 ms interval makes
            // memory changes show up well within Next's 10 s wait.
            config.IpAddress = "127.0.0.1";
            config.Port = plc.Port;
            config.MonitorInterval = 50;
            // SPEED is one word at address 200, which sits at bytes 400 and 401 of the responder's
            // memory; setSpeed writes there.
            words.AddWordBlock("SPEED", 200, 1, "N", true);
            mgr.AddGroup(bits);
            mgr.AddGroup(words);

            var events = new BlockingCollection<string>();
            mgr.OnConnect += id => events.Add("connect " + id);
            mgr.OnDisconnect += id => events.Add("disconnect " + id);
            mgr.OnBitChanged += b => events.Add($"{b.Name}={b.IsBitOn}");
            mgr.OnWordChanged += w => events.Add($"{w.Name}={w.Value}");
            // Takes events until one starts with prefix, discarding the others; if no event
            // arrives for 10 s it returns none, so the assertion that follows fails instead of
            // hanging.
            string Next(string prefix)
            {
                while (events.TryTake(out var e, 10000)) if (e.StartsWith(prefix)) return e;
                return "none";
            }
            mgr.Connect();
            // Right after the connect event, RUN and SPEED are expected with the values read from
            // still-zeroed memory.
            Assert.Equal("connect " + config.Id, Next("connect"));
            Assert.Equal("RUN=False", Next("RUN"));
            Assert.Equal("SPEED=0", Next("SPEED"));

            setRun();
            Assert.Equal("RUN=True", Next("RUN"));
            // 0xD2, 0x04 little-endian is 0x04D2 = 1234.
            setSpeed(new byte[] { 0xD2, 0x04 });
            Assert.Equal("SPEED=1234", Next("SPEED"));

            mgr.WriteBit("ALARM", true);
            // Writes.Take blocks until the responder logs a write; the first logged write must be
            // ALARM's, in the family's own log format.
            Assert.Equal(alarmWrite, plc.Writes.Take());
            Assert.Equal("ALARM=True", Next("ALARM"));
            mgr.WriteWord("SPEED", "77");
            // 77 is 0x4D, so every family expects the bytes 4D-00 at word 200.
            Assert.Equal(speedWrite, plc.Writes.Take());

            // RUN stays true, so waiting for it to become false ends on the 300 ms timeout and
            // returns false.
            Assert.False(mgr.WaitChgBit(TimeSpan.FromMilliseconds(300), "RUN", false));

            // Resetting the link must produce a disconnect event and then, because Serve accepts
            // the next client, a new connect.
            plc.Drop();
            Assert.Equal("disconnect " + config.Id, Next("disconnect"));
            Assert.Equal("connect " + config.Id, Next("connect"));
            mgr.Disconnect();
        }

        [Fact]
        public void KncManagerSpeaksThreeEWithKeyenceDevices()
        {
            using (var plc = new MelsecResponder())
            {
                var bits = new KncGroup { Name = "bits", Device = KncDevice.MR };
                bits.AddBitBlock(new KncBitBlock { Name = "RUN", Address = 100 });
                bits.AddBitBlock(new KncBitBlock { Name = "ALARM", Address = 103 });
                var mgr = new KncManager();
                // MR bits and DM words land under codes 0x90 and 0xA8: RUN at byte 100 with one
                // byte per point, SPEED at byte 400. ALARM's write is one packed byte 10, its
                // single point in the high nibble.
                RunFamily(mgr, mgr.Config, plc, bits, new KncGroup { Name = "words", Device = KncDevice.DM },
                    () => plc.Mem(0x90)[100] = 1, bs => bs.CopyTo(plc.Mem(0xA8), 400), "90:103=10", "A8:200=4D-00");
            }
        }

        /// <summary>
        /// RUN and ALARM are bits 3 and 12 of the same word 10, so ALARM's write must leave RUN
        /// untouched.
        /// </summary>
        static MewGroup MewBits()
        {
            var bits = new MewGroup { Name = "bits", IsBit = true, Device = MewDevice.WR };
            bits.AddBitBlock(new MewBitBlock { Name = "RUN", Address = 10, BitIndex = 3 });
            bits.AddBitBlock(new MewBitBlock { Name = "ALARM", Address = 10, BitIndex = 12 });
            return bits;
        }

        [Fact]
        public void MewManagerSpeaksEtLanBinary()
        {
            using (var plc = new WordPlc(WordPlc.Kind.Mew))
            {
                var mgr = new MewManager();
                // In this responder WR is device code 1 and DT is 9; the ALARM write arrives as a
                // single-bit command.
                RunFamily(mgr, mgr.Config, plc, MewBits(), new MewGroup { Name = "words", Device = MewDevice.DT },
                    () => plc.SetBit(1, 10, 3, true), bs => bs.CopyTo(plc.Mem(9), 400), "1:10.12=1", "9:200=4D-00");
            }
        }

        [Fact]
        public void FpManagerSpeaksMewtocolText()
        {
            using (var plc = new WordPlc(WordPlc.Kind.MewAscii))
            {
                var mgr = new FpManager();
                // Same expectations as the binary test, because the text path maps its device
                // letters to the same codes through FpCodes.
                RunFamily(mgr, mgr.Config, plc, MewBits(), new MewGroup { Name = "words", Device = MewDevice.DT },
                    () => plc.SetBit(1, 10, 3, true), bs => bs.CopyTo(plc.Mem(9), 400), "1:10.12=1", "9:200=4D-00");
            }
        }

        [Fact]
        public void FpManagerReadsOnAfterAnErrorReply()
        {
            using (var plc = new WordPlc(WordPlc.Kind.MewAscii))
            {
                var mgr = new FpManager();
                mgr.Config.IpAddress = "127.0.0.1";
                mgr.Config.Port = plc.Port;
                mgr.Config.MonitorInterval = 50;
                var words = new MewGroup { Name = "words", Device = MewDevice.DT };
                words.AddWordBlock("SPEED", 200, 1, "N", true);
                var beyond = new MewGroup { Name = "beyond", Device = MewDevice.DT };
                // Word 40000 lies past the end of the responder's memory, so every read of this
                // group gets the error reply.
                beyond.AddWordBlock("FAR", 40000, 1, "N", true);
                mgr.AddGroup(words);
                mgr.AddGroup(beyond);
                var speeds = new BlockingCollection<string>();
                mgr.OnWordChanged += w => { if (w.Name == "SPEED") speeds.Add(w.Value); };
                mgr.Connect();
                Assert.True(speeds.TryTake(out var first, 10000));
                Assert.Equal("0", first);
                // SPEED still reporting 1234 after error replies shows that polling of the other
                // group went on.
                new byte[] { 0xD2, 0x04 }.CopyTo(plc.Mem(9), 400);
                Assert.True(speeds.TryTake(out var next, 10000));
                Assert.Equal("1234", next);
                mgr.Disconnect();
            }
        }

        [Fact]
        public void X8ManagerSpeaksItsDataLayer()
        {
            using (var plc = new WordPlc(WordPlc.Kind.X8))
            {
                var bits = new X8Group { Name = "bits", IsBit = true, Device = X8Device.Y };
                bits.AddBitBlock(new X8BitBlock { Name = "RUN", Address = 10, BitIndex = 3 });
                bits.AddBitBlock(new X8BitBlock { Name = "ALARM", Address = 10, BitIndex = 12 });
                var mgr = new X8Manager();
                // 139 and 137 are the device codes these frames carry for Y and N; each write is
                // logged as mask/value, so the word write sends mask FF-FF over all 16 bits.
                RunFamily(mgr, mgr.Config, plc, bits, new X8Group { Name = "words", Device = X8Device.N },
                    () => plc.SetBit(139, 10, 3, true), bs => bs.CopyTo(plc.Mem(137), 400), "139:10=00-10/FF-FF", "137:200=FF-FF/4D-00");
            }
        }
    }
}

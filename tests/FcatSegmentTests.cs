using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Xunit;

namespace Dalravik.Tests
{
    /// <summary>
    /// 002_FCAT started as a program (dev mode, a copy of its build with its own card name and a free
    /// PortNo) against the EtherCAT segment stand-in (stubs/ecatseg/run-segment.sh) on a veth pair of
    /// its own. Needs root, iproute2, python3 and libpcap0.8.
    /// </summary>
    public sealed class FcatLine : IDisposable
    {
        // Card, peer and namespace named after the port: other runs may hold segments of their own.
        readonly string Lan, Peer, Ns, _slaves;
        static readonly string Root = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../.."));
        Process _seg;
        readonly Process _fcat;
        readonly string _dir;
        public readonly int Port;

        public FcatLine() : this("hub,y,x,io,drive", "Forwards", "M100,M110,1,50:M120,M130,2,50") { }

        /// <summary>A line of the stand-in's nodes; settings are FCAT.exe.config keys and values in pairs.</summary>
        internal FcatLine(string slaves, params string[] settings)
        {
            _slaves = slaves;
            Port = Loopback.FreePort();
            Lan = "fct" + Port; Peer = Lan + "p"; Ns = Lan + "ns";
            Sh("down");
            StartSegment();
            _dir = Path.Combine(Path.GetTempPath(), "fcat-" + Port);
            var bin = Path.Combine(Root, "002_FCAT/bin/Debug/net48");
            Directory.CreateDirectory(_dir);
            foreach (var f in Directory.GetFiles(bin)) File.Copy(f, Path.Combine(_dir, Path.GetFileName(f)), true);
            var cfg = Path.Combine(_dir, "FCAT.exe.config");
            var text = File.ReadAllText(cfg)
                .Replace("key=\"LanName\" value=\"FCAT\"", $"key=\"LanName\" value=\"{Lan}\"")
                .Replace("key=\"PortNo\" value=\"12004\"", $"key=\"PortNo\" value=\"{Port}\"");
            for (var i = 0; i < settings.Length; i += 2)
                text = Regex.Replace(text, $"(key=\"{settings[i]}\" value=\")[^\"]*", "${1}" + settings[i + 1]);
            File.WriteAllText(cfg, text);
            for (var i = 0; i < 50 && !Directory.Exists("/sys/class/net/" + Lan); i++) Thread.Sleep(100);
            _fcat = Start("mono", "FCAT.exe", _dir);
            if (InOp(40)) return;
            Dispose();
            throw new TimeoutException("FCAT did not boot the segment to OP");
        }

        /// <summary>Booted and cycling: every node in OP and the inputs read with a working counter.</summary>
        public bool InOp(int seconds)
        {
            var until = DateTime.Now.AddSeconds(seconds);
            while (DateTime.Now < until)
            {
                try
                {
                    if (Enumerable.Range(0, _slaves.Split(',').Length).All(n => Udp(0x21, 0, BitConverter.GetBytes((ushort)n))[0] == 8)
                        && Read(11, 1)[0] > 0) return true;
                }
                catch (SocketException) { }
                catch (IndexOutOfRangeException) { }
                Thread.Sleep(500);
            }
            return false;
        }

        public void StartSegment() => _seg = Start("sh", $"\"{Path.Combine(Root, "stubs/ecatseg/run-segment.sh")}\" {_slaves}", Root);

        /// <summary>Ends the stand-in (the shell execs into the netns and python3); the pair stays.</summary>
        public void StopSegment()
        {
            if (!_seg.HasExited) _seg.Kill();
            _seg.WaitForExit(5000);
        }

        Process Start(string exe, string args, string dir)
        {
            var psi = new ProcessStartInfo(exe, args)
            {
                UseShellExecute = false, WorkingDirectory = dir,
                RedirectStandardOutput = true, RedirectStandardError = true, RedirectStandardInput = true,
            };
            psi.EnvironmentVariables["LAN"] = Lan;
            psi.EnvironmentVariables["PEER"] = Peer;
            psi.EnvironmentVariables["NS"] = Ns;
            var p = Process.Start(psi);
            p.OutputDataReceived += (s, e) => { };
            p.ErrorDataReceived += (s, e) => { };
            p.BeginOutputReadLine();
            p.BeginErrorReadLine();
            return p;
        }

        void Sh(string arg)
        {
            using (var p = Start("sh", $"\"{Path.Combine(Root, "stubs/ecatseg/run-segment.sh")}\" {arg}", Root))
                p.WaitForExit(10000);
        }

        /// <summary>One UDP command to FCAT: int32 length, command, sub-command, payload.</summary>
        public byte[] Udp(byte cmd, byte sub, byte[] payload, int lengthSkew = 0)
        {
            using (var u = new UdpClient())
            {
                u.Client.ReceiveTimeout = 3000;
                var req = BitConverter.GetBytes(2 + payload.Length + lengthSkew).Concat(new[] { cmd, sub }).Concat(payload).ToArray();
                u.Send(req, req.Length, new IPEndPoint(IPAddress.Loopback, Port));
                var from = new IPEndPoint(IPAddress.Any, 0);
                return u.Receive(ref from);
            }
        }

        /// <summary>CatRead of words of a device (X 1, Y 2, M 11).</summary>
        public byte[] Read(byte dev, int word, int count = 1)
            => Udp(0x0B, 0, new[] { dev }.Concat(BitConverter.GetBytes(word)).Concat(BitConverter.GetBytes(count)).ToArray());

        /// <summary>CatWrite bit (sub 1) of a Y word; bit n of a drive's first word is command n.</summary>
        public byte[] Bit(int word, byte bit, bool on)
            => Udp(0x0C, 1, new byte[] { 0, 0, 2 }.Concat(BitConverter.GetBytes(word)).Concat(new byte[] { bit, (byte)(on ? 1 : 0) }).ToArray());

        /// <summary>CatWrite block (sub 2) of a device (Y 2, M 11).</summary>
        public byte[] Write(byte dev, int word, byte[] bytes)
            => Udp(0x0C, 2, new byte[] { 0, 0, dev }.Concat(BitConverter.GetBytes(word)).Concat(bytes).ToArray());

        /// <summary>Mbx_Get of the drive (node 4): 4 bytes LE.</summary>
        public int Sdo(ushort index, byte sub)
            => BitConverter.ToInt32(Udp(0x10, 0, BitConverter.GetBytes((ushort)4).Concat(BitConverter.GetBytes(index)).Concat(new[] { sub }).ToArray()), 0);

        /// <summary>FCAT's log LOG/&lt;LanName&gt;&lt;suffix&gt;.log so far.</summary>
        public string Log(string suffix) => File.ReadAllText(Path.Combine(_dir, "LOG", Lan.ToUpper() + suffix + ".log"));

        /// <summary>Text of a base64(gzip) answer.</summary>
        public static string Unzip(byte[] answer)
        {
            var zipped = Convert.FromBase64String(Encoding.ASCII.GetString(answer));
            using (var z = new StreamReader(new GZipStream(new MemoryStream(zipped), CompressionMode.Decompress)))
                return z.ReadToEnd();
        }

        public void Dispose()
        {
            foreach (var p in new[] { _fcat, _seg })
            {
                if (p == null) continue;
                try { if (!p.HasExited) p.Kill(); p.WaitForExit(5000); } catch (InvalidOperationException) { }
            }
            Sh("down");
            try { if (_dir != null) Directory.Delete(_dir, true); } catch (IOException) { }
        }
    }

    [CollectionDefinition("fcat")]
    public class FcatCollection : ICollectionFixture<FcatLine> { }

    [Collection("fcat")]
    public class FcatSegmentTests
    {
        readonly FcatLine _line;
        public FcatSegmentTests(FcatLine line) { _line = line; }

        static T Until<T>(Func<T> read, Func<T, bool> done, int millis = 3000)
        {
            var until = DateTime.Now.AddMilliseconds(millis);
            T v;
            while (!done(v = read()) && DateTime.Now < until) Thread.Sleep(50);
            return v;
        }

        [Fact]
        public void AWordWrittenToYComesBackInXThroughTheIoNodes()
        {
            // CatWrite block (sub 2): slave u16, device, word int32, bytes. Node 1 outputs are wired
            // to node 2 inputs; node 3 reads back its own outputs.
            Assert.Equal(new byte[] { 1 }, _line.Udp(0x0C, 2, new byte[] { 0, 0, 2 }.Concat(BitConverter.GetBytes(20)).Concat(new byte[] { 0x34, 0x12 }).ToArray()));
            Assert.Equal(new byte[] { 1 }, _line.Udp(0x0C, 2, new byte[] { 0, 0, 2 }.Concat(BitConverter.GetBytes(60)).Concat(new byte[] { 0xEF, 0xBE }).ToArray()));
            Assert.Equal(new byte[] { 0x34, 0x12 }, Until(() => _line.Read(1, 40), b => b[1] == 0x12));
            Assert.Equal(new byte[] { 0xEF, 0xBE }, Until(() => _line.Read(1, 60), b => b[1] == 0xBE));
        }

        [Fact]
        public void ServoOnBringsTheDriveToOperationEnabled()
        {
            // Drive at HybridNo 4: bit 8 of Y word 80 is the servo-on command; X word 80 is 6041.
            Func<byte[]> bit8 = () => _line.Udp(0x0C, 1, new byte[] { 0, 0, 2 }.Concat(BitConverter.GetBytes(80)).Concat(new byte[] { 8, 1 }).ToArray());
            Assert.Equal(new byte[] { 1 }, bit8());
            var sw = Until(() => _line.Read(1, 80), b => (b[0] & 0x6F) == 0x27, 5000);
            Assert.Equal(0x27, sw[0] & 0x6F);
        }

        [Fact]
        public void AnSdoWrittenReadsBack()
        {
            // Mbx_Set: slave u16, index u16, sub, int32; Mbx_Get: slave, index, sub -> 4 bytes.
            Assert.Equal(new byte[] { 1 }, _line.Udp(0x0F, 0, new byte[] { 4, 0, 0x98, 0x60, 0 }.Concat(BitConverter.GetBytes(17)).ToArray()));
            Assert.Equal(17, BitConverter.ToInt32(_line.Udp(0x10, 0, new byte[] { 4, 0, 0x98, 0x60, 0 }), 0));
        }

        [Fact]
        public void TheNodeListNamesEveryNodeWithItsKindAndNumber()
        {
            var zipped = Convert.FromBase64String(Encoding.ASCII.GetString(_line.Udp(0x1F, 0, new byte[0])));
            using (var z = new StreamReader(new GZipStream(new MemoryStream(zipped), CompressionMode.Decompress)))
                Assert.Equal("005HEK1100 (0)\nIEL2xx2 2Out (1)\nIEL1xx2 2In (2)\nID16 2Out2In (3)\nMServo 402 (4)\n".Replace("\n", Environment.NewLine), z.ReadToEnd());
        }

        [Fact]
        public void AJogMovesTheDriveUntilItIsReleased()
        {
            // Y word 80 bits: 8 servo on, 9 jog +. X words 83-84 are 6064 (actual position).
            Func<byte, bool, byte[]> bit = (b, on) => _line.Udp(0x0C, 1, new byte[] { 0, 0, 2 }.Concat(BitConverter.GetBytes(80)).Concat(new byte[] { b, (byte)(on ? 1 : 0) }).ToArray());
            Func<int> pos = () => BitConverter.ToInt32(_line.Read(1, 83, 2), 0);
            bit(8, true);
            Assert.Equal(0x27, Until(() => _line.Read(1, 80)[0] & 0x6F, sw => sw == 0x27, 5000));
            var start = pos();
            bit(9, true);
            Assert.True(Until(pos, p => p > start + 100000) > start + 100000);
            Assert.Equal(0, _line.Read(1, 80)[1] & 0x04);        // 6041 bit 10: target not reached
            bit(9, false);
            Assert.Equal(0x04, Until(() => _line.Read(1, 80)[1] & 0x04, b => b != 0));
            var stopped = pos();
            Thread.Sleep(200);
            Assert.Equal(stopped, pos());
        }

        [Fact]
        public void AnUnknownUdpCommandGetsNoAnswer()
        {
            Assert.Throws<SocketException>(() => _line.Udp(0x7E, 0, new byte[] { 1, 2 }));
            Assert.Equal(2, _line.Read(1, 0).Length);
        }

        [Fact]
        public void AUdpCommandWithAWrongLengthGetsNoAnswer()
        {
            Assert.Throws<SocketException>(() => _line.Udp(0x0B, 0, new byte[] { 1, 0, 0, 0, 0, 1, 0, 0, 0 }, 1));
            Assert.Equal(2, _line.Read(1, 0).Length);
        }

        [Fact]
        public void ATcpClientWritesYAndReadsXButCannotWriteX()
        {
            using (var c = new TcpClient("127.0.0.1", _line.Port))
            {
                var s = c.GetStream();
                s.ReadTimeout = 3000;
                Action<byte, byte, byte[]> send = (cmd, sub, payload) =>
                {
                    var req = BitConverter.GetBytes(2 + payload.Length).Concat(new[] { cmd, sub }).Concat(payload).ToArray();
                    s.Write(req, 0, req.Length);
                };
                Func<int, byte[]> readX = word =>
                {
                    send(0x0B, 0, new byte[] { 1 }.Concat(BitConverter.GetBytes(word)).Concat(BitConverter.GetBytes(1)).ToArray());
                    var b = new byte[2];
                    for (var n = 0; n < 2; ) n += s.Read(b, n, 2 - n);
                    return b;
                };
                // CatWrite block: slave u16, device (Y 2, X 1), word int32, bytes; no answer on TCP.
                send(0x0C, 2, new byte[] { 0, 0, 2 }.Concat(BitConverter.GetBytes(60)).Concat(new byte[] { 0x22, 0x11 }).ToArray());
                Assert.Equal(new byte[] { 0x22, 0x11 }, Until(() => readX(60), b => b[1] == 0x11));
                send(0x0C, 2, new byte[] { 0, 0, 1 }.Concat(BitConverter.GetBytes(1000)).Concat(new byte[] { 0x5A, 0x5A }).ToArray());
                Assert.Equal(new byte[2], readX(1000));
            }
        }

        [Fact]
        public void ATcpRequestWithALengthOutOfRangeClosesTheConnection()
        {
            using (var c = new TcpClient("127.0.0.1", _line.Port))
            {
                var s = c.GetStream();
                s.ReadTimeout = 3000;
                s.Write(BitConverter.GetBytes(0), 0, 4);
                Assert.Equal(0, s.Read(new byte[2], 0, 2));
            }
        }

        // The drive is node 4: Y word 80 takes the command bits, Y words 83-84 are 607A (target);
        // X word 80 is 6041, X words 83-84 are 6064 (actual position).
        int Pos() => BitConverter.ToInt32(_line.Read(1, 83, 2), 0);
        int Status() => BitConverter.ToUInt16(_line.Read(1, 80), 0);
        void ServoOn()
        {
            _line.Bit(80, 8, true);
            Assert.Equal(0x27, Until(() => Status() & 0x6F, sw => sw == 0x27, 5000));
        }

        [Fact]
        public void AMoveTakesTheDriveToTheTarget()
        {
            ServoOn();
            var target = Pos() + 50000;
            _line.Write(2, 83, BitConverter.GetBytes(target));
            _line.Bit(80, 0, true);
            Assert.Equal(target, Until(Pos, p => p == target, 5000));
            Assert.Equal(0x400, Until(Status, sw => (sw & 0x400) != 0) & 0x400);   // target reached
        }

        [Fact]
        public void AStopHaltsAMoveAndContinueFinishesIt()
        {
            ServoOn();
            var start = Pos();
            var target = start + 1000000;
            _line.Write(2, 83, BitConverter.GetBytes(target));
            _line.Bit(80, 0, true);
            Until(Pos, p => p > start + 10000);
            _line.Bit(80, 2, true);                              // MoveStop: halt
            Until(Status, sw => (sw & 0x400) != 0);
            var halted = Pos();
            Thread.Sleep(200);
            Assert.Equal(halted, Pos());
            Assert.True(halted < target);
            _line.Bit(80, 5, true);                              // Continue: halt off
            Assert.Equal(target, Until(Pos, p => p == target, 10000));
        }

        [Fact]
        public void HomingSetsThePositionToTheHomeOffset()
        {
            Assert.Equal(new byte[] { 1 }, _line.Udp(0x0F, 0, new byte[] { 4, 0, 0x7C, 0x60, 0 }.Concat(BitConverter.GetBytes(4321)).ToArray()));
            ServoOn();
            _line.Bit(80, 3, true);
            Assert.Equal(4321, Until(Pos, p => p == 4321));
        }

        [Fact]
        public void AFaultResetClearsAFault()
        {
            // A target past the software position limit (607D:2 = 2^30) faults the drive (603F 0x8612).
            ServoOn();
            _line.Write(2, 83, BitConverter.GetBytes((1 << 30) + 1));
            _line.Bit(80, 0, true);
            Assert.Equal(0x08, Until(Status, sw => (sw & 0x4F) == 0x08) & 0x4F);
            Assert.Equal(0x8612, _line.Sdo(0x603F, 0));
            _line.Bit(80, 4, true);
            Assert.Equal(0x40, Until(Status, sw => (sw & 0x4F) == 0x40) & 0x4F);   // switch on disabled
            Assert.Equal(0, _line.Sdo(0x603F, 0));
        }

        [Fact]
        public void StoreAndRestoreParametersAreAnswered()
        {
            // sdo_eprom: slave u16, action (1 restore defaults, 2 store), type (1 all) -> 0x1010/0x1011 sub 1.
            Assert.Equal(new byte[] { 1 }, _line.Udp(0x0F, 0, new byte[] { 4, 0, 0x99, 0x60, 2 }.Concat(BitConverter.GetBytes(777)).ToArray()));
            Assert.Equal(new byte[] { 1 }, _line.Udp(0x02, 0, new byte[] { 4, 0, 2, 1 }));
            Assert.Equal(new byte[] { 1 }, _line.Udp(0x02, 0, new byte[] { 4, 0, 1, 1 }));
            Assert.Equal(1000, _line.Sdo(0x6099, 2));
        }

        [Fact]
        public void ANodeChangesStateOnRequest()
        {
            // CatState: slave u16, AL state; Status: slave u16 -> AL state.
            Assert.Equal(new byte[] { 1 }, _line.Udp(0x01, 0, new byte[] { 1, 0, 2 }));
            Assert.Equal(2, Until(() => _line.Udp(0x21, 0, new byte[] { 1, 0 })[0], s => s == 2));
            Assert.Equal(new byte[] { 1 }, _line.Udp(0x01, 0, new byte[] { 1, 0, 8 }));
            Assert.Equal(8, Until(() => _line.Udp(0x21, 0, new byte[] { 1, 0 })[0], s => s == 8));
        }

        [Fact]
        public void TheNodeDetailListsTheDrivesPdos()
        {
            Assert.Equal("6040,60FE,607A,6081,6083,6084,60FF,6060#6041,60FD,6064,606C,6077,6061",
                FcatLine.Unzip(_line.Udp(0x20, 0, new byte[] { 4, 0 })));
        }

        [Fact]
        public void DiagnosticsShowTheLinkCountersUntilReset()
        {
            // Every stand-in node starts with one lost link on port 0 (ESC 0x0310).
            Func<string> diag = () => FcatLine.Unzip(_line.Udp(0x15, 0, new byte[0]));
            Assert.Contains("|  1,  0,  0,  0 ", diag());
            Assert.Equal(new byte[] { 1 }, _line.Udp(0x16, 0, new byte[0]));
            var rows = diag().Split(new[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries);
            Assert.Equal(6, rows.Length);
            Assert.DoesNotContain(rows.Skip(1), r => r.Contains("  1,"));
        }

        [Fact]
        public void AForwardRuleCopiesAndScalesAWordEachCycle()
        {
            // Forwards "M100,M110,1,50": M word 100 to M word 110 at 50 %.
            Assert.Equal(new byte[] { 1 }, _line.Write(11, 100, BitConverter.GetBytes((short)-300)));
            Assert.Equal(-150, Until(() => BitConverter.ToInt16(_line.Read(11, 110), 0), v => v == -150));
            // "M120,M130,2,50": a two-word value such as an encoder position, scaled without overflow.
            Assert.Equal(new byte[] { 1 }, _line.Write(11, 120, BitConverter.GetBytes(100000000)));
            Assert.Equal(50000000, Until(() => BitConverter.ToInt32(_line.Read(11, 130, 2), 0), v => v == 50000000));
        }

        [Fact]
        public void TheLineIsReinitialisedAfterTheSegmentDrops()
        {
            // M word 1 is the cycle's input working counter; FCAT zeroes it when it finds no slave.
            _line.StopSegment();
            Assert.Equal(0, Until(() => _line.Read(11, 1)[0], w => w == 0, 20000));
            _line.StartSegment();
            Assert.True(_line.InOp(40));
            Assert.Equal(new byte[] { 1 }, _line.Udp(0x0C, 2, new byte[] { 0, 0, 2 }.Concat(BitConverter.GetBytes(60)).Concat(new byte[] { 0x78, 0x56 }).ToArray()));
            Assert.Equal(new byte[] { 0x78, 0x56 }, Until(() => _line.Read(1, 60), b => b[1] == 0x56));
        }
    }

    /// <summary>
    /// FCAT's EoE bridge (EoeType 1) on a hub and the stand-in's EoE node (node 1). The nodes' net
    /// (EoeIP) is one of the loopback's, which this machine takes as its own.
    /// </summary>
    public class FcatEoeBridgeTests
    {
        [Fact]
        public void DatagramsToTheEoeNodeAreAnsweredAndOneOutsideItsNetIsDropped()
        {
            var eoePort = Loopback.FreePort();
            using (var line = new FcatLine("hub,eoe", "EoeType", "1", "EoeIP", "127.100.100.0", "EoePort", eoePort.ToString()))
            using (var u = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0)))
            {
                u.Client.ReceiveTimeout = 5000;
                var node = new IPEndPoint(IPAddress.Parse("127.100.100.1"), eoePort);
                var from = new IPEndPoint(IPAddress.Any, 0);
                foreach (var text in new[] { "ping", "a second datagram, longer than the first" })
                {
                    u.Send(Encoding.ASCII.GetBytes(text), text.Length, node);
                    Assert.Equal(text, Encoding.ASCII.GetString(u.Receive(ref from)));
                    Assert.Equal(node, from);
                }
                // Outside the net: no answer, no line in the EoE log; nor does the bridge log an
                // exception while nothing comes. The bridge logs each answer just after it sends it.
                Assert.True(SpinWait.SpinUntil(() => line.Log("-EOE").Split(new[] { "<<<<" }, StringSplitOptions.None).Length == 3, 5000));
                string eoeLog = line.Log("-EOE"), log = line.Log("");
                u.Client.ReceiveTimeout = 2000;
                u.Send(new byte[] { 1, 2, 3 }, 3, new IPEndPoint(IPAddress.Loopback, eoePort));
                Assert.Throws<SocketException>(() => u.Receive(ref from));
                Assert.Equal(eoeLog, line.Log("-EOE"));
                Assert.DoesNotContain("Exception", line.Log("").Substring(log.Length));
            }
        }
    }
}

using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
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
        const string Lan = "fcatt", Peer = "fcattp", Ns = "fcattest";
        static readonly string Root = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../.."));
        readonly Process _seg, _fcat;
        readonly string _dir;
        public readonly int Port;

        public FcatLine()
        {
            Port = FreePort();
            Sh("down");
            _seg = Start("sh", $"\"{Path.Combine(Root, "stubs/ecatseg/run-segment.sh")}\"", Root);
            _dir = Path.Combine(Path.GetTempPath(), "fcat-" + Port);
            var bin = Path.Combine(Root, "002_FCAT/bin/Debug/net48");
            Directory.CreateDirectory(_dir);
            foreach (var f in Directory.GetFiles(bin)) File.Copy(f, Path.Combine(_dir, Path.GetFileName(f)), true);
            var cfg = Path.Combine(_dir, "FCAT.exe.config");
            File.WriteAllText(cfg, File.ReadAllText(cfg)
                .Replace("key=\"LanName\" value=\"FCAT\"", $"key=\"LanName\" value=\"{Lan}\"")
                .Replace("key=\"PortNo\" value=\"12004\"", $"key=\"PortNo\" value=\"{Port}\""));
            for (var i = 0; i < 50 && !Directory.Exists("/sys/class/net/" + Lan); i++) Thread.Sleep(100);
            _fcat = Start("mono", "FCAT.exe", _dir);
            // Booted and cycling: every node in OP and the inputs read with a working counter.
            var until = DateTime.Now.AddSeconds(40);
            while (DateTime.Now < until)
            {
                try
                {
                    if (Enumerable.Range(0, 5).All(n => Udp(0x21, 0, BitConverter.GetBytes((ushort)n))[0] == 8)
                        && Read(11, 1)[0] > 0) return;
                }
                catch (SocketException) { }
                catch (IndexOutOfRangeException) { }
                Thread.Sleep(500);
            }
            Dispose();
            throw new TimeoutException("FCAT did not boot the segment to OP");
        }

        static int FreePort()
        {
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            var p = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return p;
        }

        static Process Start(string exe, string args, string dir)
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

        static void Sh(string arg)
        {
            using (var p = Start("sh", $"\"{Path.Combine(Root, "stubs/ecatseg/run-segment.sh")}\" {arg}", Root))
                p.WaitForExit(10000);
        }

        /// <summary>One UDP command to FCAT: int32 length, command, sub-command, payload.</summary>
        public byte[] Udp(byte cmd, byte sub, byte[] payload)
        {
            using (var u = new UdpClient())
            {
                u.Client.ReceiveTimeout = 3000;
                var req = BitConverter.GetBytes(2 + payload.Length).Concat(new[] { cmd, sub }).Concat(payload).ToArray();
                u.Send(req, req.Length, new IPEndPoint(IPAddress.Loopback, Port));
                var from = new IPEndPoint(IPAddress.Any, 0);
                return u.Receive(ref from);
            }
        }

        /// <summary>CatRead of one word of a device (X 1, Y 2, M 11).</summary>
        public byte[] Read(byte dev, int word)
            => Udp(0x0B, 0, new[] { dev }.Concat(BitConverter.GetBytes(word)).Concat(BitConverter.GetBytes(1)).ToArray());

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
    }
}

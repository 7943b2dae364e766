using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Dalravik.PLC.CAT;
using NetFCAT;
using Xunit;

namespace Dalravik.Tests
{
    /// <summary>
    /// 002_FCAT started as its README starts it, in a child process, on a veth pair of its own (as
    /// root) with no slaves, serving its process image on a free port: a copy of its build whose
    /// FCAT.exe.config names that card and port.
    /// </summary>
    public sealed class FcatProcess : IDisposable
    {
        public readonly int Port;
        readonly string lan = "fc" + Guid.NewGuid().ToString("N").Substring(0, 8);
        readonly string dir = Path.Combine(Path.GetTempPath(), "fcat-" + Guid.NewGuid().ToString("N"));
        readonly Process fcat;

        static void Run(string file, string args) => Process.Start(new ProcessStartInfo(file, args) { UseShellExecute = false }).WaitForExit();

        public FcatProcess()
        {
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            Port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            Run("/sbin/ip", $"link add {lan} type veth peer name {lan}p");
            Run("/sbin/ip", $"link set {lan} up");
            Run("/sbin/ip", $"link set {lan}p up");

            var bin = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "../../../../002_FCAT/bin/Debug/net48");
            Directory.CreateDirectory(dir);
            foreach (var f in Directory.GetFiles(bin)) File.Copy(f, Path.Combine(dir, Path.GetFileName(f)));
            var config = Path.Combine(dir, "FCAT.exe.config");
            File.WriteAllText(config, File.ReadAllText(config)
                .Replace("key=\"LanName\" value=\"FCAT\"", $"key=\"LanName\" value=\"{lan.ToUpper()}\"")
                .Replace("key=\"PortNo\" value=\"12004\"", $"key=\"PortNo\" value=\"{Port}\""));
            var psi = new ProcessStartInfo("mono", "FCAT.exe") { WorkingDirectory = dir, UseShellExecute = false, RedirectStandardOutput = true };
            psi.EnvironmentVariables["MONO_IOMAP"] = "all";
            fcat = Process.Start(psi);
            fcat.OutputDataReceived += (s, e) => { };
            fcat.BeginOutputReadLine();
            Assert.True(SpinWait.SpinUntil(() => Loopback.Listening(Port), 30000));
        }

        public void Dispose()
        {
            fcat.Kill();
            fcat.WaitForExit(5000);
            Run("/sbin/ip", $"link del {lan}");
            Directory.Delete(dir, true);
        }
    }

    public class FcatLibTests : IClassFixture<FcatProcess>
    {
        readonly FcatProcess fcat;

        public FcatLibTests(FcatProcess fcat) => this.fcat = fcat;

        [Fact]
        public void CatManagerWritesAWordAndABitOfFcatsImageAndReadsThemBack()
        {
            var words = new CatGroup { Device = CatDevice.Y, IsBit = false };
            words.AddWordBlock(new CatWordBlock { Name = "POS", Address = 41, Point = 2 });
            var bits = new CatGroup { Device = CatDevice.M, IsBit = true };
            bits.AddBitBlock(new CatBitBlock { Name = "M10.9", Address = 10, BitIndex = 9 });
            var mgr = new CatManager { IpAddress = "127.0.0.1", PortNo = fcat.Port };
            mgr.AddGroup(words);
            mgr.AddGroup(bits);
            mgr.Connect();
            try
            {
                Assert.True(SpinWait.SpinUntil(() => mgr.IsConnected, 10000));
                mgr.WriteWord("POS", 123456);
                mgr.WriteBit("M10.9", true);
                Assert.True(mgr.WaitChgWord(TimeSpan.FromSeconds(5), "POS", "123456"));
                Assert.True(mgr.WaitChgBit(TimeSpan.FromSeconds(5), "M10.9", true));
            }
            finally
            {
                mgr.Disconnect();
            }
        }

        [Fact]
        public void FormMainListsFcatsNodes()
        {
            // No slaves: FCAT answers the list "000"; an unanswered request would stop the window's
            // Load at its error box, before it is shown.
            FormMain.ipe = new IPEndPoint(IPAddress.Loopback, fcat.Port);
            FormMain form = null;
            var shown = new ManualResetEventSlim();
            var ui = new Thread(() =>
            {
                form = new FormMain();
                form.Shown += (s, e) => shown.Set();
                Application.Run(form);
            });
            ui.SetApartmentState(ApartmentState.STA);
            ui.IsBackground = true;
            ui.Start();
            Assert.True(shown.Wait(15000));
            var tree = (TreeView)typeof(FormMain).GetField("tvNodes", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form);
            Assert.Equal(0, (int)form.Invoke((Func<int>)(() => tree.Nodes.Count)));
            form.Invoke((Action)form.Close);
        }
    }
}

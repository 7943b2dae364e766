using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using FCATLib;
using NetFCAT;
using Xunit;
using static Dalravik.Tests.Ui;

namespace Dalravik.Tests
{
    /// <summary>
    /// The segment stand-in (stubs/ecatseg/run-segment.sh, its own card fc12, peer and namespace) and
    /// 002_FCAT on it, on UDP/TCP 12004, the port FcatWrap talks to; a copy of FCAT's build whose
    /// config names the card. Needs root, iproute2, python3 and libpcap0.8, and 12004 free.
    /// </summary>
    public sealed class FcatLibLine : IDisposable
    {
        const int Port = 12004;
        static readonly string Root = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../.."));
        readonly string _dir = Path.Combine(Path.GetTempPath(), "fcat-fc12");
        readonly Process _seg, _fcat;

        public FcatLibLine()
        {
            Assert.False(Loopback.Listening(Port), "something listens on 12004");
            new UdpClient(Port).Close();
            Sh("down").WaitForExit(10000);
            _seg = Sh("");
            Directory.CreateDirectory(_dir);
            foreach (var f in Directory.GetFiles(Path.Combine(Root, "002_FCAT/bin/Debug/net48")))
                File.Copy(f, Path.Combine(_dir, Path.GetFileName(f)), true);
            var cfg = Path.Combine(_dir, "FCAT.exe.config");
            File.WriteAllText(cfg, File.ReadAllText(cfg).Replace("key=\"LanName\" value=\"FCAT\"", "key=\"LanName\" value=\"fc12\""));
            Assert.True(SpinWait.SpinUntil(() => Directory.Exists("/sys/class/net/fc12"), 5000));
            _fcat = Start("mono", "FCAT.exe", _dir);
            // Booted: the drive (node 4) reports OP (8) to FCAT's state request.
            var ipe = new IPEndPoint(IPAddress.Loopback, Port);
            Assert.True(SpinWait.SpinUntil(() =>
            {
                Thread.Sleep(500);
                using (var u = new UdpClient { Client = { ReceiveTimeout = 1000 } })
                    try
                    {
                        u.Send(new byte[] { 4, 0, 0, 0, 0x21, 0, 4, 0 }, 8, ipe);
                        return u.Receive(ref ipe)[0] == 8;
                    }
                    catch (SocketException) { return false; }
            }, 40000), "FCAT did not boot the segment to OP");
        }

        static Process Start(string exe, string args, string dir)
        {
            var psi = new ProcessStartInfo(exe, args) { UseShellExecute = false, WorkingDirectory = dir, RedirectStandardOutput = true, RedirectStandardInput = true };
            psi.EnvironmentVariables["LAN"] = "fc12";
            psi.EnvironmentVariables["PEER"] = "fc12p";
            psi.EnvironmentVariables["NS"] = "fc12ns";
            psi.EnvironmentVariables["MONO_IOMAP"] = "all";
            var p = Process.Start(psi);
            p.OutputDataReceived += (s, e) => { };
            p.BeginOutputReadLine();
            return p;
        }

        static Process Sh(string arg) => Start("sh", $"\"{Path.Combine(Root, "stubs/ecatseg/run-segment.sh")}\" {arg}", Root);

        public void Dispose()
        {
            foreach (var p in new[] { _fcat, _seg })
                try { if (p != null && !p.HasExited) p.Kill(); p?.WaitForExit(5000); } catch (InvalidOperationException) { }
            Sh("down").WaitForExit(10000);
            try { Directory.Delete(_dir, true); } catch (IOException) { }
        }
    }

    [CollectionDefinition("fcatlib")]
    public class FcatLibCollection : ICollectionFixture<FcatLibLine> { }

    /// <summary>FcatWrap as a host calls it (README), against the drive at node 4 and the I/O node 3.</summary>
    [Collection("fcatlib")]
    public class FcatLibWrapTests
    {
        public FcatLibWrapTests()
        {
            FcatWrap.AxlOpen();
            Assert.True(SpinWait.SpinUntil(() => FcatWrap.IsMasterConnected, 10000));
        }

        static void ServoOn()
        {
            FcatWrap.AxmSignalServoOn(0, true);
            Assert.True(SpinWait.SpinUntil(() => FcatWrap.AxmOpEnabled(0), 5000));
        }

        [Fact]
        public void AxlOpenFindsTheDriveAndTheIoNodes()
        {
            Assert.Equal(1, FcatWrap.AxmInfoGetAxisCount());
            Assert.Equal(3, FcatWrap.AxdInfoGetModuleCount());
        }

        [Fact]
        public void AnOutputBitWrittenComesBackOnTheIoNodesInput()
        {
            FcatWrap.AxdoWriteOutportBit(0, true);
            // Y and X are polled apart: each is waited for.
            Assert.True(SpinWait.SpinUntil(() => FcatWrap.AxdoReadOutportBit(0), 5000));
            Assert.True(SpinWait.SpinUntil(() => FcatWrap.AxdiReadInportBit(0), 5000));
        }

        [Fact]
        public void ServoOnAndAMoveBringTheDriveToItsTarget()
        {
            ServoOn();
            int target = FcatWrap.AxmStatusGetActPos(0) + 50000;
            Assert.Equal("", FcatWrap.AxmMoveStartPosAbs(0, target, 5000, 20000, 20000));
            Assert.True(SpinWait.SpinUntil(() => !FcatWrap.AxmStatusReadInMotion(0), 10000));
            Assert.True(At(target));
        }

        /// <summary>A move waited for the way the README's host waits for it.</summary>
        static void MoveRel(int dist)
        {
            Assert.Equal("", FcatWrap.AxmMoveStartPosRel(0, dist, 5000, 20000, 20000));
            Assert.True(SpinWait.SpinUntil(() => !FcatWrap.AxmStatusReadInMotion(0), 10000));
        }

        /// <summary>
        /// The position, within a poll round (the status bits and the position words are read apart):
        /// far less than the stand-in takes for a 100000-count move or a homing run (100 cycles).
        /// </summary>
        static bool At(int pos) => SpinWait.SpinUntil(() => FcatWrap.AxmStatusGetActPos(0) == pos, 100);

        [Fact]
        public void ARelativeMoveAfterAVelocityMoveEndsAtItsTarget()
        {
            ServoOn();
            int start = FcatWrap.AxmStatusGetActPos(0);
            Assert.Equal("", FcatWrap.AxmMoveVel(0, 300000, 20000, 20000));
            Assert.True(SpinWait.SpinUntil(() => FcatWrap.AxmStatusReadVel(0) == 300000, 5000));
            FcatWrap.AxmMoveStop(0, 20000);
            // Stopped: the position stays put for 100 ms.
            int pos = 0;
            Assert.True(SpinWait.SpinUntil(() =>
            {
                pos = FcatWrap.AxmStatusGetActPos(0);
                Thread.Sleep(100);
                return pos == FcatWrap.AxmStatusGetActPos(0);
            }, 5000));
            Assert.NotEqual(start, pos);
            // The drive is still in velocity mode when the move is sent.
            MoveRel(100000);
            Assert.True(At(pos + 100000));
        }

        [Fact]
        public void HomeSyncReturnsWithTheDriveAtItsHomeOffset()
        {
            ServoOn();
            MoveRel(20000);
            Assert.True(FcatWrap.AxmHomeSync(0, TimeSpan.FromSeconds(5)));
            Assert.True(At(0));                                        // the stand-in's home offset 607C
        }

        [Fact]
        public void EStopStopsAMove()
        {
            ServoOn();
            int start = FcatWrap.AxmStatusGetActPos(0);
            FcatWrap.AxmMoveStartPosAbs(0, start + 100000000, 5000, 20000, 20000);
            Assert.True(SpinWait.SpinUntil(() => FcatWrap.AxmStatusGetActPos(0) != start, 5000));
            FcatWrap.AxmMoveEStop(0);
            // Stopped: the position stays put for 300 ms, long before the target (200 s away).
            Assert.True(SpinWait.SpinUntil(() =>
            {
                int pos = FcatWrap.AxmStatusGetActPos(0);
                Thread.Sleep(300);
                return pos == FcatWrap.AxmStatusGetActPos(0);
            }, 5000));
        }
    }

    /// <summary>013_NetFCAT's windows on a UI thread of their own.</summary>
    [Collection("fcatlib")]
    public class FcatLibFormTests
    {
        static T Shown<T>(Func<T> make) where T : Form
        {
            FormMain.ipe = new IPEndPoint(IPAddress.Loopback, 12004);
            return Show(make);
        }

        [Fact]
        public void FormMainListsTheSegmentsNodes()
        {
            var form = Shown(() => new FormMain());
            var tree = Field<TreeView>(form, "tvNodes");
            var nodes = (TvNode[])form.Invoke((Func<TvNode[]>)(() => tree.Nodes.Cast<TvNode>().ToArray()));
            form.Invoke((Action)form.Close);
            Assert.Equal(new[] { 0, 1, 2, 3, 4 }, nodes.Select(n => n.HybridNo));
            Assert.IsType<NodeMT>(nodes[4]);
        }

        [Fact]
        public void FormMbxWritesAnSdoAndReadsItBack()
        {
            var form = Shown(() => new FormMbx { HybridNo = 4 });
            form.Invoke((Action)(() =>
            {
                Field<NumericUpDown>(form, "numMbxId").Value = 0x6099;
                Field<NumericUpDown>(form, "numMbxSubid").Value = 2;
                Field<NumericUpDown>(form, "numMbxSet").Value = 1234;
                Field<Button>(form, "bSet").PerformClick();
            }));
            var get = Field<NumericUpDown>(form, "numMbxGet");
            Assert.True(SpinWait.SpinUntil(() => (decimal)form.Invoke((Func<decimal>)(() => get.Value)) == 1234, 5000));
            form.Invoke((Action)form.Close);
        }

        [Fact]
        public void FormChartAChartsTheVelocityOfAMovingDrive()
        {
            FcatWrap.AxlOpen();
            FcatWrap.AxmSignalServoOn(0, true);
            Assert.True(SpinWait.SpinUntil(() => FcatWrap.AxmOpEnabled(0), 5000));
            FcatWrap.AxmMoveStartPosAbs(0, FcatWrap.AxmStatusGetActPos(0) + 100000000, 5000, 20000, 20000);
            // The drive selected in the node list, then its Velocity chart started (F5's button).
            var main = Shown(() => new FormMain());
            var chart = (Form)main.Invoke((Func<Form>)(() =>
            {
                var tree = Field<TreeView>(main, "tvNodes");
                tree.SelectedNode = tree.Nodes[4];
                Field<Button>(main, "bVelocity").PerformClick();
                var f = main.OwnedForms[0];
                Field<Button>(f, "bChVw").PerformClick();
                return f;
            }));
            var points = Field<System.Windows.Forms.DataVisualization.Charting.Chart>(chart, "ch1").Series[0].Points;
            // The stand-in drive moves 1000 counts a 2 ms cycle: 500000 counts/s, 5000 at multiple 100.
            Assert.True(SpinWait.SpinUntil(() => (bool)main.Invoke((Func<bool>)(() => points.Any(p => p.YValues[0] == 5000))), 5000));
            FcatWrap.AxmMoveEStop(0);
            // Under Mono an owned window stays open when its owner closes.
            chart.Invoke((Action)chart.Close);
            main.Invoke((Action)main.Close);
        }
    }
}

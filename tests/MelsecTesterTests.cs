using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Dalravik.PLC;
using Dalravik.PLC.SLMP;
using Xunit;
using static Dalravik.Tests.Ui;
using Zaldalor.MelsecTester;

namespace Dalravik.Tests
{
    /// <summary>
    /// 011's MainForm as its Program starts it, on a definition the test writes, serving Dalravik's
    /// SlmpManager and FxManager on a free loopback port. The simulator memory is one per process,
    /// so each test keeps to addresses of its own.
    /// </summary>
    public class MelsecTesterTests
    {
        static string Mpd(int at)
        {
            var path = Path.Combine(Path.GetTempPath(), "melsec-" + Guid.NewGuid().ToString("N") + ".mpd");
            File.WriteAllText(path, $"[M/B/Signals]\nRUN={at}\nALARM={at + 3}\n[D/W/Data]\nSPEED={at}/1/N\n");
            return path;
        }

        static void Call(Form form, string handler, params object[] args)
            => form.Invoke((Action)(() => form.GetType().GetMethod(handler, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(form, args)));

        static T OnUi<T>(Form form, Func<T> f) => (T)form.Invoke(f);

        static MainForm StartForm(string mpd) => Show(() => new MainForm { MpdPath = mpd });

        /// <summary>
        /// Listen (SLMP) or Fx Binary, started from the menu on port; ready once a probe
        /// connection has come and gone.
        /// </summary>
        static void Serve(MainForm form, string menu, int port)
        {
            form.Invoke((Action)(() => form.txtTcpPort.Text = port.ToString()));
            Call(form, menu, form, EventArgs.Empty);
            Assert.True(SpinWait.SpinUntil(() => Loopback.Listening(port), 10000));
            Assert.True(SpinWait.SpinUntil(() => ConnCount(form) == "0", 10000));
        }

        static string ConnCount(MainForm form) => OnUi(form, () => Field<ToolStripStatusLabel>(form, "lblConnCnt").Text);

        static int Row(DataGridView grid, string column, string name)
            => grid.Rows.Cast<DataGridViewRow>().First(r => name.Equals(r.Cells[column].Value)).Index;

        static string Cell(MainForm form, string grid, string column, string name)
            => OnUi(form, () =>
            {
                var dgv = Field<DataGridView>(form, grid);
                return (string)dgv[column, Row(dgv, column[0] + "Name", name)].Value;
            });

        /// <summary>
        /// What a user does: the Change button of a bit, a value typed into a word.
        /// </summary>
        static void ToggleBit(MainForm form, string name)
        {
            var dgvB = Field<DataGridView>(form, "dgvB");
            Call(form, "gridBit_CellContentClick", dgvB, new DataGridViewCellEventArgs(3, OnUi(form, () => Row(dgvB, "bName", name))));
        }

        static void TypeWord(MainForm form, string name, string value)
        {
            var dgvW = Field<DataGridView>(form, "dgvW");
            form.Invoke((Action)(() => dgvW["wValue", Row(dgvW, "wName", name)].Value = value));
        }

        /// <summary>
        /// A client with the same tags as the window, its change events in order.
        /// </summary>
        static BlockingCollection<string> Client(FpcManager mgr, FpcConfig config, int port, int at)
        {
            config.Port = port;
            config.MonitorInterval = 50;
            var bits = new SlmpGroup { Name = "bits", Device = SlmpDevice.M };
            bits.AddBitBlock(new SlmpBitBlock { Name = "RUN", Address = at });
            bits.AddBitBlock(new SlmpBitBlock { Name = "ALARM", Address = at + 3 });
            var words = new SlmpGroup { Name = "words", Device = SlmpDevice.D };
            words.AddWordBlock("SPEED", at, 1, "N", true);
            mgr.AddGroup(bits);
            mgr.AddGroup(words);
            var events = new BlockingCollection<string>();
            mgr.OnBitChanged += b => events.Add($"{b.Name}={b.IsBitOn}");
            mgr.OnWordChanged += w => events.Add($"{w.Name}={w.Value}");
            mgr.Connect();
            return events;
        }

        static string Next(BlockingCollection<string> events, string expected)
        {
            while (events.TryTake(out var e, 10000)) if (e == expected) return e;
            return "none";
        }

        static void ServesClient(string menu, FpcManager mgr, FpcConfig config, int at)
        {
            var form = StartForm(Mpd(at));
            try
            {
                var port = Loopback.FreePort();
                Serve(form, menu, port);
                ToggleBit(form, "RUN");
                TypeWord(form, "SPEED", "1234");

                var events = Client(mgr, config, port, at);
                Assert.Equal("RUN=True", Next(events, "RUN=True"));
                Assert.Equal("SPEED=1234", Next(events, "SPEED=1234"));
                Assert.True(SpinWait.SpinUntil(() => ConnCount(form) == "1", 10000));

                mgr.WriteBit("ALARM", true);
                mgr.WriteWord("SPEED", "77");
                Assert.True(SpinWait.SpinUntil(() => Cell(form, "dgvB", "bValue", "ALARM") == "1" && Cell(form, "dgvW", "wValue", "SPEED") == "77", 10000));
                Assert.Equal("ON", Cell(form, "dgvB", "bChange", "ALARM"));

                mgr.Disconnect();
                Assert.True(SpinWait.SpinUntil(() => ConnCount(form) == "0", 10000));
            }
            finally
            {
                mgr.Disconnect();
                form.Invoke((Action)form.Close);
            }
        }

        [Fact]
        public void ListenServesSlmpManagerFromAndIntoTheGrids()
        {
            var mgr = new SlmpManager();
            ServesClient("toolListen_Click", mgr, mgr.Config, 1100);
        }

        [Fact]
        public void FxBinaryServesFxManagerFromAndIntoTheGrids()
        {
            var mgr = new FxManager();
            ServesClient("mnuFx_Click", mgr, mgr.Config, 1200);
        }

        [Fact]
        public void MonitorFollowsAnotherWindowListening()
        {
            var mpd = Mpd(1300);
            var plc = StartForm(mpd);
            var monitor = OnUi(plc, () => { var f = new MainForm { MpdPath = mpd }; f.Show(); return f; });
            try
            {
                var port = Loopback.FreePort();
                Serve(plc, "toolListen_Click", port);

                // Tool > Monitor opens the dialog; OK in it starts polling the listening window.
                monitor.BeginInvoke((Action)(() => Call(monitor, "toolMonitor_Click", monitor, EventArgs.Empty)));
                var dlg = Window(monitor, f => f is MonitorComm);
                dlg.Invoke((Action)(() =>
                {
                    Field<TextBox>(dlg, "txtPort").Text = port.ToString();
                    Field<TextBox>(dlg, "txtInterval").Text = "50";
                    Field<Button>(dlg, "btnOK").PerformClick();
                }));
                Assert.True(SpinWait.SpinUntil(() => OnUi(monitor, () => monitor.Text) == "Monitoring Mode 50ms", 10000));

                // Both windows share this process's memory, and the monitoring window writes each
                // word it shows back into it: the word is typed only once the first scan is shown.
                ToggleBit(plc, "ALARM");
                Assert.True(SpinWait.SpinUntil(() => Cell(monitor, "dgvB", "bValue", "ALARM") == "1", 10000));
                TypeWord(plc, "SPEED", "4321");
                Assert.True(SpinWait.SpinUntil(() => Cell(monitor, "dgvW", "wValue", "SPEED") == "4321", 10000));
            }
            finally
            {
                monitor.plc.Disconnect();
                plc.Invoke((Action)(() => { monitor.Close(); plc.Close(); }));
            }
        }

        /// <summary>
        /// A read of a device code no device has gets an error end code, and the same connection
        /// then reads D as usual: the 3E frame on Listen, the 1E frame on Fx Binary.
        /// </summary>
        [Theory]
        [InlineData("toolListen_Click")]
        [InlineData("mnuFx_Click")]
        public void UnknownDeviceIsAnsweredWithAnErrorAndTheNodeServesOn(string menu)
        {
            var form = StartForm(Mpd(1400));
            try
            {
                var port = Loopback.FreePort();
                Serve(form, menu, port);
                TypeWord(form, "SPEED", "513");
                using (var cli = new TcpClient("127.0.0.1", port))
                {
                    var s = cli.GetStream();
                    s.ReadTimeout = 10000;
                    byte[] Ask(byte[] frame, int replyLength)
                    {
                        s.Write(frame, 0, frame.Length);
                        return new BinaryReader(s).ReadBytes(replyLength);
                    }
                    if (menu == "mnuFx_Click")
                    {
                        // Read words: command, PC, timer, device number, device code, points, 0.
                        Assert.Equal(new byte[] { 0x81, 0x56 }, Ask(new byte[] { 0x01, 0xFF, 0x10, 0x00, 0x78, 0x05, 0, 0, 0x20, 0x5A, 1, 0 }, 2));
                        Assert.Equal(new byte[] { 0x81, 0, 0x01, 0x02 }, Ask(new byte[] { 0x01, 0xFF, 0x10, 0x00, 0x78, 0x05, 0, 0, 0x20, 0x44, 1, 0 }, 4));
                    }
                    else
                    {
                        // Read words: 50 00, network, PC, I/O, station, length 12, timer, 0401,
                        // subcommand 0, device number 1400, device code, 1 point.
                        byte[] Read(byte code) => new byte[] { 0x50, 0, 0, 0xFF, 0xFF, 0x03, 0, 12, 0, 0x10, 0, 0x01, 0x04, 0, 0, 0x78, 0x05, 0, code, 1, 0 };
                        var error = Ask(Read(0x01), 20);
                        Assert.Equal(new byte[] { 0xD0, 0, 0, 0xFF, 0xFF, 0x03, 0, 11, 0, 0x5B, 0xC0 }, error.Take(11));
                        Assert.Equal(new byte[] { 0xD0, 0, 0, 0xFF, 0xFF, 0x03, 0, 4, 0, 0, 0, 0x01, 0x02 }, Ask(Read(0xA8), 13));
                    }
                }
            }
            finally
            {
                form.Invoke((Action)form.Close);
            }
        }

        [Fact]
        public void BadLineInADefinitionIsShownAndTheWindowStays()
        {
            var form = StartForm(null);
            var mpd = Mpd(1500);
            File.AppendAllText(mpd, "BAD=7\n");
            try
            {
                // What File > Open does with the file chosen.
                form.BeginInvoke((Action)(() =>
                {
                    form.MpdPath = mpd;
                    form.GetType().GetMethod("LoadPlcMessageDefinition", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(form, null);
                }));
                var box = Window(form, f => f.Text == mpd);
                box.Invoke((Action)box.Close);
                // Nothing is loaded, and File > Open is still there.
                Assert.Equal(0, OnUi(form, () => Field<DataGridView>(form, "dgvB").Rows.Count));
                Assert.True(OnUi(form, () => Field<ToolStripMenuItem>(form, "mnuOpen").Enabled));
            }
            finally
            {
                form.Invoke((Action)form.Close);
            }
        }
    }
}

/*
 * Starts the form under test with a small bit and word map written to a temp file, gives it a
 * loopback port the OS just handed out and clicks its listen button, so each test gets a live
 * server in a window. The first test uses XgtManager as the client and checks both directions:
 * grid edits on the UI thread reach the client's change events, and the client's writes show up in
 * grid cells, which are polled through Invoke. The other two send a raw frame sequence or open a
 * bad map, and check that the form logs or refuses it and keeps serving.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Dalravik.Logging;
using Dalravik.PLC.XGT;
using log4net.Appender;
using Xunit;
using static Dalravik.Tests.Ui;
using Zaldalor.RalveTro;

namespace Dalravik.Tests
{
    /// <summary>
    /// 010's MainForm as its Program runs it, with a map of M bits and D and R words opened and
    /// listening on a free loopback port; Dalravik's XgtManager, or a raw FEnet client, is the client.
    /// </summary>
    public class RalveTroTests
    {
        /// <summary>
        /// Each section header names a device, a bit or word kind and a group. ALARM=100.C is the
        /// bit the first test adds with BitIndex 12, and SPEED and TEMP match that test's word
        /// blocks, so this map and the client's groups must change together.
        /// </summary>
        const string MAP = "[M/B/BITS]\nRUN=100.3\nALARM=100.C\n[D/W/WORDS]\nSPEED=200/1/N\n[R/W/RWORDS]\nTEMP=10/1/N\n";

        /// <summary>
        /// Controls belong to the thread that made them, so every grid or label read from the test
        /// thread goes through Invoke, and the boxed result is cast back to T.
        /// </summary>
        static T OnUi<T>(MainForm form, Func<T> f) => (T)form.Invoke(f);

        /// <summary>
        /// First throws when no row's Name cell equals name, so a name missing from the loaded map
        /// fails here instead of yielding a null cell.
        /// </summary>
        static DataGridViewCell Cell(MainForm form, string grid, string name)
            => OnUi(form, () => Field<DataGridView>(form, grid).Rows.Cast<DataGridViewRow>().First(r => (string)r.Cells["Name"].Value == name).Cells["Value"]);

        static MainForm Start(out int port)
        {
            var form = Show(() => new MainForm(""));
            // Binding port 0 makes the OS pick a free loopback port, and the listener is stopped
            // at once so the form can bind the same number.
            var free = new TcpListener(IPAddress.Loopback, 0);
            free.Start();
            port = ((IPEndPoint)free.LocalEndpoint).Port;
            free.Stop();
            var map = Path.GetTempFileName();
            File.WriteAllText(map, MAP);
            var p = port.ToString();
            // Open runs first so the grids hold the map's rows, and the port text is set before
            // the click that starts listening.
            form.Invoke((Action)(() =>
            {
                form.Open(map);
                Field<ToolStripTextBox>(form, "txtTcpPort").Text = p;
                Field<ToolStripButton>(form, "toolListen").PerformClick();
            }));
            return form;
        }

        [Fact]
        public void ClientReadsValuesSetByHandAndItsWritesShowInTheGrids()
        {
            var form = Start(out var port);
            var mgr = new XgtManager();
            mgr.Config.IpAddress = "127.0.0.1";
            mgr.Config.Port = port;
            mgr.Config.MonitorInterval = 50;
            // The three groups repeat MAP's names, devices, addresses and bit indexes, so each
            // block the client polls has a row in the grids.
            var bits = new XgtGroup { Name = "BITS", IsBit = true, Device = XgtDevice.M };
            bits.AddBitBlock(new XgtBitBlock { Name = "RUN", Address = 100, BitIndex = 3 });
            bits.AddBitBlock(new XgtBitBlock { Name = "ALARM", Address = 100, BitIndex = 12 });
            var words = new XgtGroup { Name = "WORDS", Device = XgtDevice.D };
            words.AddWordBlock("SPEED", 200, 1, "N", true);
            var rwords = new XgtGroup { Name = "RWORDS", Device = XgtDevice.R };
            rwords.AddWordBlock("TEMP", 10, 1, "N", true);
            mgr.AddGroup(bits);
            mgr.AddGroup(words);
            mgr.AddGroup(rwords);
            var events = new BlockingCollection<string>();
            mgr.OnBitChanged += b => events.Add($"{b.Name}={b.IsBitOn}");
            mgr.OnWordChanged += w => events.Add($"{w.Name}={w.Value}");
            // Seen drains the queue until exp arrives, waiting up to 10 seconds for each event.
            // Events that don't match are discarded, so a check only sees events raised after the
            // previous check's match.
            bool Seen(string exp)
            {
                while (events.TryTake(out var e, 10000)) if (e == exp) return true;
                return false;
            }
            try
            {
                mgr.Connect();
                // TEMP starts at 0, so this event shows the client has connected and read before
                // the connection count is checked.
                Assert.True(Seen("TEMP=0"));
                Assert.Equal("1", OnUi(form, () => Field<ToolStripStatusLabel>(form, "lblConnCnt").Text));

                // A word and a bit set in the grids (an R word: the map's R section loads).
                form.Invoke((Action)(() => Cell(form, "dgvW", "TEMP").Value = "1234"));
                Assert.True(Seen("TEMP=1234"));
                form.Invoke((Action)(() => Cell(form, "dgvB", "RUN").Value = true));
                Assert.True(Seen("RUN=True"));

                // The client's writes, a bit by bit address and a word by byte address.
                mgr.WriteBit("ALARM", true);
                // SpinUntil reads the cell again through Invoke on each poll; the bit column holds
                // a boxed bool, hence true.Equals.
                Assert.True(SpinWait.SpinUntil(() => true.Equals(OnUi(form, () => Cell(form, "dgvB", "ALARM").Value)), 10000));
                mgr.WriteWord("SPEED", "77");
                Assert.True(SpinWait.SpinUntil(() => "77".Equals(OnUi(form, () => Cell(form, "dgvW", "SPEED").Value)), 10000));
            }
            finally
            {
                // The client disconnects before the form closes, so it has stopped polling when
                // the server goes away.
                mgr.Disconnect();
                form.Invoke((Action)form.Close);
            }
        }

        [Fact]
        public void FrameForAnUnknownDeviceIsLoggedAndTheNextIsServed()
        {
            // The appender is added before the form starts, so the server's log lines about the
            // first frame are collected for the check below.
            var log = new MemoryAppender { Name = "ralvetro-memory" };
            LogUtils.Configure();
            LogUtils.AddAppender(log);
            var form = Start(out var port);
            TcpClient raw = null;
            try
            {
                // The form may not be accepting yet, so the connect is retried until it succeeds
                // or 10 seconds pass.
                Assert.True(SpinWait.SpinUntil(() => { try { raw = new TcpClient("127.0.0.1", port); return true; } catch (SocketException) { return false; } }, 10000));
                byte[] Read(string name) => new byte[20].Concat(new byte[] { 0x54, 0, 0x14, 0, 0, 0, 1, 0, 10, 0 })
                    .Concat(Encoding.ASCII.GetBytes("%" + name)).Concat(BitConverter.GetBytes((ushort)2)).ToArray();
                // Both frames go out in one write, so the server has to reject the first and still
                // serve the second from the same stream.
                var frames = Read("QB0000000").Concat(Read("DB0000400")).ToArray();
                raw.GetStream().Write(frames, 0, frames.Length);

                // Only the second frame is answered: 32 bytes with the length 12 + 2, then the word.
                raw.ReceiveTimeout = 10000;
                // ReadBytes blocks until 34 bytes arrive or the stream ends, and the receive
                // timeout makes a missing reply throw instead of hanging.
                var reply = new BinaryReader(raw.GetStream()).ReadBytes(34);
                Assert.Equal(34, reply.Length);
                Assert.Equal(14, BitConverter.ToUInt16(reply, 16));
                Assert.Contains(log.GetEvents(), e => e.RenderedMessage.Contains("Unknown Device 81"));
            }
            finally
            {
                raw?.Close();
                // Removing the appender by name keeps later tests from collecting into it.
                LogUtils.RemoveAppender(log.Name);
                form.Invoke((Action)form.Close);
            }
        }

        [Fact]
        public void MapWithABitLineWithoutItsBitIsRefusedWithItsMessageAndTheWindowServesOn()
        {
            var form = Start(out var port);
            var bad = Path.GetTempFileName();
            File.WriteAllText(bad, "[M/B/BITS]\nRUN=100\n");
            try
            {
                // Open shows a modal message box, so it is posted with BeginInvoke, because Invoke
                // would not return until the box closed. The box is then found by its caption, the
                // bad file's path.
                form.BeginInvoke((Action)(() => form.Open(bad)));
                var box = Window(form, f => f.Text == bad);
                box.Invoke((Action)box.Close);
                // The grids keep the map opened before: RUN and ALARM, SPEED and TEMP.
                Assert.Equal(4, OnUi(form, () => Field<DataGridView>(form, "dgvB").Rows.Count + Field<DataGridView>(form, "dgvW").Rows.Count));
                Assert.True(Loopback.Listening(port));
            }
            finally
            {
                form.Invoke((Action)form.Close);
            }
        }
    }
}

using Dalravik.LINQ;
using Dalravik.Logging;
using Dalravik.PLC.Model;
using Dalravik.PLC.XGT;
using Dalravik.Utils;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Windows.Forms;

namespace Zaldalor.RalveTro
{
    /// <summary>
    /// The simulator window: a listener that serves each FEnet client with its own EachTcpNode on
    /// the memories of MapUtils, and the named bits and words of a map in two grids. A value set
    /// in a grid is written to the memories; a client's write is shown in the grids.
    /// </summary>
    public class MainForm : Form
    {
        private static readonly Logger logger = Logger.GetLogger();

        readonly ToolStripTextBox txtTcpPort = new ToolStripTextBox { Text = new XgtConfig().Port.ToString() };
        readonly ToolStripButton toolListen = new ToolStripButton("Listen");
        readonly ToolStripStatusLabel lblConnCnt = new ToolStripStatusLabel("0");
        readonly DataGridView dgvB = Grid(new DataGridViewCheckBoxColumn());
        readonly DataGridView dgvW = Grid(new DataGridViewTextBoxColumn());
        private int contdcnt = 0;

        public MainForm(string json)
        {
            Text = "RalveTro";
            Width = 900;
            Height = 600;

            var tool = new ToolStrip();
            tool.Items.Add("Open", null, (s, e) => OpenDialog());
            tool.Items.Add(new ToolStripSeparator());
            tool.Items.Add(new ToolStripLabel("Port"));
            tool.Items.Add(txtTcpPort);
            tool.Items.Add(toolListen);
            toolListen.Click += (s, e) => Listen();
            var status = new StatusStrip();
            status.Items.Add(new ToolStripStatusLabel("Connections"));
            status.Items.Add(lblConnCnt);

            // A click on a bit's box is committed at once, so the toggle is written without
            // leaving the cell.
            dgvB.CurrentCellDirtyStateChanged += (s, e) => dgvB.CommitEdit(DataGridViewDataErrorContexts.Commit);
            dgvB.CellValueChanged += gridBit_CellValueChanged;
            dgvW.CellValueChanged += gridWord_CellValueChanged;

            var split = new SplitContainer { Dock = DockStyle.Fill };
            Load += (s, e) => split.SplitterDistance = ClientSize.Width / 2;
            split.Panel1.Controls.Add(dgvB);
            split.Panel2.Controls.Add(dgvW);
            Controls.Add(split);
            Controls.Add(status);
            Controls.Add(tool);
        }

        /// <summary>
        /// Name, Device and Address, read-only, then the editable Value column.
        /// </summary>
        static DataGridView Grid(DataGridViewColumn value)
        {
            var grid = new DataGridView { Dock = DockStyle.Fill, AllowUserToAddRows = false, RowHeadersVisible = false };
            foreach (var name in new[] { "Name", "Device", "Address" })
                grid.Columns.Add(new DataGridViewTextBoxColumn { Name = name, HeaderText = name, ReadOnly = true });
            value.Name = value.HeaderText = "Value";
            grid.Columns.Add(value);
            return grid;
        }

        #region Map
        void OpenDialog()
        {
            using (var dlg = new OpenFileDialog { Filter = "XGT map (*.ini)|*.ini|All files|*.*" })
                if (dlg.ShowDialog(this) == DialogResult.OK) Open(dlg.FileName);
        }

        /// <summary>
        /// The map's bits and words, each row holding its block and showing what the memories hold.
        /// </summary>
        public void Open(string path)
        {
            List<Group> groups;
            try { groups = new XgtLoader().ReadFile(path); }
            catch (AssertException ex)
            {
                // A line the loader refuses is shown, and the grids keep the map they had.
                MessageBox.Show(this, ex.Message, path);
                return;
            }
            dgvB.Rows.Clear();
            dgvW.Rows.Clear();
            foreach (var x in groups.SelectMany(g => g.BlockList))
            {
                var grid = x.IsBit ? dgvB : dgvW;
                var row = grid.Rows[grid.Rows.Add(x.Name, x.Device, x.IsBit ? $"{x.Address:D4}.{x.BitIndex:X}" : $"{x.Address:D4}")];
                row.Tag = x;
                Show(row);
            }
            Text = "RalveTro - " + path;
        }

        /// <summary>
        /// The block read back from the memories into its row. Bit addresses count in 16-bit words,
        /// low byte first.
        /// </summary>
        static void Show(DataGridViewRow row)
        {
            var x = (Block)row.Tag;
            var bs = MapUtils.ReadMemory(x.Device.Code, x.Address * 2, x.Point * 2);
            if (x is BitBlock bit) bit.IsBitOn = (bs[bit.BitIndex / 8] >> bit.BitIndex % 8 & 1) == 1;
            else x.Decode(bs);
            row.Cells["Value"].Value = x.IsBit ? (object)((BitBlock)x).IsBitOn : x.Value;
        }
        #endregion

        #region grid
        private void gridBit_CellValueChanged(object sender, DataGridViewCellEventArgs e)
        {
            if (e.RowIndex < 0 || e.ColumnIndex != dgvB.Columns["Value"].Index) return;
            if (!(dgvB.Rows[e.RowIndex].Tag is BitBlock bit)) return;
            var on = true.Equals(dgvB[e.ColumnIndex, e.RowIndex].Value);
            // A value shown from the memories is already there.
            if (bit.IsBitOn == on) return;
            bit.IsBitOn = on;
            MapUtils.WriteBit(bit.Device.Code, bit.Address * 16 + bit.BitIndex, on);
            logger.I(bit);
        }

        private void gridWord_CellValueChanged(object sender, DataGridViewCellEventArgs e)
        {
            if (e.RowIndex < 0 || e.ColumnIndex != dgvW.Columns["Value"].Index) return;
            if (!(dgvW.Rows[e.RowIndex].Tag is WordBlock word)) return;
            var val = (string)dgvW[e.ColumnIndex, e.RowIndex].Value ?? string.Empty;
            // Text words keep two characters per point, so Point 4 keeps "ABCDEFGH" of "ABCDEFGHIJ".
            if (word.IsAscii && val.Length > word.Point * 2) val = val.Substring(0, word.Point * 2);
            if (val == word.Value) return;
            word.Value = val;
            MapUtils.WriteWord(word.Device.Code, word.Address * 2, word.Encode);
            logger.I(word);
        }
        #endregion

        #region TCP
        private void Listen()
        {
            // Listening starts once; the port is read here on the UI thread.
            toolListen.Enabled = false;
            txtTcpPort.Enabled = false;
            var port = txtTcpPort.Text.Trim().intOf(0);
            ThreadExt.thread(true, () =>
            {
                // A failure, such as a port in use, is logged and the listener is made again a
                // second later.
                for (; ; )
                {
                    try
                    {
                        var lsn = new TcpListener(new IPEndPoint(IPAddress.Any, port));
                        lsn.Start();
                        logger.I($"TCP LISTENING {lsn.LocalEndpoint}");
                        for (; ; )
                        {
                            var cli = lsn.AcceptTcpClient();
                            logger.I($"TCP CONNECTED {cli.Client.RemoteEndPoint}");
                            ThreadExt.thread(true, () => new EachTcpNode().InitTCP(this, cli));
                        }
                    }
                    catch (Exception ex)
                    {
                        logger.E(ex.Message);
                        TimeSpan.FromSeconds(1).wait();
                    }
                }
            });
        }

        private void DspConnCnt()
        {
            lblConnCnt.Text = contdcnt.ToString();
        }

        public void _TcpContd()
        {
            Interlocked.Increment(ref contdcnt);
            DlgUtils.Invoke(DspConnCnt);
        }

        public void _TcpDiscontd()
        {
            Interlocked.Decrement(ref contdcnt);
            DlgUtils.Invoke(DspConnCnt);
        }

        public void _OnBitChange(byte devCode, int wordIdx, int bitIdx, bool on)
        {
            DlgUtils.Invoke(new Action<byte, int, int>(GridChange), devCode, wordIdx, 1);
        }

        public void _OnWordChanged(byte devCode, int wordAddr, byte[] data)
        {
            DlgUtils.Invoke(new Action<byte, int, int>(GridChange), devCode, wordAddr, (data.Length + 1) / 2);
        }

        /// <summary>
        /// Every bit and word of the device that lies in the words written is shown again from the
        /// memories.
        /// </summary>
        void GridChange(byte devCode, int wordAddr, int words)
        {
            foreach (var row in dgvB.Rows.Cast<DataGridViewRow>().Concat(dgvW.Rows.Cast<DataGridViewRow>()))
            {
                var x = (Block)row.Tag;
                if (x.Device.Code != devCode || x.Address >= wordAddr + words || x.Address + x.Point <= wordAddr) continue;
                var was = x.Value;
                Show(row);
                if (x.Value != was) logger.I("{0} Changed", x);
            }
        }
        #endregion
    }
}

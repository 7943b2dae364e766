/*
 * Loads a definition file of named bit and word blocks, shows them in two grids, and serves them
 * either to TCP clients through a listener or through a monitor dialog. LoadPlcMessageDefinition
 * fills the shared _kvBlock map and registers each group with plc, and the grids are rebuilt from
 * that map. Grid edits write values out through MapUtils.WriteMemory. Changes reported from
 * outside go through the public _On* methods, which update blocks under lock1 and pass grid
 * updates to DlgUtils.Invoke. A definition has to be loaded before the toolbar Listen and Monitor
 * buttons are enabled, because the designer starts both disabled.
 */
using Dalravik;
using Dalravik.Logging;
using Dalravik.LINQ;
using Dalravik.PLC;
using Dalravik.PLC.Model;
using Dalravik.PLC.SLMP;
using Dalravik.Utils;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.AccessControl;
using System.Threading;
using System.Windows.Forms;

namespace Zaldalor.MelsecTester
{
    public class MainForm : Form
    {
        #region Fields
        /// <summary>
        /// Shared by the UI handlers and the listener loops, which log from their worker threads.
        /// </summary>
        private static readonly Logger logger = Logger.GetLogger();
        /// <summary>
        /// Load caps it with LinesWaterMark and sends it to rtLog; the grid-change methods set its
        /// font colour just before they log.
        /// </summary>
        private readonly ConsoleOutputter console = new ConsoleOutputter();
        /// <summary>
        /// Public so MonitorComm, which receives this form, can reach it; toolMonitor_Click reads
        /// plc.Config.MonitorInterval after that dialog closes.
        /// </summary>
        public readonly SlmpManager plc = new SlmpManager();
        /// <summary>
        /// Lets only one of _OnTcpBitChanged or _OnTcpWordChanged at a time walk _kvBlock.Values
        /// and change block state. The grid handlers do not take it.
        /// </summary>
        private readonly object lock1 = new object();
        #endregion
        #region Properties
        public string MpdPath { get; set; }
        #endregion
        /// <summary>
        /// Maps each block name to its block and is replaced as a whole on each load. Because
        /// ToDictionary throws ArgumentException on a duplicate name, two blocks named alike stop
        /// the load at this step.
        /// </summary>
        private Dictionary<string, Block> _kvBlock = new Dictionary<string, Block>();
        /// <summary>
        /// Set once the monitor dialog returns OK and never cleared here. While it is set, bit
        /// toggles are ignored and the word Value cells are read-only.
        /// </summary>
        private bool monitorMode = false;
        #region Constructors
        public MainForm()
        {
            InitializeComponent();
            Icon = Zaldalor.MelsecTester.Properties.Resources.app;
        }
        #endregion
        #region Procedures
        /// <summary>
        /// The order matters: blocks are changed, keyed and registered before the grids are built,
        /// because both grids read only from _kvBlock.
        /// </summary>
        void LoadPlcMessageDefinition()
        {
            List<Group> xs;
            try { xs = new MpdLoader().ReadFile(MpdPath); }
            catch (AssertException ex)
            {
                // A line the loader refuses is shown, and the window stays as it was.
                MessageBox.Show(this, ex.Message, MpdPath);
                return;
            }

            // Turns off IsAutoOff on every BitBlock first, so the same block objects placed in
            // _kvBlock and passed to plc already carry the change.
            xs.SelectMany(x => x.BlockList).OfType<BitBlock>().each(x => x.IsAutoOff = false);
            _kvBlock = xs.SelectMany(x => x.BlockList).ToDictionary(x => x.Name);

            // Registers every group with the shared SlmpManager, which is what the monitor dialog
            // later works with.
            xs.ForEach(x => plc.AddGroup(x));

            BitGridRefreshAll();
            WordGridRefreshAll();

            // Once a load succeeds, both Open controls stay disabled, so these buttons load one
            // definition per run.
            toolOpen.Enabled = false;
            mnuOpen.Enabled = false;

            EnableListenAndMonitor();
        }
        private void MainForm_Load(object sender, EventArgs e)
        {
            // A path set before the form shows is loaded at once; this happens before the console
            // is attached to rtLog.
            if (!MpdPath.empty(false)) LoadPlcMessageDefinition();

            // Attaches the console to the log box after any startup load, so log lines produced by
            // that load come before this point.
            console.LinesWaterMark = 2048;
            console.Output(rtLog);
        }

        private void mnuOpen_Click(object sender, EventArgs e)
        {
            var op = new OpenFileDialog();
            op.Filter = "Melsec PLC Definition (*.mpd)|*.mpd";
            if (op.ShowDialog() == DialogResult.OK)
            {
                // The path is saved before loading, so a failed load leaves MpdPath pointing at
                // the rejected file.
                MpdPath = op.FileName;
                LoadPlcMessageDefinition();
            }
        }

        private void toolOpen_Click(object sender, EventArgs e)
        {
            // Runs the full menu open flow and then repeats the button-state steps that a
            // successful load already performs.
            mnuOpen_Click(sender, e);
            toolOpen.Enabled = false;

            EnableListenAndMonitor();
        }
        /// <summary>
        /// The toolbar and menu entries for Listen and Monitor are switched as pairs so both routes
        /// stay in step.
        /// </summary>
        private void DisableListenAndMonitor()
        {
            toolMonitor.Enabled = false;
            toolListen.Enabled = false;

            mnuListen.Enabled = false;
            mnuMonitor.Enabled = false;
        }
        private void EnableListenAndMonitor()
        {
            toolMonitor.Enabled = true;
            toolListen.Enabled = true;

            mnuListen.Enabled = true;
            mnuMonitor.Enabled = true;
        }
        /// <summary>
        /// MonitorComm receives this form. Only a result of OK switches the window into monitor
        /// mode: both start controls are disabled, existing wValue cells are locked, and the title
        /// shows the interval, for example "Monitoring Mode 500ms".
        /// </summary>
        private void toolMonitor_Click(object sender, EventArgs e)
        {
            if (new Zaldalor.MelsecTester.MonitorComm(this).ShowDialog(this) == DialogResult.OK)
            {
                DisableListenAndMonitor();

                monitorMode = true;
                // This affects only rows that already exist; rows added later by a refresh keep
                // the column's default ReadOnly setting.
                foreach (DataGridViewRow x in dgvW.Rows) x.Cells["wValue"].ReadOnly = true;

                Text = "Monitoring Mode " + plc.Config.MonitorInterval.ToString() + "ms";
            }
        }

        private void mnuHelp_Click(object sender, EventArgs e)
        {

        }

        private void toolHelp_Click(object sender, EventArgs e)
        {
            mnuHelp_Click(sender, e);
        }

        private void mnuMonitor_Click(object sender, EventArgs e)
        {
            toolMonitor_Click(sender, e);
        }

        private void mnuLogClear_Click(object sender, EventArgs e)
        {
            rtLog.Clear();
        }
        private void ctxMnuLogClear_Click(object sender, EventArgs e)
        {
            mnuLogClear_Click(sender, e);
        }

        private void mnuListen_Click(object sender, EventArgs e)
        {
            toolListen_Click(sender, e);
        }

        private void mnuExit_Click(object sender, EventArgs e)
        {
            Close();
        }

        private void mnuAbout_Click(object sender, EventArgs e)
        {
            new About().Show(this);
        }

        /// <summary>
        /// Disables both start controls so only one mode runs, shows the current connection count,
        /// and reads the port once. Later edits to txtTcpPort have no effect until the next start.
        /// </summary>
        private void toolListen_Click(object sender, EventArgs e)
        {
            DisableListenAndMonitor();
            DspConnCnt();

            var port = txtTcpPort.Text.Trim().intOf(0);
            TaskContext.Default.start(() =>
            {
                // The outer loop rebuilds the listener whenever Start or AcceptAcceptTcpClient
                // throws, so the listener keeps trying for as long as the process runs.
                for (; ; )
                {
                    try
                    {
                        var ep = new IPEndPoint(IPAddress.Any, port);
                        var lsn = new TcpListener(ep);
                        lsn.Start();

                        logger.I($"TCP LISTENING {ep}");
                        // Each accepted client gets its own NodeSlmp, started as a separate task
                        // so the accept loop returns to waiting at once.
                        for (; ; )
                        {
                            var cli = lsn.AcceptTcpClient();
                            var node = new NodeSlmp();
                            logger.I($"TCP CONNECTED {cli.Client.RemoteEndPoint}");
                            // cli and node are declared inside the loop, so each lambda captures
                            // its own pair and not the last client accepted.
                            TaskContext.Default.start(() => node.InitTCP(this, cli));
                        }
                    }
                    catch (Exception ex)
                    {
                        logger.E(ex.Message);
                        // The one-second pause keeps a constant failure, such as a port that is
                        // already bound, from turning into a tight loop of retries and log lines.
                        TimeSpan.FromSeconds(1).wait();
                    }
                }
            });
        }

        /// <summary>
        /// Same listener pattern as toolListen_Click, except that each client is served by a NodeFx
        /// and the work runs on ThreadExt threads instead of TaskContext tasks.
        /// </summary>
        private void mnuFx_Click(object sender, EventArgs e)
        {
            DisableListenAndMonitor();
            DspConnCnt();

            var port = txtTcpPort.Text.Trim().intOf(0);
            ThreadExt.thread(true, () =>
            {
                for (; ; )
                {
                    try
                    {
                        var ep = new IPEndPoint(IPAddress.Any, port);
                        var lsn = new TcpListener(ep);
                        lsn.Start();

                        logger.I($"TCP LISTENING {ep}");
                        for (; ; )
                        {
                            var cli = lsn.AcceptTcpClient();
                            var node = new NodeFx();
                            logger.I($"TCP CONNECTED {cli.Client.RemoteEndPoint}");
                            ThreadExt.pool(false, () => node.InitTCP(this, cli));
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
        /// <summary>
        /// Must run on the UI thread because it writes to lblConnCnt; the counter methods route
        /// their calls through DlgUtils.Invoke.
        /// </summary>
        private void DspConnCnt()
        {
            lblConnCnt.Text = contdcnt.ToString();
        }
        /// <summary>
        /// Changed only with Interlocked, because the connection callbacks can run on several
        /// client threads at the same time.
        /// </summary>
        private int contdcnt = 0;
        /// <summary>
        /// Public callback that counts a new connection and updates the label. _TcpContdFx has the
        /// same body.
        /// </summary>
        public void _TcpContdSlmp()
        {
            Interlocked.Increment(ref contdcnt);
            DlgUtils.Invoke(DspConnCnt);
        }
        public void _TcpContdFx()
        {
            Interlocked.Increment(ref contdcnt);
            DlgUtils.Invoke(DspConnCnt);
        }
        /// <summary>
        /// The counterpart that counts a closed connection. The counter goes up and down only
        /// through these three methods.
        /// </summary>
        public void _TcpDiscontd()
        {
            Interlocked.Decrement(ref contdcnt);
            DlgUtils.Invoke(DspConnCnt);
        }
        #endregion

        #region Windows Form Designer generated code

        private System.ComponentModel.IContainer components = null;

        /// <summary>
        /// Disposes resources used by the form.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                if (components != null)
                {
                    components.Dispose();
                }
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(MainForm));
            System.Windows.Forms.DataGridViewCellStyle dataGridViewCellStyle1 = new System.Windows.Forms.DataGridViewCellStyle();
            System.Windows.Forms.DataGridViewCellStyle dataGridViewCellStyle2 = new System.Windows.Forms.DataGridViewCellStyle();
            this.menuStrip = new System.Windows.Forms.MenuStrip();
            this.mnuFile = new System.Windows.Forms.ToolStripMenuItem();
            this.mnuOpen = new System.Windows.Forms.ToolStripMenuItem();
            this.toolStripSeparator4 = new System.Windows.Forms.ToolStripSeparator();
            this.mnuExportKepwareOpc = new System.Windows.Forms.ToolStripMenuItem();
            this.toolStripSeparator3 = new System.Windows.Forms.ToolStripSeparator();
            this.mnuExit = new System.Windows.Forms.ToolStripMenuItem();
            this.mnuTool = new System.Windows.Forms.ToolStripMenuItem();
            this.mnuListen = new System.Windows.Forms.ToolStripMenuItem();
            this.mnuMonitor = new System.Windows.Forms.ToolStripMenuItem();
            this.toolStripSeparator2 = new System.Windows.Forms.ToolStripSeparator();
            this.mnuLogClear = new System.Windows.Forms.ToolStripMenuItem();
            this.toolStripSeparator5 = new System.Windows.Forms.ToolStripSeparator();
            this.mnuFx = new System.Windows.Forms.ToolStripMenuItem();
            this.mnuHelp = new System.Windows.Forms.ToolStripMenuItem();
            this.mnuAbout = new System.Windows.Forms.ToolStripMenuItem();
            this.toolStrip = new System.Windows.Forms.ToolStrip();
            this.toolOpen = new System.Windows.Forms.ToolStripButton();
            this.toolStripSeparator8 = new System.Windows.Forms.ToolStripSeparator();
            this.toolStripLabel1 = new System.Windows.Forms.ToolStripLabel();
            this.txtTcpPort = new System.Windows.Forms.ToolStripTextBox();
            this.toolListen = new System.Windows.Forms.ToolStripButton();
            this.toolMonitor = new System.Windows.Forms.ToolStripButton();
            this.toolStripSeparator1 = new System.Windows.Forms.ToolStripSeparator();
            this.toolHelp = new System.Windows.Forms.ToolStripButton();
            this.statusStrip = new System.Windows.Forms.StatusStrip();
            this.lblConnCnt = new System.Windows.Forms.ToolStripStatusLabel();
            this.lblUserNote = new System.Windows.Forms.ToolStripStatusLabel();
            this.splitContainer1 = new System.Windows.Forms.SplitContainer();
            this.splitContainer2 = new System.Windows.Forms.SplitContainer();
            this.dgvB = new System.Windows.Forms.DataGridView();
            this.bName = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.bDevice = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.bAddress = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.bChange = new System.Windows.Forms.DataGridViewButtonColumn();
            this.bValue = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.dgvW = new System.Windows.Forms.DataGridView();
            this.wName = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.wDevice = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.wAddress = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.wFormat = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.wPoint = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.wValue = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.rtLog = new System.Windows.Forms.RichTextBox();
            this.ctxMnuLog = new System.Windows.Forms.ContextMenuStrip(this.components);
            this.ctxMnuLogClear = new System.Windows.Forms.ToolStripMenuItem();
            this.ctxMnuLogOpen = new System.Windows.Forms.ToolStripMenuItem();
            this.menuStrip.SuspendLayout();
            this.toolStrip.SuspendLayout();
            this.statusStrip.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.splitContainer1)).BeginInit();
            this.splitContainer1.Panel1.SuspendLayout();
            this.splitContainer1.Panel2.SuspendLayout();
            this.splitContainer1.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.splitContainer2)).BeginInit();
            this.splitContainer2.Panel1.SuspendLayout();
            this.splitContainer2.Panel2.SuspendLayout();
            this.splitContainer2.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.dgvB)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.dgvW)).BeginInit();
            this.ctxMnuLog.SuspendLayout();
            this.SuspendLayout();
            // 
            // menuStrip
            // 
            this.menuStrip.Font = new System.Drawing.Font("Dotum", 9F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(129)));
            this.menuStrip.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.mnuFile,
            this.mnuTool,
            this.mnuHelp});
            this.menuStrip.Location = new System.Drawing.Point(0, 0);
            this.menuStrip.Name = "menuStrip";
            this.menuStrip.Size = new System.Drawing.Size(984, 24);
            this.menuStrip.TabIndex = 0;
            this.menuStrip.Text = "menuStrip1";
            // 
            // mnuFile
            // 
            this.mnuFile.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.mnuOpen,
            this.toolStripSeparator4,
            this.mnuExportKepwareOpc,
            this.toolStripSeparator3,
            this.mnuExit});
            this.mnuFile.Name = "mnuFile";
            this.mnuFile.Size = new System.Drawing.Size(54, 20);
            this.mnuFile.Text = "File(&F)";
            // 
            // mnuOpen
            // 
            this.mnuOpen.Image = ((System.Drawing.Image)(resources.GetObject("mnuOpen.Image")));
            this.mnuOpen.ImageTransparentColor = System.Drawing.Color.Magenta;
            this.mnuOpen.Name = "mnuOpen";
            this.mnuOpen.ShortcutKeys = ((System.Windows.Forms.Keys)((System.Windows.Forms.Keys.Control | System.Windows.Forms.Keys.O)));
            this.mnuOpen.Size = new System.Drawing.Size(194, 22);
            this.mnuOpen.Text = "Open(&O)";
            this.mnuOpen.Click += new System.EventHandler(this.mnuOpen_Click);
            // 
            // toolStripSeparator4
            // 
            this.toolStripSeparator4.Name = "toolStripSeparator4";
            this.toolStripSeparator4.Size = new System.Drawing.Size(191, 6);
            // 
            // mnuExportKepwareOpc
            // 
            this.mnuExportKepwareOpc.Name = "mnuExportKepwareOpc";
            this.mnuExportKepwareOpc.Size = new System.Drawing.Size(194, 22);
            this.mnuExportKepwareOpc.Text = "Export Kepware OPC";
            // 
            // toolStripSeparator3
            // 
            this.toolStripSeparator3.Name = "toolStripSeparator3";
            this.toolStripSeparator3.Size = new System.Drawing.Size(191, 6);
            // 
            // mnuExit
            // 
            this.mnuExit.Name = "mnuExit";
            this.mnuExit.Size = new System.Drawing.Size(194, 22);
            this.mnuExit.Text = "Exit(&X)";
            this.mnuExit.Click += new System.EventHandler(this.mnuExit_Click);
            // 
            // mnuTool
            // 
            this.mnuTool.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.mnuListen,
            this.mnuMonitor,
            this.toolStripSeparator2,
            this.mnuLogClear,
            this.toolStripSeparator5,
            this.mnuFx});
            this.mnuTool.Name = "mnuTool";
            this.mnuTool.Size = new System.Drawing.Size(58, 20);
            this.mnuTool.Text = "Tool(&T)";
            // 
            // mnuListen
            // 
            this.mnuListen.Name = "mnuListen";
            this.mnuListen.ShortcutKeys = System.Windows.Forms.Keys.F5;
            this.mnuListen.Size = new System.Drawing.Size(152, 22);
            this.mnuListen.Text = "Listen";
            this.mnuListen.Click += new System.EventHandler(this.mnuListen_Click);
            // 
            // mnuMonitor
            // 
            this.mnuMonitor.Name = "mnuMonitor";
            this.mnuMonitor.ShortcutKeys = System.Windows.Forms.Keys.F4;
            this.mnuMonitor.Size = new System.Drawing.Size(152, 22);
            this.mnuMonitor.Text = "Monitor";
            this.mnuMonitor.Click += new System.EventHandler(this.mnuMonitor_Click);
            // 
            // toolStripSeparator2
            // 
            this.toolStripSeparator2.Name = "toolStripSeparator2";
            this.toolStripSeparator2.Size = new System.Drawing.Size(149, 6);
            // 
            // mnuLogClear
            // 
            this.mnuLogClear.Name = "mnuLogClear";
            this.mnuLogClear.Size = new System.Drawing.Size(152, 22);
            this.mnuLogClear.Text = "LogClear";
            this.mnuLogClear.Click += new System.EventHandler(this.mnuLogClear_Click);
            // 
            // toolStripSeparator5
            // 
            this.toolStripSeparator5.Name = "toolStripSeparator5";
            this.toolStripSeparator5.Size = new System.Drawing.Size(149, 6);
            // 
            // mnuFx
            // 
            this.mnuFx.Name = "mnuFx";
            this.mnuFx.ShortcutKeys = System.Windows.Forms.Keys.F7;
            this.mnuFx.Size = new System.Drawing.Size(152, 22);
            this.mnuFx.Text = "Fx Binary";
            this.mnuFx.Click += new System.EventHandler(this.mnuFx_Click);
            // 
            // mnuHelp
            // 
            this.mnuHelp.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.mnuAbout});
            this.mnuHelp.Name = "mnuHelp";
            this.mnuHelp.ShortcutKeys = System.Windows.Forms.Keys.F1;
            this.mnuHelp.Size = new System.Drawing.Size(60, 20);
            this.mnuHelp.Text = "Help(&H)";
            this.mnuHelp.Click += new System.EventHandler(this.mnuHelp_Click);
            // 
            // mnuAbout
            // 
            this.mnuAbout.Name = "mnuAbout";
            this.mnuAbout.Size = new System.Drawing.Size(138, 22);
            this.mnuAbout.Text = "About(&A)...";
            this.mnuAbout.Click += new System.EventHandler(this.mnuAbout_Click);
            // 
            // toolStrip
            // 
            this.toolStrip.Font = new System.Drawing.Font("Dotum", 8.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.toolStrip.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.toolOpen,
            this.toolStripSeparator8,
            this.toolStripLabel1,
            this.txtTcpPort,
            this.toolListen,
            this.toolMonitor,
            this.toolStripSeparator1,
            this.toolHelp});
            this.toolStrip.Location = new System.Drawing.Point(0, 24);
            this.toolStrip.Name = "toolStrip";
            this.toolStrip.Size = new System.Drawing.Size(984, 25);
            this.toolStrip.TabIndex = 1;
            // 
            // toolOpen
            // 
            this.toolOpen.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
            this.toolOpen.Image = ((System.Drawing.Image)(resources.GetObject("toolOpen.Image")));
            this.toolOpen.ImageTransparentColor = System.Drawing.Color.Magenta;
            this.toolOpen.Name = "toolOpen";
            this.toolOpen.Size = new System.Drawing.Size(23, 22);
            this.toolOpen.Text = "열기(&O)";
            this.toolOpen.Click += new System.EventHandler(this.toolOpen_Click);
            // 
            // toolStripSeparator8
            // 
            this.toolStripSeparator8.Name = "toolStripSeparator8";
            this.toolStripSeparator8.Size = new System.Drawing.Size(6, 25);
            // 
            // toolStripLabel1
            // 
            this.toolStripLabel1.Font = new System.Drawing.Font("Verdana", 8.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.toolStripLabel1.Name = "toolStripLabel1";
            this.toolStripLabel1.Size = new System.Drawing.Size(73, 22);
            this.toolStripLabel1.Text = "ListenPort";
            // 
            // txtTcpPort
            // 
            this.txtTcpPort.AutoSize = false;
            this.txtTcpPort.Font = new System.Drawing.Font("Verdana", 8.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.txtTcpPort.Name = "txtTcpPort";
            this.txtTcpPort.Size = new System.Drawing.Size(80, 25);
            this.txtTcpPort.Text = "8001";
            this.txtTcpPort.TextBoxTextAlign = System.Windows.Forms.HorizontalAlignment.Center;
            // 
            // toolListen
            // 
            this.toolListen.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
            this.toolListen.Enabled = false;
            this.toolListen.Image = global::Zaldalor.MelsecTester.Properties.Resources.listen;
            this.toolListen.ImageTransparentColor = System.Drawing.Color.Magenta;
            this.toolListen.Name = "toolListen";
            this.toolListen.Size = new System.Drawing.Size(23, 22);
            this.toolListen.Text = "Listen(F5)";
            this.toolListen.Click += new System.EventHandler(this.toolListen_Click);
            // 
            // toolMonitor
            // 
            this.toolMonitor.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
            this.toolMonitor.Enabled = false;
            this.toolMonitor.Image = global::Zaldalor.MelsecTester.Properties.Resources.monitor;
            this.toolMonitor.ImageTransparentColor = System.Drawing.Color.Magenta;
            this.toolMonitor.Name = "toolMonitor";
            this.toolMonitor.Size = new System.Drawing.Size(23, 22);
            this.toolMonitor.Text = "Monitor(F4)";
            this.toolMonitor.Click += new System.EventHandler(this.toolMonitor_Click);
            // 
            // toolStripSeparator1
            // 
            this.toolStripSeparator1.Name = "toolStripSeparator1";
            this.toolStripSeparator1.Size = new System.Drawing.Size(6, 25);
            // 
            // toolHelp
            // 
            this.toolHelp.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
            this.toolHelp.Enabled = false;
            this.toolHelp.Image = ((System.Drawing.Image)(resources.GetObject("toolHelp.Image")));
            this.toolHelp.ImageTransparentColor = System.Drawing.Color.Magenta;
            this.toolHelp.Name = "toolHelp";
            this.toolHelp.Size = new System.Drawing.Size(23, 22);
            this.toolHelp.Text = "도움말(&L)";
            this.toolHelp.Click += new System.EventHandler(this.toolHelp_Click);
            // 
            // statusStrip
            // 
            this.statusStrip.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.lblConnCnt,
            this.lblUserNote});
            this.statusStrip.Location = new System.Drawing.Point(0, 540);
            this.statusStrip.Name = "statusStrip";
            this.statusStrip.Size = new System.Drawing.Size(984, 22);
            this.statusStrip.TabIndex = 2;
            this.statusStrip.Text = "statusStrip1";
            // 
            // lblConnCnt
            // 
            this.lblConnCnt.AutoSize = false;
            this.lblConnCnt.Name = "lblConnCnt";
            this.lblConnCnt.Size = new System.Drawing.Size(20, 17);
            this.lblConnCnt.Text = "-";
            // 
            // lblUserNote
            // 
            this.lblUserNote.Name = "lblUserNote";
            this.lblUserNote.Size = new System.Drawing.Size(949, 17);
            this.lblUserNote.Spring = true;
            this.lblUserNote.Text = "-";
            this.lblUserNote.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            // 
            // splitContainer1
            // 
            this.splitContainer1.Dock = System.Windows.Forms.DockStyle.Fill;
            this.splitContainer1.Location = new System.Drawing.Point(0, 49);
            this.splitContainer1.Name = "splitContainer1";
            this.splitContainer1.Orientation = System.Windows.Forms.Orientation.Horizontal;
            // 
            // splitContainer1.Panel1
            // 
            this.splitContainer1.Panel1.Controls.Add(this.splitContainer2);
            // 
            // splitContainer1.Panel2
            // 
            this.splitContainer1.Panel2.Controls.Add(this.rtLog);
            this.splitContainer1.Size = new System.Drawing.Size(984, 491);
            this.splitContainer1.SplitterDistance = 337;
            this.splitContainer1.SplitterWidth = 3;
            this.splitContainer1.TabIndex = 3;
            // 
            // splitContainer2
            // 
            this.splitContainer2.Dock = System.Windows.Forms.DockStyle.Fill;
            this.splitContainer2.Location = new System.Drawing.Point(0, 0);
            this.splitContainer2.Name = "splitContainer2";
            // 
            // splitContainer2.Panel1
            // 
            this.splitContainer2.Panel1.Controls.Add(this.dgvB);
            // 
            // splitContainer2.Panel2
            // 
            this.splitContainer2.Panel2.Controls.Add(this.dgvW);
            this.splitContainer2.Size = new System.Drawing.Size(984, 337);
            this.splitContainer2.SplitterDistance = 400;
            this.splitContainer2.TabIndex = 0;
            // 
            // dgvB
            // 
            this.dgvB.AllowUserToAddRows = false;
            this.dgvB.AllowUserToDeleteRows = false;
            this.dgvB.AllowUserToResizeRows = false;
            dataGridViewCellStyle1.BackColor = System.Drawing.Color.Gainsboro;
            this.dgvB.AlternatingRowsDefaultCellStyle = dataGridViewCellStyle1;
            this.dgvB.BackgroundColor = System.Drawing.Color.White;
            this.dgvB.ColumnHeadersHeightSizeMode = System.Windows.Forms.DataGridViewColumnHeadersHeightSizeMode.AutoSize;
            this.dgvB.Columns.AddRange(new System.Windows.Forms.DataGridViewColumn[] {
            this.bName,
            this.bDevice,
            this.bAddress,
            this.bChange,
            this.bValue});
            this.dgvB.Dock = System.Windows.Forms.DockStyle.Fill;
            this.dgvB.Location = new System.Drawing.Point(0, 0);
            this.dgvB.Name = "dgvB";
            this.dgvB.RowTemplate.Height = 23;
            this.dgvB.Size = new System.Drawing.Size(400, 337);
            this.dgvB.TabIndex = 0;
            this.dgvB.CellContentClick += new System.Windows.Forms.DataGridViewCellEventHandler(this.gridBit_CellContentClick);
            this.dgvB.MouseDoubleClick += new System.Windows.Forms.MouseEventHandler(this.gridBit_MouseDoubleClick);
            // 
            // bName
            // 
            this.bName.AutoSizeMode = System.Windows.Forms.DataGridViewAutoSizeColumnMode.Fill;
            this.bName.HeaderText = "Name";
            this.bName.MinimumWidth = 100;
            this.bName.Name = "bName";
            this.bName.ReadOnly = true;
            // 
            // bDevice
            // 
            this.bDevice.FillWeight = 50F;
            this.bDevice.HeaderText = "Device";
            this.bDevice.MinimumWidth = 50;
            this.bDevice.Name = "bDevice";
            this.bDevice.ReadOnly = true;
            this.bDevice.Resizable = System.Windows.Forms.DataGridViewTriState.False;
            this.bDevice.Width = 50;
            // 
            // bAddress
            // 
            this.bAddress.FillWeight = 50F;
            this.bAddress.HeaderText = "Addr.";
            this.bAddress.MinimumWidth = 50;
            this.bAddress.Name = "bAddress";
            this.bAddress.ReadOnly = true;
            this.bAddress.Resizable = System.Windows.Forms.DataGridViewTriState.False;
            this.bAddress.Width = 50;
            // 
            // bChange
            // 
            this.bChange.FillWeight = 65F;
            this.bChange.HeaderText = "Change";
            this.bChange.MinimumWidth = 65;
            this.bChange.Name = "bChange";
            this.bChange.Resizable = System.Windows.Forms.DataGridViewTriState.False;
            this.bChange.Width = 65;
            // 
            // bValue
            // 
            this.bValue.FillWeight = 50F;
            this.bValue.HeaderText = "Value";
            this.bValue.MinimumWidth = 50;
            this.bValue.Name = "bValue";
            this.bValue.ReadOnly = true;
            this.bValue.Resizable = System.Windows.Forms.DataGridViewTriState.False;
            this.bValue.Width = 50;
            // 
            // dgvW
            // 
            this.dgvW.AllowUserToAddRows = false;
            this.dgvW.AllowUserToDeleteRows = false;
            this.dgvW.AllowUserToResizeRows = false;
            dataGridViewCellStyle2.BackColor = System.Drawing.Color.Gainsboro;
            this.dgvW.AlternatingRowsDefaultCellStyle = dataGridViewCellStyle2;
            this.dgvW.BackgroundColor = System.Drawing.Color.White;
            this.dgvW.ColumnHeadersHeightSizeMode = System.Windows.Forms.DataGridViewColumnHeadersHeightSizeMode.AutoSize;
            this.dgvW.Columns.AddRange(new System.Windows.Forms.DataGridViewColumn[] {
            this.wName,
            this.wDevice,
            this.wAddress,
            this.wFormat,
            this.wPoint,
            this.wValue});
            this.dgvW.Dock = System.Windows.Forms.DockStyle.Fill;
            this.dgvW.Location = new System.Drawing.Point(0, 0);
            this.dgvW.Name = "dgvW";
            this.dgvW.RowTemplate.Height = 23;
            this.dgvW.Size = new System.Drawing.Size(580, 337);
            this.dgvW.TabIndex = 0;
            this.dgvW.CellValueChanged += new System.Windows.Forms.DataGridViewCellEventHandler(this.gridWord_CellValueChanged);
            this.dgvW.MouseDoubleClick += new System.Windows.Forms.MouseEventHandler(this.gridWord_MouseDoubleClick);
            // 
            // wName
            // 
            this.wName.HeaderText = "Name";
            this.wName.Name = "wName";
            this.wName.ReadOnly = true;
            this.wName.Width = 65;
            // 
            // wDevice
            // 
            this.wDevice.FillWeight = 50F;
            this.wDevice.HeaderText = "Device";
            this.wDevice.MinimumWidth = 50;
            this.wDevice.Name = "wDevice";
            this.wDevice.ReadOnly = true;
            this.wDevice.Resizable = System.Windows.Forms.DataGridViewTriState.False;
            this.wDevice.Width = 50;
            // 
            // wAddress
            // 
            this.wAddress.FillWeight = 50F;
            this.wAddress.HeaderText = "Addr.";
            this.wAddress.MinimumWidth = 50;
            this.wAddress.Name = "wAddress";
            this.wAddress.ReadOnly = true;
            this.wAddress.Resizable = System.Windows.Forms.DataGridViewTriState.False;
            this.wAddress.Width = 50;
            // 
            // wFormat
            // 
            this.wFormat.FillWeight = 50F;
            this.wFormat.HeaderText = "Format";
            this.wFormat.MinimumWidth = 50;
            this.wFormat.Name = "wFormat";
            this.wFormat.ReadOnly = true;
            this.wFormat.Resizable = System.Windows.Forms.DataGridViewTriState.False;
            this.wFormat.Width = 50;
            // 
            // wPoint
            // 
            this.wPoint.FillWeight = 50F;
            this.wPoint.HeaderText = "Point";
            this.wPoint.MinimumWidth = 50;
            this.wPoint.Name = "wPoint";
            this.wPoint.ReadOnly = true;
            this.wPoint.Resizable = System.Windows.Forms.DataGridViewTriState.False;
            this.wPoint.Width = 50;
            // 
            // wValue
            // 
            this.wValue.AutoSizeMode = System.Windows.Forms.DataGridViewAutoSizeColumnMode.Fill;
            this.wValue.HeaderText = "Value";
            this.wValue.MinimumWidth = 100;
            this.wValue.Name = "wValue";
            // 
            // rtLog
            // 
            this.rtLog.ContextMenuStrip = this.ctxMnuLog;
            this.rtLog.Dock = System.Windows.Forms.DockStyle.Fill;
            this.rtLog.Font = new System.Drawing.Font("DotumChe", 9F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(129)));
            this.rtLog.Location = new System.Drawing.Point(0, 0);
            this.rtLog.Name = "rtLog";
            this.rtLog.Size = new System.Drawing.Size(984, 151);
            this.rtLog.TabIndex = 0;
            this.rtLog.Text = "";
            // 
            // ctxMnuLog
            // 
            this.ctxMnuLog.Font = new System.Drawing.Font("Verdana", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.ctxMnuLog.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.ctxMnuLogClear,
            this.ctxMnuLogOpen});
            this.ctxMnuLog.Name = "ctxMnuLog";
            this.ctxMnuLog.Size = new System.Drawing.Size(126, 48);
            // 
            // ctxMnuLogClear
            // 
            this.ctxMnuLogClear.Name = "ctxMnuLogClear";
            this.ctxMnuLogClear.Size = new System.Drawing.Size(125, 22);
            this.ctxMnuLogClear.Text = "LogClear";
            this.ctxMnuLogClear.Click += new System.EventHandler(this.ctxMnuLogClear_Click);
            // 
            // ctxMnuLogOpen
            // 
            this.ctxMnuLogOpen.Name = "ctxMnuLogOpen";
            this.ctxMnuLogOpen.Size = new System.Drawing.Size(125, 22);
            this.ctxMnuLogOpen.Text = "LogOpen";
            // 
            // MainForm
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(7F, 11F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(984, 562);
            this.Controls.Add(this.splitContainer1);
            this.Controls.Add(this.statusStrip);
            this.Controls.Add(this.toolStrip);
            this.Controls.Add(this.menuStrip);
            this.Font = new System.Drawing.Font("Dotum", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(129)));
            this.MainMenuStrip = this.menuStrip;
            this.Name = "MainForm";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "-";
            this.Load += new System.EventHandler(this.MainForm_Load);
            this.menuStrip.ResumeLayout(false);
            this.menuStrip.PerformLayout();
            this.toolStrip.ResumeLayout(false);
            this.toolStrip.PerformLayout();
            this.statusStrip.ResumeLayout(false);
            this.statusStrip.PerformLayout();
            this.splitContainer1.Panel1.ResumeLayout(false);
            this.splitContainer1.Panel2.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this.splitContainer1)).EndInit();
            this.splitContainer1.ResumeLayout(false);
            this.splitContainer2.Panel1.ResumeLayout(false);
            this.splitContainer2.Panel2.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this.splitContainer2)).EndInit();
            this.splitContainer2.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this.dgvB)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.dgvW)).EndInit();
            this.ctxMnuLog.ResumeLayout(false);
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        private System.Windows.Forms.MenuStrip menuStrip;
        private System.Windows.Forms.ToolStripMenuItem mnuFile;
        private System.Windows.Forms.ToolStripMenuItem mnuOpen;
        private System.Windows.Forms.ToolStripSeparator toolStripSeparator4;
        private System.Windows.Forms.ToolStripMenuItem mnuExit;
        private System.Windows.Forms.ToolStripMenuItem mnuTool;
        private System.Windows.Forms.ToolStripMenuItem mnuHelp;
        private System.Windows.Forms.ToolStripMenuItem mnuAbout;
        private System.Windows.Forms.ToolStrip toolStrip;
        private System.Windows.Forms.ToolStripButton toolOpen;
        private System.Windows.Forms.ToolStripButton toolHelp;
        private System.Windows.Forms.StatusStrip statusStrip;
        private System.Windows.Forms.SplitContainer splitContainer1;
        private System.Windows.Forms.SplitContainer splitContainer2;
        private System.Windows.Forms.DataGridView dgvB;
        private System.Windows.Forms.DataGridView dgvW;
        private System.Windows.Forms.RichTextBox rtLog;
        private System.Windows.Forms.ToolStripSeparator toolStripSeparator8;
        private System.Windows.Forms.ToolStripLabel toolStripLabel1;
        public System.Windows.Forms.ToolStripTextBox txtTcpPort;
        private System.Windows.Forms.ToolStripButton toolListen;
        private System.Windows.Forms.ToolStripMenuItem mnuListen;
        private System.Windows.Forms.ToolStripSeparator toolStripSeparator1;
        private System.Windows.Forms.ToolStripButton toolMonitor;
        private System.Windows.Forms.ToolStripMenuItem mnuMonitor;
        private System.Windows.Forms.ToolStripSeparator toolStripSeparator2;
        private System.Windows.Forms.ToolStripMenuItem mnuLogClear;
        private System.Windows.Forms.ContextMenuStrip ctxMnuLog;
        private System.Windows.Forms.ToolStripMenuItem ctxMnuLogClear;
        private System.Windows.Forms.ToolStripMenuItem ctxMnuLogOpen;
        private System.Windows.Forms.ToolStripMenuItem mnuExportKepwareOpc;
        private System.Windows.Forms.ToolStripSeparator toolStripSeparator3;
        private System.Windows.Forms.ToolStripStatusLabel lblUserNote;
        private System.Windows.Forms.DataGridViewTextBoxColumn wName;
        private System.Windows.Forms.DataGridViewTextBoxColumn wDevice;
        private System.Windows.Forms.DataGridViewTextBoxColumn wAddress;
        private System.Windows.Forms.DataGridViewTextBoxColumn wFormat;
        private System.Windows.Forms.DataGridViewTextBoxColumn wPoint;
        private System.Windows.Forms.DataGridViewTextBoxColumn wValue;
        private System.Windows.Forms.DataGridViewTextBoxColumn bName;
        private System.Windows.Forms.DataGridViewTextBoxColumn bDevice;
        private System.Windows.Forms.DataGridViewTextBoxColumn bAddress;
        private System.Windows.Forms.DataGridViewButtonColumn bChange;
        private System.Windows.Forms.DataGridViewTextBoxColumn bValue;
        private System.Windows.Forms.ToolStripStatusLabel lblConnCnt;
        private System.Windows.Forms.ToolStripSeparator toolStripSeparator5;
        private System.Windows.Forms.ToolStripMenuItem mnuFx;

        #endregion

        #region grid

        /// <summary>
        /// Column 3 is bChange, the button column. Clicking it flips bValue: "0" becomes "1" with
        /// the button showing ON and the byte 1 written, and "1" becomes "0" with OFF and the byte
        /// 0 written.
        /// </summary>
        private void gridBit_CellContentClick(object sender, DataGridViewCellEventArgs e)
        {
            if (monitorMode) return;
            if (e.RowIndex < 0) return;
            if (e.ColumnIndex != 3) return;

            var dgv = sender as DataGridView;
            var v = (string)dgv["bValue", e.RowIndex].Value;
            if (v == null) return;
            var on = v.Equals("0");
            var name = (string)dgv["bName", e.RowIndex].Value;
            var setVal = on ? "1" : "0";
            // The cell is updated before the name lookup, so a row whose name is missing from
            // _kvBlock still changes on screen but writes nothing.
            dgv["bValue", e.RowIndex].Value = setVal;
            if (!_kvBlock.ContainsKey(name)) return;
            var bit = _kvBlock[name] as BitBlock;
            bit.IsBitOn = setVal.Equals("1");
            dgv["bChange", e.RowIndex].Value = bit.IsBitOn ? "ON" : "OFF";
            var buf = bit.IsBitOn ? (byte)1 : (byte)0;
            // The first argument separates the two kinds of write: this bit handler passes true
            // and the word handler passes false.
            MapUtils.WriteMemory(true, bit.Device.Code, bit.Address, new[] { buf });
            logger.I(bit);
        }
        /// <summary>
        /// Column 5 is wValue. DataGridView raises this event for assignments made in code as well
        /// as for user edits, so _GridWordChange also comes through here and writes the decoded
        /// value back.
        /// </summary>
        private void gridWord_CellValueChanged(object sender, DataGridViewCellEventArgs e)
        {
            if (e.RowIndex < 0) return;
            if (e.ColumnIndex != 5) return;

            var name = (string)dgvW["wName", e.RowIndex].Value;
            // In WordGridRefreshAll, wValue is filled before wName, so the event raised during a
            // refresh stops at this check and writes nothing.
            if (name == null) return;
            if (!_kvBlock.ContainsKey(name)) return;
            var word = _kvBlock[name] as SlmpWordBlock;
            string val = (string)dgvW["wValue", e.RowIndex].Value;
            // An emptied cell becomes "0" for numeric blocks and "" for other blocks before the
            // value is encoded.
            if (val == null) val = word.IsNumeric ? "0" : "";
            if (word.IsAscii)
            {
                // ASCII text is cut to Point*2 characters. With Point 4, "ABCDEFGHIJ" is stored as
                // "ABCDEFGH".
                if (val.Length > word.Point * 2) val = val.Substring(0, word.Point * 2);
            }
            word.Value = val;
            MapUtils.WriteMemory(false, word.Device.Code, word.Address, word.Encode);
        }
        #endregion

        public void _OnMonitorBitChanged(BitBlock block)
        {
            _GridBitChange(block);
        }

        public void _OnMonitorWordChanged(WordBlock block)
        {
            _GridWordChange(block);
        }

        /// <summary>
        /// Matches on the low byte of the device code and on the address: a Code of 0x1A8 matches a
        /// dcode of 0xA8. There is no break, so every bit block at that device and address is
        /// updated.
        /// </summary>
        public void _OnTcpBitChanged(int dcode, int addr, bool on)
        {
            lock (lock1)
            {
                foreach (var x in _kvBlock.Values)
                {
                    if (!x.IsBit) continue;
                    if (!(x.Device.Code & 0xFF).Equals(dcode)) continue;
                    if (!x.Address.Equals(addr)) continue;

                    var bit = x as SlmpBitBlock;
                    bit.IsBitOn = on;
                    // Block state changes here on the caller's thread, but the row update is
                    // handed to DlgUtils.Invoke instead of touching dgvB directly.
                    DlgUtils.Invoke(_GridBitChange, bit);
                }
            }
        }
        /// <summary>
        /// Same matching as the bit handler, but only for word blocks; the raw bytes are decoded
        /// into the block before the grid is updated.
        /// </summary>
        public void _OnTcpWordChanged(int dcode, int addr, byte[] bs)
        {
            lock (lock1)
            {
                foreach (var x in _kvBlock.Values)
                {
                    if (x.IsBit) continue;
                    if (!(x.Device.Code & 0xFF).Equals(dcode)) continue;
                    if (!x.Address.Equals(addr)) continue;

                    var word = x as SlmpWordBlock;
                    word.Decode(bs);
                    DlgUtils.Invoke(_GridWordChange, word);
                }
            }
        }

        /// <summary>
        /// Updates the first row whose name matches, then stops. The Brown colour marks bit changes
        /// in the log, compared with Blue for word changes.
        /// </summary>
        void _GridBitChange(BitBlock block)
        {
            console.ChangeFontColor(Color.Brown);

            logger.I("{0} Changed", block);
            foreach (DataGridViewRow x in dgvB.Rows)
            {
                if (!x.Cells["bName"].Value.Equals(block.Name)) continue;

                x.Cells["bChange"].Value = block.IsBitOn ? "ON" : "OFF";
                x.Cells["bValue"].Value = block.IsBitOn ? "1" : "0";
                break;
            }
        }
        void _GridWordChange(WordBlock block)
        {
            console.ChangeFontColor(Color.Blue);

            logger.I("{0} Changed", block);
            foreach (DataGridViewRow x in dgvW.Rows)
            {
                if (!x.Cells["wName"].Value.Equals(block.Name)) continue;

                // Setting this cell raises gridWord_CellValueChanged, which encodes the value
                // again and writes it.
                x.Cells["wValue"].Value = block.Value;
                break;
            }
        }

        /// <summary>
        /// Rebuilds dgvB from the bit blocks in _kvBlock; an empty map leaves the grid cleared.
        /// </summary>
        void BitGridRefreshAll()
        {
            dgvB.Rows.Clear();
            var list = _kvBlock.Values;
            if (list.Count < 1) return;

            foreach (var x in list)
            {
                if (!x.IsBit) continue;
                var bit = x as SlmpBitBlock;
                var dev = bit.Device as SlmpDevice;

                int row = dgvB.Rows.Add();

                // The address is shown as four digits: 255 appears as "00FF" for a hex-address
                // device and as "0255" otherwise.
                dgvB["bAddress", row].Value = dev.HexAddrType ? bit.Address.ToString("X4") : bit.Address.ToString("D4");
                dgvB["bValue", row].Value = x.Value;
                // The button text always starts as OFF, whatever the block's initial Value is; the
                // first toggle or incoming change brings it into line.
                dgvB["bChange", row].Value = "OFF";
                dgvB["bName", row].Value = x.Name;
                dgvB["bDevice", row].Value = x.Device;
            }
        }
        void WordGridRefreshAll()
        {
            dgvW.Rows.Clear();
            var list = _kvBlock.Values;
            if (list.Count < 1) return;

            foreach (var x in list)
            {
                if (x.IsBit) continue;
                var word = x as SlmpWordBlock;
                var dev = word.Device as SlmpDevice;

                int row = dgvW.Rows.Add();
                dgvW["wAddress", row].Value = dev.HexAddrType ? word.Address.ToString("X4") : word.Address.ToString("D4");
                dgvW["wValue", row].Value = word.Value;
                dgvW["wPoint", row].Value = word.Point;
                dgvW["wName", row].Value = word.Name;
                dgvW["wFormat", row].Value = word.Format;
                dgvW["wDevice", row].Value = word.Device.ToString();
            }
            // The name column is switched to fit its cells only after every row has been added.
            dgvW.Columns["wName"].AutoSizeMode = DataGridViewAutoSizeColumnMode.AllCells;
        }

        private void gridBit_MouseDoubleClick(object sender, MouseEventArgs e)
        {
            // GetClipboardContent returns null when nothing is selected, so a double-click on an
            // empty selection does nothing.
            if (dgvB.GetClipboardContent() == null) return;
            var text = dgvB.GetClipboardContent().GetText();

            lblUserNote.Text = string.Format("[{0}] clipboard copied", text);
            // The selected cell text is both shown in the status bar and placed on the clipboard;
            // gridWord_MouseDoubleClick does the same for dgvW.
            Clipboard.SetDataObject(text);
        }

        private void gridWord_MouseDoubleClick(object sender, MouseEventArgs e)
        {
            if (dgvW.GetClipboardContent() == null) return;
            var text = dgvW.GetClipboardContent().GetText();

            lblUserNote.Text = string.Format("[{0}] clipboard copied", text);
            Clipboard.SetDataObject(text);
        }
    }
}

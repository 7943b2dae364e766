/*
 * Reads and writes single mailbox entries on one drive, chosen by HybridNo, over the shared Udp5
 * link. Each request goes through bGet_Click or bSet_Click, which pack the drive number, index and
 * subindex from the input boxes into a buffer and call sendReply. The shortcut buttons fill the
 * index and subindex boxes and then call bGet_Click synchronously, so every read also overwrites
 * the Get and Set boxes. A Set schedules a read-back of the same entry.
 */
namespace NetFCAT
{
	using Dalravik.GUI;
	using Dalravik.LINQ;
	using Dalravik.PLC.CAT;
	using Dalravik.UDP;
	using System;
	using System.Collections.Generic;
	using System.ComponentModel;
	using System.Drawing;
	using System.Windows.Forms;

	public class FormMbx : Form
	{
		private const byte BON_0 = 1;
		private const byte BON_1 = 2;
		private const byte BON_2 = 4;
		private IContainer components;
		private GroupBox groupBox1;
		private NumericUpDown numMbxSet;
		private Button bSet;
		private NumericUpDown numMbxId;
		private NumericUpDown numMbxSubid;
		private Button bGet;
		private CheckBox chkHexGet;
		private NumericUpDown numMbxGet;
		private Button bHomeMtd;
		private Button bHomeSpdSW;
		private Button bHomeAcl;
		private Button bIdErrCode;
		private CheckBox chkHexSet;
		private Button bHomeSpdZero;
		private Button bStoreParams;
		private Button bPolarStd;
		private Button bHaltOpt;
		private Button bLimitPosP;
		private Button bLimitPosN;
		private Button bGearShaft;
		private Button bGearMotor;
		private Button bLimitVel;
		private Button bEncodeResn;
		private Button bLimitAcl;
		private Button bLimitDcl;
		private Button bMotorRes;
		private Button bHomeList;
		private Button bSyncMode;
		private Button bCurrSyncMode;
		private Button bLimitMaxTorque;
		private Button button1;
		private Button button2;

		/// <summary>
		/// Drive number written first, as a little-endian ushort, in every request this form sends.
		/// </summary>
		public int HybridNo { get; set; }
		/// <summary>
		/// Copies FormMain.dp5 when the form is constructed, so a later change to that static is
		/// not seen here.
		/// </summary>
		private Udp5 dp5 = FormMain.dp5;

		public FormMbx()
		{
			this.InitializeComponent();
			// The designer leaves both value boxes with a Maximum of 0. Without these lines,
			// assigning any positive reply to Value would throw ArgumentOutOfRangeException.
			numMbxGet.Minimum = numMbxSet.Minimum = int.MinValue;
			numMbxGet.Maximum = numMbxSet.Maximum = int.MaxValue;
		}

		private void FormMbx_Load(object sender, EventArgs e)
		{
		}

		private void bGet_Click(object sender, EventArgs e)
		{
			var buff = new Dalravik.Utils.MemoryBuffer(20);
			buff.AppendLeUshort(HybridNo);
			buff.AppendLeUshort(FormGUIExt.intOf(numMbxId));
			buff.Append(FormGUIExt.intOf(numMbxSubid));
			// The reply is parsed as an int32 and copied into both boxes, so an edit in the Set
			// box starts from the value just read.
			int value = dp5.sendReply(CatCmd.ReadSDO2, buff.ToBytes).int32();
			numMbxSet.Value = numMbxGet.Value = value;
		}

		private void bSet_Click(object sender, EventArgs e)
		{
			var buff = new Dalravik.Utils.MemoryBuffer(20);
			buff.AppendLeUshort(HybridNo);
			buff.AppendLeUshort(FormGUIExt.intOf(numMbxId));
			buff.Append(FormGUIExt.intOf(numMbxSubid));
			buff.Append(FormGUIExt.intOf(numMbxSet).bs4());
			dp5.sendReply(CatCmd.WriteSDO2, buff.ToBytes);
			// Re-reads the entry 200 ms after the write so the Get box shows what the drive now
			// holds.
			ThreadExt.pool(false, () =>
			{
				Dalravik.LINQ.MonitorExt.wait(200);
				// The read-back touches controls, so it is marshalled back from the pool thread to
				// the UI thread.
				this.invoke(() =>
				{
					this.bGet_Click(sender, e);
				});
			});
		}

		private void chkHex_CheckedChanged(object sender, EventArgs e)
		{
			numMbxGet.Hexadecimal = chkHexGet.Checked;
		}

		private void chkHexSet_CheckedChanged(object sender, EventArgs e)
		{
			numMbxSet.Hexadecimal = chkHexSet.Checked;
		}

		private void bStoreParams_Click(object sender, EventArgs e)
		{
			DialogResult result = MessageBox.Show("Store ROM parameter", "EEPROM", MessageBoxButtons.OKCancel);
			if (result != DialogResult.OK)
			{
				return;
			}
			var buff = new Dalravik.Utils.MemoryBuffer(10);
			buff.AppendLeUshort(HybridNo);
			buff.Append(new byte[] { 2 });
			buff.Append(new byte[] { 1 });
			dp5.sendReply(CatCmd.WriteControl, buff.ToBytes);
			MessageBox.Show("Save request");
		}

		private void bHomeList_Click(object sender, EventArgs e)
		{
			numMbxId.Value = CANstd.Homing_method_list.intOf();
			numMbxSubid.Value = 0;
			bGet_Click(sender, e);
			// Subindex 0 gives the entry count. If it is 0, the loop is skipped and the message
			// box shows an empty list.
			int count = numMbxGet.Value.intOf();
			List<int> list = new List<int>();
			for (int k = 1; k <= count; k++)
			{
				numMbxSubid.Value = k;
				bGet_Click(sender, e);
				// Each entry is narrowed to short, so a raw 65535 is listed as -1.
				list.Add((short)numMbxGet.Value.intOf());
			}
			MessageBox.Show(list.ToArray().logOf(","), "Home method list");
		}

		private void bSyncMode_Click(object sender, EventArgs e)
		{
			numMbxId.Value = 7218;
			numMbxSubid.Value = 4;
			bGet_Click(sender, e);
			int mask = numMbxGet.Value.intOf();
			// A mask of 0 is treated as a failed read rather than as "no modes supported".
			if (mask == 0)
			{
				MessageBox.Show("Query fail");
				return;
			}
			// Each flag tests one BON bit. For example, a mask of 5 reports free-run and DCsync0
			// as true and SMevent as false.
			string msg = "Sync mode free-run{0},SMevent{1},DCsync0{2}"
			.format(
				mask.bitAndEq(BON_0).boolV(),
				mask.bitAndEq(BON_1).boolV(),
				mask.bitAndEq(BON_2).boolV()
			);
			MessageBox.Show(msg);
		}

		private void bCurrSyncMode_Click(object sender, EventArgs e)
		{
			numMbxId.Value = 7218;
			numMbxSubid.Value = 1;
			bGet_Click(sender, e);
			switch (numMbxGet.Value.intOf())
			{
				case 0:
					MessageBox.Show("Free-Run");
					break;
				case 1:
					MessageBox.Show("SM event");
					break;
				case 2:
					MessageBox.Show("DC");
					break;
				default:
					// Values other than 0, 1 and 2 show no message.
					break;
			}
		}

		protected override bool ProcessCmdKey(ref Message msg, Keys kd)
		{
			if (kd == Keys.Escape)
			{
				base.Close();
			}
			// Escape closes the form, and the key is still passed on to the base handler.
			return base.ProcessCmdKey(ref msg, kd);
		}

		private void bMbxGet_Click(object sender, EventArgs e)
		{
			// AccessibleDescription holds "index.subindex", parsed by intOf(true) and intOf(0). A
			// third field, as in "6091.2.10000", is not read.
			var d = (sender as Button).AccessibleDescription.split(".");
			numMbxId.Value = d[0].intOf(true);
			numMbxSubid.Value = d[1].intOf(0);
			bGet_Click(sender, e);
		}

		protected override void Dispose(bool disposing)
		{
			if (disposing && (components != null))
			{
				components.Dispose();
			}
			base.Dispose(disposing);
		}

		private void InitializeComponent()
		{
			System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(FormMbx));
			this.groupBox1 = new System.Windows.Forms.GroupBox();
			this.chkHexSet = new System.Windows.Forms.CheckBox();
			this.bStoreParams = new System.Windows.Forms.Button();
			this.chkHexGet = new System.Windows.Forms.CheckBox();
			this.numMbxGet = new System.Windows.Forms.NumericUpDown();
			this.numMbxSet = new System.Windows.Forms.NumericUpDown();
			this.bSet = new System.Windows.Forms.Button();
			this.numMbxId = new System.Windows.Forms.NumericUpDown();
			this.numMbxSubid = new System.Windows.Forms.NumericUpDown();
			this.bGet = new System.Windows.Forms.Button();
			this.bHomeMtd = new System.Windows.Forms.Button();
			this.bHomeSpdSW = new System.Windows.Forms.Button();
			this.bHomeAcl = new System.Windows.Forms.Button();
			this.bIdErrCode = new System.Windows.Forms.Button();
			this.bHomeSpdZero = new System.Windows.Forms.Button();
			this.bPolarStd = new System.Windows.Forms.Button();
			this.bHaltOpt = new System.Windows.Forms.Button();
			this.bLimitPosP = new System.Windows.Forms.Button();
			this.bLimitPosN = new System.Windows.Forms.Button();
			this.bGearShaft = new System.Windows.Forms.Button();
			this.bGearMotor = new System.Windows.Forms.Button();
			this.bLimitVel = new System.Windows.Forms.Button();
			this.bEncodeResn = new System.Windows.Forms.Button();
			this.bLimitAcl = new System.Windows.Forms.Button();
			this.bLimitDcl = new System.Windows.Forms.Button();
			this.bMotorRes = new System.Windows.Forms.Button();
			this.bHomeList = new System.Windows.Forms.Button();
			this.bSyncMode = new System.Windows.Forms.Button();
			this.bCurrSyncMode = new System.Windows.Forms.Button();
			this.bLimitMaxTorque = new System.Windows.Forms.Button();
			this.button1 = new System.Windows.Forms.Button();
			this.button2 = new System.Windows.Forms.Button();
			this.groupBox1.SuspendLayout();
			((System.ComponentModel.ISupportInitialize)(this.numMbxGet)).BeginInit();
			((System.ComponentModel.ISupportInitialize)(this.numMbxSet)).BeginInit();
			((System.ComponentModel.ISupportInitialize)(this.numMbxId)).BeginInit();
			((System.ComponentModel.ISupportInitialize)(this.numMbxSubid)).BeginInit();
			this.SuspendLayout();
			// 
			// groupBox1
			// 
			this.groupBox1.Controls.Add(this.chkHexSet);
			this.groupBox1.Controls.Add(this.bStoreParams);
			this.groupBox1.Controls.Add(this.chkHexGet);
			this.groupBox1.Controls.Add(this.numMbxGet);
			this.groupBox1.Controls.Add(this.numMbxSet);
			this.groupBox1.Controls.Add(this.bSet);
			this.groupBox1.Controls.Add(this.numMbxId);
			this.groupBox1.Controls.Add(this.numMbxSubid);
			this.groupBox1.Controls.Add(this.bGet);
			this.groupBox1.Location = new System.Drawing.Point(5, 18);
			this.groupBox1.Name = "groupBox1";
			this.groupBox1.Size = new System.Drawing.Size(255, 205);
			this.groupBox1.TabIndex = 0;
			this.groupBox1.TabStop = false;
			this.groupBox1.Text = "Mailbox";
			// 
			// chkHexSet
			// 
			this.chkHexSet.AutoSize = true;
			this.chkHexSet.Location = new System.Drawing.Point(204, 121);
			this.chkHexSet.Name = "chkHexSet";
			this.chkHexSet.Size = new System.Drawing.Size(46, 16);
			this.chkHexSet.TabIndex = 6;
			this.chkHexSet.Text = "Hex";
			this.chkHexSet.UseVisualStyleBackColor = true;
			this.chkHexSet.CheckedChanged += new System.EventHandler(this.chkHexSet_CheckedChanged);
			// 
			// bStoreParams
			// 
			this.bStoreParams.BackColor = System.Drawing.Color.FromArgb(((int)(((byte)(255)))), ((int)(((byte)(255)))), ((int)(((byte)(192)))));
			this.bStoreParams.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
			this.bStoreParams.Location = new System.Drawing.Point(12, 149);
			this.bStoreParams.Name = "bStoreParams";
			this.bStoreParams.Size = new System.Drawing.Size(75, 40);
			this.bStoreParams.TabIndex = 16;
			this.bStoreParams.Text = "Store\r\nParams";
			this.bStoreParams.UseVisualStyleBackColor = false;
			this.bStoreParams.Click += new System.EventHandler(this.bStoreParams_Click);
			// 
			// chkHexGet
			// 
			this.chkHexGet.AutoSize = true;
			this.chkHexGet.Location = new System.Drawing.Point(204, 82);
			this.chkHexGet.Name = "chkHexGet";
			this.chkHexGet.Size = new System.Drawing.Size(46, 16);
			this.chkHexGet.TabIndex = 4;
			this.chkHexGet.Text = "Hex";
			this.chkHexGet.UseVisualStyleBackColor = true;
			this.chkHexGet.CheckedChanged += new System.EventHandler(this.chkHex_CheckedChanged);
			// 
			// numMbxGet
			// 
			this.numMbxGet.Location = new System.Drawing.Point(100, 80);
			this.numMbxGet.Maximum = new decimal(new int[] {
			0,
			0,
			0,
			0});
			this.numMbxGet.Name = "numMbxGet";
			this.numMbxGet.ReadOnly = true;
			this.numMbxGet.Size = new System.Drawing.Size(100, 21);
			this.numMbxGet.TabIndex = 4;
			this.numMbxGet.TabStop = false;
			this.numMbxGet.TextAlign = System.Windows.Forms.HorizontalAlignment.Right;
			// 
			// numMbxSet
			// 
			this.numMbxSet.Location = new System.Drawing.Point(100, 119);
			this.numMbxSet.Maximum = new decimal(new int[] {
			0,
			0,
			0,
			0});
			this.numMbxSet.Name = "numMbxSet";
			this.numMbxSet.Size = new System.Drawing.Size(100, 21);
			this.numMbxSet.TabIndex = 5;
			this.numMbxSet.TextAlign = System.Windows.Forms.HorizontalAlignment.Right;
			// 
			// bSet
			// 
			this.bSet.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
			this.bSet.Location = new System.Drawing.Point(162, 149);
			this.bSet.Name = "bSet";
			this.bSet.Size = new System.Drawing.Size(75, 40);
			this.bSet.TabIndex = 7;
			this.bSet.Text = "Set";
			this.bSet.UseVisualStyleBackColor = true;
			this.bSet.Click += new System.EventHandler(this.bSet_Click);
			// 
			// numMbxId
			// 
			this.numMbxId.Hexadecimal = true;
			this.numMbxId.Location = new System.Drawing.Point(12, 26);
			this.numMbxId.Maximum = new decimal(new int[] {
			999999,
			0,
			0,
			0});
			this.numMbxId.Name = "numMbxId";
			this.numMbxId.Size = new System.Drawing.Size(100, 21);
			this.numMbxId.TabIndex = 1;
			this.numMbxId.TextAlign = System.Windows.Forms.HorizontalAlignment.Right;
			this.numMbxId.Value = new decimal(new int[] {
			24639,
			0,
			0,
			0});
			// 
			// numMbxSubid
			// 
			this.numMbxSubid.Location = new System.Drawing.Point(120, 26);
			this.numMbxSubid.Maximum = new decimal(new int[] {
			99,
			0,
			0,
			0});
			this.numMbxSubid.Name = "numMbxSubid";
			this.numMbxSubid.Size = new System.Drawing.Size(48, 21);
			this.numMbxSubid.TabIndex = 2;
			this.numMbxSubid.TextAlign = System.Windows.Forms.HorizontalAlignment.Right;
			// 
			// bGet
			// 
			this.bGet.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
			this.bGet.Location = new System.Drawing.Point(12, 71);
			this.bGet.Name = "bGet";
			this.bGet.Size = new System.Drawing.Size(75, 40);
			this.bGet.TabIndex = 3;
			this.bGet.Text = "Get";
			this.bGet.UseVisualStyleBackColor = true;
			this.bGet.Click += new System.EventHandler(this.bGet_Click);
			// 
			// bHomeMtd
			// 
			this.bHomeMtd.AccessibleDescription = "6098.0";
			this.bHomeMtd.BackColor = System.Drawing.Color.White;
			this.bHomeMtd.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
			this.bHomeMtd.Location = new System.Drawing.Point(266, 25);
			this.bHomeMtd.Name = "bHomeMtd";
			this.bHomeMtd.Size = new System.Drawing.Size(70, 40);
			this.bHomeMtd.TabIndex = 11;
			this.bHomeMtd.Text = "Home\r\nMethod";
			this.bHomeMtd.UseVisualStyleBackColor = false;
			this.bHomeMtd.Click += new System.EventHandler(this.bMbxGet_Click);
			// 
			// bHomeSpdSW
			// 
			this.bHomeSpdSW.AccessibleDescription = "6099.1";
			this.bHomeSpdSW.BackColor = System.Drawing.Color.White;
			this.bHomeSpdSW.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
			this.bHomeSpdSW.Location = new System.Drawing.Point(338, 25);
			this.bHomeSpdSW.Name = "bHomeSpdSW";
			this.bHomeSpdSW.Size = new System.Drawing.Size(70, 40);
			this.bHomeSpdSW.TabIndex = 12;
			this.bHomeSpdSW.Text = "HomeSpd\r\n(switch)";
			this.bHomeSpdSW.UseVisualStyleBackColor = false;
			this.bHomeSpdSW.Click += new System.EventHandler(this.bMbxGet_Click);
			// 
			// bHomeAcl
			// 
			this.bHomeAcl.AccessibleDescription = "609a.0";
			this.bHomeAcl.BackColor = System.Drawing.Color.White;
			this.bHomeAcl.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
			this.bHomeAcl.Location = new System.Drawing.Point(482, 25);
			this.bHomeAcl.Name = "bHomeAcl";
			this.bHomeAcl.Size = new System.Drawing.Size(70, 40);
			this.bHomeAcl.TabIndex = 14;
			this.bHomeAcl.Text = "Home\r\nAccel";
			this.bHomeAcl.UseVisualStyleBackColor = false;
			this.bHomeAcl.Click += new System.EventHandler(this.bMbxGet_Click);
			// 
			// bIdErrCode
			// 
			this.bIdErrCode.AccessibleDescription = "603f.0";
			this.bIdErrCode.BackColor = System.Drawing.SystemColors.Control;
			this.bIdErrCode.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
			this.bIdErrCode.Location = new System.Drawing.Point(266, 111);
			this.bIdErrCode.Name = "bIdErrCode";
			this.bIdErrCode.Size = new System.Drawing.Size(70, 40);
			this.bIdErrCode.TabIndex = 15;
			this.bIdErrCode.Text = "Err code";
			this.bIdErrCode.UseVisualStyleBackColor = false;
			this.bIdErrCode.Click += new System.EventHandler(this.bMbxGet_Click);
			// 
			// bHomeSpdZero
			// 
			this.bHomeSpdZero.AccessibleDescription = "6099.2";
			this.bHomeSpdZero.BackColor = System.Drawing.Color.White;
			this.bHomeSpdZero.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
			this.bHomeSpdZero.Location = new System.Drawing.Point(410, 25);
			this.bHomeSpdZero.Name = "bHomeSpdZero";
			this.bHomeSpdZero.Size = new System.Drawing.Size(70, 40);
			this.bHomeSpdZero.TabIndex = 13;
			this.bHomeSpdZero.Text = "HomeSpd\r\n(zero)";
			this.bHomeSpdZero.UseVisualStyleBackColor = false;
			this.bHomeSpdZero.Click += new System.EventHandler(this.bMbxGet_Click);
			// 
			// bPolarStd
			// 
			this.bPolarStd.AccessibleDescription = "607e.0";
			this.bPolarStd.BackColor = System.Drawing.Color.White;
			this.bPolarStd.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
			this.bPolarStd.Location = new System.Drawing.Point(266, 68);
			this.bPolarStd.Name = "bPolarStd";
			this.bPolarStd.Size = new System.Drawing.Size(70, 40);
			this.bPolarStd.TabIndex = 17;
			this.bPolarStd.Text = "Polarity\r\n(CiA402)";
			this.bPolarStd.UseVisualStyleBackColor = false;
			this.bPolarStd.Click += new System.EventHandler(this.bMbxGet_Click);
			// 
			// bHaltOpt
			// 
			this.bHaltOpt.AccessibleDescription = "605d.0";
			this.bHaltOpt.BackColor = System.Drawing.Color.White;
			this.bHaltOpt.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
			this.bHaltOpt.Location = new System.Drawing.Point(338, 111);
			this.bHaltOpt.Name = "bHaltOpt";
			this.bHaltOpt.Size = new System.Drawing.Size(70, 40);
			this.bHaltOpt.TabIndex = 20;
			this.bHaltOpt.Text = "Halt option";
			this.bHaltOpt.UseVisualStyleBackColor = false;
			this.bHaltOpt.Click += new System.EventHandler(this.bMbxGet_Click);
			// 
			// bLimitPosP
			// 
			this.bLimitPosP.AccessibleDescription = "607d.2";
			this.bLimitPosP.BackColor = System.Drawing.Color.White;
			this.bLimitPosP.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
			this.bLimitPosP.Location = new System.Drawing.Point(266, 154);
			this.bLimitPosP.Name = "bLimitPosP";
			this.bLimitPosP.Size = new System.Drawing.Size(70, 40);
			this.bLimitPosP.TabIndex = 21;
			this.bLimitPosP.Text = "Pos\r\nLimit(+)";
			this.bLimitPosP.UseVisualStyleBackColor = false;
			this.bLimitPosP.Click += new System.EventHandler(this.bMbxGet_Click);
			// 
			// bLimitPosN
			// 
			this.bLimitPosN.AccessibleDescription = "607d.1";
			this.bLimitPosN.BackColor = System.Drawing.Color.White;
			this.bLimitPosN.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
			this.bLimitPosN.Location = new System.Drawing.Point(338, 154);
			this.bLimitPosN.Name = "bLimitPosN";
			this.bLimitPosN.Size = new System.Drawing.Size(70, 40);
			this.bLimitPosN.TabIndex = 22;
			this.bLimitPosN.Text = "Pos\r\nLimit(-)";
			this.bLimitPosN.UseVisualStyleBackColor = false;
			this.bLimitPosN.Click += new System.EventHandler(this.bMbxGet_Click);
			// 
			// bGearShaft
			// 
			this.bGearShaft.AccessibleDescription = "6091.2.10000";
			this.bGearShaft.BackColor = System.Drawing.Color.White;
			this.bGearShaft.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
			this.bGearShaft.Location = new System.Drawing.Point(338, 275);
			this.bGearShaft.Name = "bGearShaft";
			this.bGearShaft.Size = new System.Drawing.Size(70, 40);
			this.bGearShaft.TabIndex = 25;
			this.bGearShaft.Text = "Gear ratio\r\n(Shaft)";
			this.bGearShaft.UseVisualStyleBackColor = false;
			this.bGearShaft.Click += new System.EventHandler(this.bMbxGet_Click);
			// 
			// bGearMotor
			// 
			this.bGearMotor.AccessibleDescription = "6091.1.1048576";
			this.bGearMotor.BackColor = System.Drawing.Color.White;
			this.bGearMotor.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
			this.bGearMotor.Location = new System.Drawing.Point(266, 275);
			this.bGearMotor.Name = "bGearMotor";
			this.bGearMotor.Size = new System.Drawing.Size(70, 40);
			this.bGearMotor.TabIndex = 24;
			this.bGearMotor.Text = "Gear ratio\r\n(Motor)";
			this.bGearMotor.UseVisualStyleBackColor = false;
			this.bGearMotor.Click += new System.EventHandler(this.bMbxGet_Click);
			// 
			// bLimitVel
			// 
			this.bLimitVel.AccessibleDescription = "607f.0";
			this.bLimitVel.BackColor = System.Drawing.Color.White;
			this.bLimitVel.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
			this.bLimitVel.Location = new System.Drawing.Point(410, 154);
			this.bLimitVel.Name = "bLimitVel";
			this.bLimitVel.Size = new System.Drawing.Size(70, 40);
			this.bLimitVel.TabIndex = 27;
			this.bLimitVel.Text = "Velocity\r\nLimit";
			this.bLimitVel.UseVisualStyleBackColor = false;
			this.bLimitVel.Click += new System.EventHandler(this.bMbxGet_Click);
			// 
			// bEncodeResn
			// 
			this.bEncodeResn.AccessibleDescription = "608f.1";
			this.bEncodeResn.BackColor = System.Drawing.SystemColors.Control;
			this.bEncodeResn.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
			this.bEncodeResn.Location = new System.Drawing.Point(410, 275);
			this.bEncodeResn.Name = "bEncodeResn";
			this.bEncodeResn.Size = new System.Drawing.Size(70, 40);
			this.bEncodeResn.TabIndex = 28;
			this.bEncodeResn.Text = "Encoder\r\nres.(RO)";
			this.bEncodeResn.UseVisualStyleBackColor = false;
			this.bEncodeResn.Click += new System.EventHandler(this.bMbxGet_Click);
			// 
			// bLimitAcl
			// 
			this.bLimitAcl.AccessibleDescription = "60c5.0";
			this.bLimitAcl.BackColor = System.Drawing.Color.White;
			this.bLimitAcl.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
			this.bLimitAcl.Location = new System.Drawing.Point(482, 154);
			this.bLimitAcl.Name = "bLimitAcl";
			this.bLimitAcl.Size = new System.Drawing.Size(70, 40);
			this.bLimitAcl.TabIndex = 30;
			this.bLimitAcl.Text = "Accel\r\nLimit";
			this.bLimitAcl.UseVisualStyleBackColor = false;
			this.bLimitAcl.Click += new System.EventHandler(this.bMbxGet_Click);
			// 
			// bLimitDcl
			// 
			this.bLimitDcl.AccessibleDescription = "60c6.0";
			this.bLimitDcl.BackColor = System.Drawing.Color.White;
			this.bLimitDcl.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
			this.bLimitDcl.Location = new System.Drawing.Point(554, 154);
			this.bLimitDcl.Name = "bLimitDcl";
			this.bLimitDcl.Size = new System.Drawing.Size(70, 40);
			this.bLimitDcl.TabIndex = 31;
			this.bLimitDcl.Text = "Decel\r\nLimit";
			this.bLimitDcl.UseVisualStyleBackColor = false;
			this.bLimitDcl.Click += new System.EventHandler(this.bMbxGet_Click);
			// 
			// bMotorRes
			// 
			this.bMotorRes.AccessibleDescription = "608f.2";
			this.bMotorRes.BackColor = System.Drawing.SystemColors.Control;
			this.bMotorRes.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
			this.bMotorRes.Location = new System.Drawing.Point(482, 275);
			this.bMotorRes.Name = "bMotorRes";
			this.bMotorRes.Size = new System.Drawing.Size(70, 40);
			this.bMotorRes.TabIndex = 32;
			this.bMotorRes.Text = "Motor\r\nres.(RO)";
			this.bMotorRes.UseVisualStyleBackColor = false;
			this.bMotorRes.Click += new System.EventHandler(this.bMbxGet_Click);
			// 
			// bHomeList
			// 
			this.bHomeList.BackColor = System.Drawing.Color.White;
			this.bHomeList.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
			this.bHomeList.Location = new System.Drawing.Point(554, 25);
			this.bHomeList.Name = "bHomeList";
			this.bHomeList.Size = new System.Drawing.Size(70, 40);
			this.bHomeList.TabIndex = 33;
			this.bHomeList.Text = "Home\r\nList";
			this.bHomeList.UseVisualStyleBackColor = false;
			this.bHomeList.Click += new System.EventHandler(this.bHomeList_Click);
			// 
			// bSyncMode
			// 
			this.bSyncMode.BackColor = System.Drawing.Color.White;
			this.bSyncMode.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
			this.bSyncMode.Location = new System.Drawing.Point(17, 229);
			this.bSyncMode.Name = "bSyncMode";
			this.bSyncMode.Size = new System.Drawing.Size(75, 40);
			this.bSyncMode.TabIndex = 34;
			this.bSyncMode.Text = "Support\r\nsync mod";
			this.bSyncMode.UseVisualStyleBackColor = false;
			this.bSyncMode.Click += new System.EventHandler(this.bSyncMode_Click);
			// 
			// bCurrSyncMode
			// 
			this.bCurrSyncMode.BackColor = System.Drawing.Color.White;
			this.bCurrSyncMode.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
			this.bCurrSyncMode.Location = new System.Drawing.Point(17, 275);
			this.bCurrSyncMode.Name = "bCurrSyncMode";
			this.bCurrSyncMode.Size = new System.Drawing.Size(75, 40);
			this.bCurrSyncMode.TabIndex = 35;
			this.bCurrSyncMode.Text = "Curr\r\nsync mod";
			this.bCurrSyncMode.UseVisualStyleBackColor = false;
			this.bCurrSyncMode.Click += new System.EventHandler(this.bCurrSyncMode_Click);
			// 
			// bLimitMaxTorque
			// 
			this.bLimitMaxTorque.AccessibleDescription = "6072.0";
			this.bLimitMaxTorque.BackColor = System.Drawing.Color.White;
			this.bLimitMaxTorque.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
			this.bLimitMaxTorque.Location = new System.Drawing.Point(266, 197);
			this.bLimitMaxTorque.Name = "bLimitMaxTorque";
			this.bLimitMaxTorque.Size = new System.Drawing.Size(70, 40);
			this.bLimitMaxTorque.TabIndex = 36;
			this.bLimitMaxTorque.Text = "Max\r\nTorque";
			this.bLimitMaxTorque.UseVisualStyleBackColor = false;
			this.bLimitMaxTorque.Click += new System.EventHandler(this.bMbxGet_Click);
			// 
			// button1
			// 
			this.button1.AccessibleDescription = "6080.0";
			this.button1.BackColor = System.Drawing.Color.White;
			this.button1.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
			this.button1.Location = new System.Drawing.Point(338, 197);
			this.button1.Name = "button1";
			this.button1.Size = new System.Drawing.Size(70, 40);
			this.button1.TabIndex = 37;
			this.button1.Text = "Max Spd\r\n(r/min)";
			this.button1.UseVisualStyleBackColor = false;
			this.button1.Click += new System.EventHandler(this.bMbxGet_Click);
			// 
			// button2
			// 
			this.button2.AccessibleDescription = "6087.0";
			this.button2.BackColor = System.Drawing.Color.White;
			this.button2.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
			this.button2.Location = new System.Drawing.Point(554, 197);
			this.button2.Name = "button2";
			this.button2.Size = new System.Drawing.Size(70, 40);
			this.button2.TabIndex = 24;
			this.button2.Text = "Torque\r\nSlope";
			this.button2.UseVisualStyleBackColor = false;
			this.button2.Click += new System.EventHandler(this.bMbxGet_Click);
			// 
			// FormMbx
			// 
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.None;
			this.ClientSize = new System.Drawing.Size(634, 341);
			this.Controls.Add(this.button1);
			this.Controls.Add(this.bLimitMaxTorque);
			this.Controls.Add(this.bCurrSyncMode);
			this.Controls.Add(this.bSyncMode);
			this.Controls.Add(this.bHomeList);
			this.Controls.Add(this.bMotorRes);
			this.Controls.Add(this.bLimitDcl);
			this.Controls.Add(this.bLimitAcl);
			this.Controls.Add(this.bEncodeResn);
			this.Controls.Add(this.bLimitVel);
			this.Controls.Add(this.bGearShaft);
			this.Controls.Add(this.button2);
			this.Controls.Add(this.bGearMotor);
			this.Controls.Add(this.bLimitPosN);
			this.Controls.Add(this.bLimitPosP);
			this.Controls.Add(this.bHaltOpt);
			this.Controls.Add(this.bPolarStd);
			this.Controls.Add(this.bHomeSpdZero);
			this.Controls.Add(this.bIdErrCode);
			this.Controls.Add(this.bHomeAcl);
			this.Controls.Add(this.bHomeSpdSW);
			this.Controls.Add(this.bHomeMtd);
			this.Controls.Add(this.groupBox1);
			this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
			this.MaximizeBox = false;
			this.MinimizeBox = false;
			this.Name = "FormMbx";
			this.ShowInTaskbar = false;
			this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
			this.Text = "Mailbox";
			this.Load += new System.EventHandler(this.FormMbx_Load);
			this.groupBox1.ResumeLayout(false);
			this.groupBox1.PerformLayout();
			((System.ComponentModel.ISupportInitialize)(this.numMbxGet)).EndInit();
			((System.ComponentModel.ISupportInitialize)(this.numMbxSet)).EndInit();
			((System.ComponentModel.ISupportInitialize)(this.numMbxId)).EndInit();
			((System.ComponentModel.ISupportInitialize)(this.numMbxSubid)).EndInit();
			this.ResumeLayout(false);
		}
	}
}

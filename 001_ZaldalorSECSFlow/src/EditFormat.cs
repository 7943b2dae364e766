/*
 * Edits one node of a format tree in a modeless dialog. ShowWithFormat copies the node's IFormat
 * into the controls, selects the radio button for its type and shows the form, owned by the given
 * window. Picking another type radio calls Replace, which puts a new format object on the node and
 * in the shared format field, so every later handler works on the replacement. Type and
 * fixed-length changes reach the format at once. OK checks the input, writes name, value, length
 * and the strict flag, refreshes the node and disposes the form. Cancel and Escape close the form
 * without writing those fields.
 */
using Dalravik.SECSFlow.Core.Object;
using Zaldalor.SECSFlow.Tree;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Text;
using System.Windows.Forms;

namespace Zaldalor.SECSFlow
{
	public class EditFormat : Form
	{
		public EditFormat() : base()
		{
			InitializeComponent();
		}

		/// <summary>
		/// Escape closes the form, and the key is still passed on to the base handling.
		/// </summary>
		protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
		{
			if (keyData == Keys.Escape) Close();

			return base.ProcessCmdKey(ref msg, keyData);
		} 

		/// <summary>
		/// The tree node being edited. Its SxFormat is swapped whenever the type changes.
		/// </summary>
		private TreeFormat treeFormat;
		/// <summary>
		/// The node's current format. Replace keeps it equal to treeFormat.SxFormat.
		/// </summary>
		private IFormat format;

		public void ShowWithFormat(IWin32Window main, TreeFormat treeFormat)
		{
			this.treeFormat = treeFormat;

			format = treeFormat.SxFormat;

			textName.Text = format.Name;
			textValue.Text = format.Value;

			chkStrictValue.Checked = format.StrictValue;

			// Setting the length fires numLength_ValueChanged, which can pad, cut or overwrite
			// textValue. FixedLengthUpdate therefore runs afterwards and writes format.Value back.
			numLength.Value = format.Length;

			// The type handlers return early when the format already has the radio's type, so
			// selecting the current type's radio never replaces the format.
			SelectRadioType();
			FixedLengthUpdate();

			// Any exception thrown by Show is swallowed, and the value box is still focused.
			try
			{
				Show(main);
			}
			catch { }
			finally
			{
				textValue.Focus();
			}

			List<int> _index = new List<int>() { };
			CollectIndexes(_index, treeFormat);
			string _idx = string.Empty;
			// CollectIndexes collects indices from this node up to the root, so the loop skips the root's own
			// index and walks back to build a root-first path. Example: child 2 of child 0 under
			// root index 5 gives [2,0,5], shown as "0,2".
			for (int _i = _index.Count - 2; _i >= 0; _i--)
			{
				_idx += _index[_i].ToString() + ",";
			}
			// Drops the trailing comma left by the loop.
			lblIdx.Text = _idx.Substring(0, _idx.Length - 1);
		}

		/// <summary>
		/// Recurses from the given node up through its parents. The last entry added is the root's
		/// index.
		/// </summary>
		private void CollectIndexes(List<int> indexes, TreeNode node)
		{
			indexes.Add(node.Index);
			if (node.Parent != null) CollectIndexes(indexes, node.Parent);
		}

		/// <summary>
		/// Forces the fixed-length rules for the current format type. Non-ASCII, non-list formats
		/// are always fixed and the box is locked. Lists with more than one child are also forced
		/// to fixed.
		/// </summary>
		private void FixedLengthUpdate()
		{
			chkFixedLength.Checked = format.IsFixedLength;
			textValue.Text = format.Value;

			if (!format.IsAsciiFormat && !format.IsListFormat)
			{
				chkFixedLength.Enabled = false;
				chkFixedLength.Checked = true;
			}

			if (format.IsListFormat && format.Children.Count > 1)
			{
				// Checking the box fires chkFixedLength_CheckedChanged, which stores the flag on
				// the format and, for a list, sets the length to the child count.
				chkFixedLength.Checked = true;
				chkFixedLength.Enabled = false;
			}

			if (!format.IsListFormat) return;

			var list = format as ListFormat;
			// The list's own Length overrides the child count set by the checkbox handler.
			numLength.Value = list.Length;
		}


		/// <summary>
		/// 필수 디자이너 변수입니다.
		/// </summary>
		private System.ComponentModel.IContainer components = null;

		/// <summary>
		/// 사용중인 모든 리소스를 정리합니다.
		/// </summary>
		/// <param name="disposing">관리되는 리소스를 삭제해야 하면 true이고, 그렇지 않으면 false입니다.</param>
		protected override void Dispose(bool disposing)
		{
			if (disposing && (components != null))
			{
				components.Dispose();
			}
			base.Dispose(disposing);
		}

		#region Windows Form 디자이너에서 생성한 코드

		/// <summary>
		/// 디자이너 지원에 필요한 메서드입니다. 
		/// 이 메서드의 내용을 코드 편집기로 수정하지 마세요.
		/// </summary>
		private void InitializeComponent()
		{
			this.textName = new System.Windows.Forms.TextBox();
			this.groupBox1 = new System.Windows.Forms.GroupBox();
			this.radioX = new System.Windows.Forms.RadioButton();
			this.radioBinary = new System.Windows.Forms.RadioButton();
			this.radioF8 = new System.Windows.Forms.RadioButton();
			this.radioF4 = new System.Windows.Forms.RadioButton();
			this.radioBool = new System.Windows.Forms.RadioButton();
			this.radioUint8 = new System.Windows.Forms.RadioButton();
			this.radioUint4 = new System.Windows.Forms.RadioButton();
			this.radioUint2 = new System.Windows.Forms.RadioButton();
			this.radioUint1 = new System.Windows.Forms.RadioButton();
			this.radioInt8 = new System.Windows.Forms.RadioButton();
			this.radioInt4 = new System.Windows.Forms.RadioButton();
			this.radioInt2 = new System.Windows.Forms.RadioButton();
			this.radioInt1 = new System.Windows.Forms.RadioButton();
			this.radioA = new System.Windows.Forms.RadioButton();
			this.radioL = new System.Windows.Forms.RadioButton();
			this.chkFixedLength = new System.Windows.Forms.CheckBox();
			this.label1 = new System.Windows.Forms.Label();
			this.label2 = new System.Windows.Forms.Label();
			this.textValue = new System.Windows.Forms.TextBox();
			this.btnOK = new System.Windows.Forms.Button();
			this.btnCancel = new System.Windows.Forms.Button();
			this.groupBox2 = new System.Windows.Forms.GroupBox();
			this.label3 = new System.Windows.Forms.Label();
			this.chkStrictValue = new System.Windows.Forms.CheckBox();
			this.numLength = new System.Windows.Forms.NumericUpDown();
			this.chkHexValue = new System.Windows.Forms.CheckBox();
			this.lblIdx = new System.Windows.Forms.Label();
			this.groupBox1.SuspendLayout();
			this.groupBox2.SuspendLayout();
			((System.ComponentModel.ISupportInitialize)(this.numLength)).BeginInit();
			this.SuspendLayout();
			// 
			// textName
			// 
			this.textName.Location = new System.Drawing.Point(79, 168);
			this.textName.Name = "textName";
			this.textName.Size = new System.Drawing.Size(335, 26);
			this.textName.TabIndex = 1;
			// 
			// groupBox1
			// 
			this.groupBox1.Controls.Add(this.radioX);
			this.groupBox1.Controls.Add(this.radioBinary);
			this.groupBox1.Controls.Add(this.radioF8);
			this.groupBox1.Controls.Add(this.radioF4);
			this.groupBox1.Controls.Add(this.radioBool);
			this.groupBox1.Controls.Add(this.radioUint8);
			this.groupBox1.Controls.Add(this.radioUint4);
			this.groupBox1.Controls.Add(this.radioUint2);
			this.groupBox1.Controls.Add(this.radioUint1);
			this.groupBox1.Controls.Add(this.radioInt8);
			this.groupBox1.Controls.Add(this.radioInt4);
			this.groupBox1.Controls.Add(this.radioInt2);
			this.groupBox1.Controls.Add(this.radioInt1);
			this.groupBox1.Controls.Add(this.radioA);
			this.groupBox1.Controls.Add(this.radioL);
			this.groupBox1.Font = new System.Drawing.Font("Calibri", 11.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
			this.groupBox1.Location = new System.Drawing.Point(10, 10);
			this.groupBox1.Name = "groupBox1";
			this.groupBox1.Size = new System.Drawing.Size(229, 142);
			this.groupBox1.TabIndex = 0;
			this.groupBox1.TabStop = false;
			// 
			// radioX
			// 
			this.radioX.Location = new System.Drawing.Point(174, 15);
			this.radioX.Name = "radioX";
			this.radioX.Size = new System.Drawing.Size(42, 21);
			this.radioX.TabIndex = 11;
			this.radioX.TabStop = true;
			this.radioX.Text = "X";
			this.radioX.UseVisualStyleBackColor = true;
			this.radioX.CheckedChanged += new System.EventHandler(this.radioX_CheckedChanged);
			// 
			// radioBinary
			// 
			this.radioBinary.Location = new System.Drawing.Point(121, 15);
			this.radioBinary.Name = "radioBinary";
			this.radioBinary.Size = new System.Drawing.Size(42, 21);
			this.radioBinary.TabIndex = 11;
			this.radioBinary.TabStop = true;
			this.radioBinary.Text = "&B";
			this.radioBinary.UseVisualStyleBackColor = true;
			this.radioBinary.CheckedChanged += new System.EventHandler(this.radioBinary_CheckedChanged);
			// 
			// radioF8
			// 
			this.radioF8.Location = new System.Drawing.Point(68, 111);
			this.radioF8.Name = "radioF8";
			this.radioF8.Size = new System.Drawing.Size(42, 21);
			this.radioF8.TabIndex = 10;
			this.radioF8.TabStop = true;
			this.radioF8.Text = "F&8";
			this.radioF8.UseVisualStyleBackColor = true;
			this.radioF8.CheckedChanged += new System.EventHandler(this.radioF8_CheckedChanged);
			// 
			// radioF4
			// 
			this.radioF4.Location = new System.Drawing.Point(15, 111);
			this.radioF4.Name = "radioF4";
			this.radioF4.Size = new System.Drawing.Size(42, 21);
			this.radioF4.TabIndex = 10;
			this.radioF4.TabStop = true;
			this.radioF4.Text = "F&4";
			this.radioF4.UseVisualStyleBackColor = true;
			this.radioF4.CheckedChanged += new System.EventHandler(this.radioF4_CheckedChanged);
			// 
			// radioBool
			// 
			this.radioBool.Location = new System.Drawing.Point(121, 111);
			this.radioBool.Name = "radioBool";
			this.radioBool.Size = new System.Drawing.Size(100, 21);
			this.radioBool.TabIndex = 10;
			this.radioBool.TabStop = true;
			this.radioBool.Text = "BOOLEA&N";
			this.radioBool.UseVisualStyleBackColor = true;
			this.radioBool.CheckedChanged += new System.EventHandler(this.radioBool_CheckedChanged);
			// 
			// radioUint8
			// 
			this.radioUint8.Location = new System.Drawing.Point(174, 79);
			this.radioUint8.Name = "radioUint8";
			this.radioUint8.Size = new System.Drawing.Size(42, 21);
			this.radioUint8.TabIndex = 23;
			this.radioUint8.TabStop = true;
			this.radioUint8.Text = "&U8";
			this.radioUint8.UseVisualStyleBackColor = true;
			this.radioUint8.CheckedChanged += new System.EventHandler(this.radioUint8_CheckedChanged);
			// 
			// radioUint4
			// 
			this.radioUint4.Location = new System.Drawing.Point(121, 79);
			this.radioUint4.Name = "radioUint4";
			this.radioUint4.Size = new System.Drawing.Size(42, 21);
			this.radioUint4.TabIndex = 22;
			this.radioUint4.TabStop = true;
			this.radioUint4.Text = "&U4";
			this.radioUint4.UseVisualStyleBackColor = true;
			this.radioUint4.CheckedChanged += new System.EventHandler(this.radioUint4_CheckedChanged);
			// 
			// radioUint2
			// 
			this.radioUint2.Location = new System.Drawing.Point(68, 79);
			this.radioUint2.Name = "radioUint2";
			this.radioUint2.Size = new System.Drawing.Size(42, 21);
			this.radioUint2.TabIndex = 21;
			this.radioUint2.TabStop = true;
			this.radioUint2.Text = "&U2";
			this.radioUint2.UseVisualStyleBackColor = true;
			this.radioUint2.CheckedChanged += new System.EventHandler(this.radioUint2_CheckedChanged);
			// 
			// radioUint1
			// 
			this.radioUint1.Location = new System.Drawing.Point(15, 79);
			this.radioUint1.Name = "radioUint1";
			this.radioUint1.Size = new System.Drawing.Size(42, 21);
			this.radioUint1.TabIndex = 20;
			this.radioUint1.TabStop = true;
			this.radioUint1.Text = "&U1";
			this.radioUint1.UseVisualStyleBackColor = true;
			this.radioUint1.CheckedChanged += new System.EventHandler(this.radioUint1_CheckedChanged);
			// 
			// radioInt8
			// 
			this.radioInt8.Location = new System.Drawing.Point(174, 47);
			this.radioInt8.Name = "radioInt8";
			this.radioInt8.Size = new System.Drawing.Size(42, 21);
			this.radioInt8.TabIndex = 13;
			this.radioInt8.TabStop = true;
			this.radioInt8.Text = "&I8";
			this.radioInt8.UseVisualStyleBackColor = true;
			this.radioInt8.CheckedChanged += new System.EventHandler(this.radioInt8_CheckedChanged);
			// 
			// radioInt4
			// 
			this.radioInt4.Location = new System.Drawing.Point(121, 47);
			this.radioInt4.Name = "radioInt4";
			this.radioInt4.Size = new System.Drawing.Size(42, 21);
			this.radioInt4.TabIndex = 12;
			this.radioInt4.TabStop = true;
			this.radioInt4.Text = "&I4";
			this.radioInt4.UseVisualStyleBackColor = true;
			this.radioInt4.CheckedChanged += new System.EventHandler(this.radioInt4_CheckedChanged);
			// 
			// radioInt2
			// 
			this.radioInt2.Location = new System.Drawing.Point(68, 47);
			this.radioInt2.Name = "radioInt2";
			this.radioInt2.Size = new System.Drawing.Size(42, 21);
			this.radioInt2.TabIndex = 11;
			this.radioInt2.TabStop = true;
			this.radioInt2.Text = "&I2";
			this.radioInt2.UseVisualStyleBackColor = true;
			this.radioInt2.CheckedChanged += new System.EventHandler(this.radioInt2_CheckedChanged);
			// 
			// radioInt1
			// 
			this.radioInt1.Location = new System.Drawing.Point(15, 47);
			this.radioInt1.Name = "radioInt1";
			this.radioInt1.Size = new System.Drawing.Size(42, 21);
			this.radioInt1.TabIndex = 10;
			this.radioInt1.TabStop = true;
			this.radioInt1.Text = "&I1";
			this.radioInt1.UseVisualStyleBackColor = true;
			this.radioInt1.CheckedChanged += new System.EventHandler(this.radioInt1_CheckedChanged);
			// 
			// radioA
			// 
			this.radioA.Location = new System.Drawing.Point(68, 15);
			this.radioA.Name = "radioA";
			this.radioA.Size = new System.Drawing.Size(42, 21);
			this.radioA.TabIndex = 10;
			this.radioA.TabStop = true;
			this.radioA.Text = "&A";
			this.radioA.UseVisualStyleBackColor = true;
			this.radioA.CheckedChanged += new System.EventHandler(this.radioA_CheckedChanged);
			// 
			// radioL
			// 
			this.radioL.Location = new System.Drawing.Point(15, 15);
			this.radioL.Name = "radioL";
			this.radioL.Size = new System.Drawing.Size(42, 21);
			this.radioL.TabIndex = 10;
			this.radioL.TabStop = true;
			this.radioL.Text = "&L";
			this.radioL.UseVisualStyleBackColor = true;
			this.radioL.CheckedChanged += new System.EventHandler(this.radioL_CheckedChanged);
			// 
			// chkFixedLength
			// 
			this.chkFixedLength.Location = new System.Drawing.Point(11, 80);
			this.chkFixedLength.Name = "chkFixedLength";
			this.chkFixedLength.Size = new System.Drawing.Size(100, 25);
			this.chkFixedLength.TabIndex = 12;
			this.chkFixedLength.Text = "&Fixed Length";
			this.chkFixedLength.UseVisualStyleBackColor = true;
			this.chkFixedLength.CheckedChanged += new System.EventHandler(this.chkFixedLength_CheckedChanged);
			// 
			// label1
			// 
			this.label1.AutoSize = true;
			this.label1.Location = new System.Drawing.Point(10, 172);
			this.label1.Name = "label1";
			this.label1.Size = new System.Drawing.Size(46, 18);
			this.label1.TabIndex = 2;
			this.label1.Text = "NAME";
			// 
			// label2
			// 
			this.label2.AutoSize = true;
			this.label2.Location = new System.Drawing.Point(10, 229);
			this.label2.Name = "label2";
			this.label2.Size = new System.Drawing.Size(47, 18);
			this.label2.TabIndex = 3;
			this.label2.Text = "VALUE";
			// 
			// textValue
			// 
			this.textValue.Location = new System.Drawing.Point(79, 196);
			this.textValue.Multiline = true;
			this.textValue.Name = "textValue";
			this.textValue.Size = new System.Drawing.Size(335, 84);
			this.textValue.TabIndex = 2;
			this.textValue.TextChanged += new System.EventHandler(this.textValue_TextChanged);
			// 
			// btnOK
			// 
			this.btnOK.Location = new System.Drawing.Point(223, 290);
			this.btnOK.Name = "btnOK";
			this.btnOK.Size = new System.Drawing.Size(90, 35);
			this.btnOK.TabIndex = 3;
			this.btnOK.Text = "&OK";
			this.btnOK.UseVisualStyleBackColor = false;
			this.btnOK.Click += new System.EventHandler(this.btnOK_Click);
			// 
			// btnCancel
			// 
			this.btnCancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
			this.btnCancel.Location = new System.Drawing.Point(318, 290);
			this.btnCancel.Name = "btnCancel";
			this.btnCancel.Size = new System.Drawing.Size(90, 35);
			this.btnCancel.TabIndex = 4;
			this.btnCancel.Text = "&Cancel";
			this.btnCancel.UseVisualStyleBackColor = false;
			this.btnCancel.Click += new System.EventHandler(this.btnCancel_Click);
			// 
			// groupBox2
			// 
			this.groupBox2.Controls.Add(this.label3);
			this.groupBox2.Controls.Add(this.chkStrictValue);
			this.groupBox2.Controls.Add(this.numLength);
			this.groupBox2.Controls.Add(this.chkFixedLength);
			this.groupBox2.Location = new System.Drawing.Point(249, 10);
			this.groupBox2.Name = "groupBox2";
			this.groupBox2.Size = new System.Drawing.Size(165, 142);
			this.groupBox2.TabIndex = 12;
			this.groupBox2.TabStop = false;
			// 
			// label3
			// 
			this.label3.AutoSize = true;
			this.label3.Location = new System.Drawing.Point(11, 115);
			this.label3.Name = "label3";
			this.label3.Size = new System.Drawing.Size(50, 18);
			this.label3.TabIndex = 16;
			this.label3.Text = "Length";
			// 
			// chkStrictValue
			// 
			this.chkStrictValue.Location = new System.Drawing.Point(11, 20);
			this.chkStrictValue.Name = "chkStrictValue";
			this.chkStrictValue.Size = new System.Drawing.Size(100, 25);
			this.chkStrictValue.TabIndex = 11;
			this.chkStrictValue.Text = "Strict Value";
			this.chkStrictValue.UseVisualStyleBackColor = true;
			// 
			// numLength
			// 
			this.numLength.Location = new System.Drawing.Point(79, 110);
			this.numLength.Maximum = new decimal(new int[] {
            2100000000,
            0,
            0,
            0});
			this.numLength.Name = "numLength";
			this.numLength.Size = new System.Drawing.Size(80, 26);
			this.numLength.TabIndex = 13;
			this.numLength.TextAlign = System.Windows.Forms.HorizontalAlignment.Right;
			this.numLength.ValueChanged += new System.EventHandler(this.numLength_ValueChanged);
			// 
			// chkHexValue
			// 
			this.chkHexValue.AutoSize = true;
			this.chkHexValue.Location = new System.Drawing.Point(10, 258);
			this.chkHexValue.Name = "chkHexValue";
			this.chkHexValue.Size = new System.Drawing.Size(51, 22);
			this.chkHexValue.TabIndex = 13;
			this.chkHexValue.Text = "HEX";
			this.chkHexValue.UseVisualStyleBackColor = true;
			// 
			// lblIdx
			// 
			this.lblIdx.AutoSize = true;
			this.lblIdx.Location = new System.Drawing.Point(13, 302);
			this.lblIdx.Name = "lblIdx";
			this.lblIdx.Size = new System.Drawing.Size(46, 18);
			this.lblIdx.TabIndex = 14;
			this.lblIdx.Text = "label4";
			this.lblIdx.Click += new System.EventHandler(this.lblIdx_Click);
			// 
			// EditFormat
			// 
			this.AcceptButton = this.btnOK;
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.None;
			this.CancelButton = this.btnCancel;
			this.ClientSize = new System.Drawing.Size(420, 333);
			this.ControlBox = false;
			this.Controls.Add(this.lblIdx);
			this.Controls.Add(this.chkHexValue);
			this.Controls.Add(this.groupBox2);
			this.Controls.Add(this.btnCancel);
			this.Controls.Add(this.btnOK);
			this.Controls.Add(this.textValue);
			this.Controls.Add(this.label2);
			this.Controls.Add(this.label1);
			this.Controls.Add(this.groupBox1);
			this.Controls.Add(this.textName);
			this.Font = new System.Drawing.Font("Calibri", 11.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedSingle;
			this.MaximizeBox = false;
			this.MinimizeBox = false;
			this.Name = "EditFormat";
			this.ShowIcon = false;
			this.ShowInTaskbar = false;
			this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
			this.Text = "Edit Format";
			this.groupBox1.ResumeLayout(false);
			this.groupBox2.ResumeLayout(false);
			this.groupBox2.PerformLayout();
			((System.ComponentModel.ISupportInitialize)(this.numLength)).EndInit();
			this.ResumeLayout(false);
			this.PerformLayout();
		}
		#endregion

		/// <summary>
		/// Controls built in InitializeComponent. groupBox1 holds the type radios; groupBox2 holds
		/// the strict, fixed-length and length controls.
		/// </summary>
		TextBox textName;

		GroupBox groupBox1;

		Label label1;
		Label label2;
		TextBox textValue;
		Button btnOK;
		RadioButton radioBool;
		RadioButton radioUint8;
		RadioButton radioUint4;
		RadioButton radioUint2;
		RadioButton radioUint1;
		RadioButton radioInt8;
		RadioButton radioInt4;
		RadioButton radioInt2;
		RadioButton radioInt1;
		RadioButton radioA;
		RadioButton radioL;
		RadioButton radioF8;
		RadioButton radioF4;
		Button btnCancel;
		CheckBox chkFixedLength;
		GroupBox groupBox2;
		NumericUpDown numLength;
		RadioButton radioBinary;
		RadioButton radioX;
		CheckBox chkHexValue;
		CheckBox chkStrictValue;
		private Label label3;
		private Label lblIdx;

		/// <summary>
		/// Maps the format's LogType text to its radio. An unknown type selects no radio.
		/// </summary>
		private void SelectRadioType()
		{
			switch (treeFormat.SxFormat.LogType)
			{
				case "L": radioL.Select(); break;
				case "A": radioA.Select(); break;
				case "B": radioBinary.Select(); break;
				case "BOOLEAN": radioBool.Select(); break;
				case "I1": radioInt1.Select(); break;
				case "I2": radioInt2.Select(); break;
				case "I4": radioInt4.Select(); break;
				case "I8": radioInt8.Select(); break;
				case "U1": radioUint1.Select(); break;
				case "U2": radioUint2.Select(); break;
				case "U4": radioUint4.Select(); break;
				case "U8": radioUint8.Select(); break;
				case "F4": radioF4.Select(); break;
				case "F8": radioF8.Select(); break;
				case "X": radioX.Select(); break;
			}
		}

		/// <summary>
		/// Each branch writes only the fields its type uses. A return inside a branch leaves the
		/// format unchanged and the dialog open.
		/// </summary>
		private void btnOK_Click(object sender, EventArgs e)
		{
			try
			{
				if (radioL.Checked)
				{
					// A list that is not fixed length needs a name and a length of at least 1.
					if (!chkFixedLength.Checked)
					{
						if (textName.Text.Trim().Length < 1)
						{
							MessageBox.Show("List variable need name");
							return;
						}

						if ((int)numLength.Value < 1)
						{
							MessageBox.Show("List variable more length 1");
							return;
						}
					}

					// For lists, only the fixed flag and length are stored; the value text is not
					// used.
					format.IsFixedLength = chkFixedLength.Checked;
					format.Length = (int)numLength.Value;
				}
				else if (radioA.Checked)
				{
					format.Length = (int)numLength.Value;

					// ASCII text is stored untrimmed, so the space padding added by
					// numLength_ValueChanged is kept.
					format.Value = textValue.Text;
				}
				else if (radioBinary.Checked)
				{
					string _val = textValue.Text.Trim();

					if (_val.Length > 0)
					{
						var _av = _val.Split(' ');
						string _bin = string.Empty;
						// Each space-separated token is parsed as one byte in base 16 or 10 and
						// stored in decimal. Example: "0A FF" with HEX checked is stored as "10
						// 255". A token that does not parse throws; the catch below reports it and
						// the dialog stays open.
						int _radix = chkHexValue.Checked ? 16 : 10;
						foreach (var x in _av)
							_bin += Convert.ToByte(x, _radix).ToString() + " ";

						format.Value = _bin.TrimEnd();
					}
					else
						format.Value = string.Empty;

					format.Length = (int)numLength.Value;
				}
				else
				{
					// All other types store the trimmed text as typed. No parsing happens here.
					format.Length = (int)numLength.Value;

					format.Value = textValue.Text.Trim();
				}

				// Written only once no check above has refused the OK.
				format.Name = textName.Text.Trim();
				format.StrictValue = chkStrictValue.Checked;

				treeFormat.Refresh();

				// Disposing removes the dialog once the edit is applied.
				this.Dispose();
			}
			catch (Exception ex)
			{
				// Any exception, such as a bad binary token, is shown with its stack trace, and
				// the form stays open.
				MessageBox.Show(ex.Message + Environment.NewLine + ex.StackTrace);
			}
		}

		/// <summary>
		/// Resets the controls for the newly checked type before swapping formats. Change handlers
		/// fired by these resets therefore still see the old format. Example: switching to U2 sets
		/// length 1, locks fixed length on and sets the value to "0".
		/// </summary>
		private void Replace(IFormat replace)
		{
			if (radioA.Checked)
			{
				numLength.Value = 0;
				textValue.Text = string.Empty;
				chkFixedLength.Enabled = true;
				chkFixedLength.Checked = false;
			}
			else if (radioL.Checked)
			{
				numLength.Value = 0;
				textValue.Text = string.Empty;
				chkFixedLength.Enabled = true;
			}
			else
			{
				numLength.Value = 1;
				chkFixedLength.Enabled = false;
				chkFixedLength.Checked = true;
				textValue.Text = "0";
			}

			this.format.Replace(format, replace);
			// The replacement takes the fixed flag just set in the checkbox and keeps the old
			// format's Message.
			replace.IsFixedLength = chkFixedLength.Checked;
			replace.Message = treeFormat.SxFormat.Message;
			treeFormat.SxFormat = replace;
			format = replace;
		}

		/// <summary>
		/// Each type handler does nothing when the format already has that type. Otherwise it swaps
		/// in a new format of that type.
		/// </summary>
		private void radioInt1_CheckedChanged(object sender, EventArgs e)
		{
			if (format.LogType.Equals("I1")) return;
			Replace(new Int1Format());
		}

		private void radioInt2_CheckedChanged(object sender, EventArgs e)
		{
			if (format.LogType.Equals("I2")) return;
			Replace(new Int2Format());
		}

		private void radioInt4_CheckedChanged(object sender, EventArgs e)
		{
			if (format.LogType.Equals("I4")) return;
			Replace(new Int4Format());
		}

		private void radioInt8_CheckedChanged(object sender, EventArgs e)
		{
			if (format.LogType.Equals("I8")) return;
			Replace(new Int8Format());
		}

		private void radioUint1_CheckedChanged(object sender, EventArgs e)
		{
			if (format.LogType.Equals("U1")) return;
			Replace(new Uint1Format());
		}

		private void radioUint2_CheckedChanged(object sender, EventArgs e)
		{
			if (format.LogType.Equals("U2")) return;
			Replace(new Uint2Format());
		}

		private void radioUint4_CheckedChanged(object sender, EventArgs e)
		{
			if (format.LogType.Equals("U4")) return;
			Replace(new Uint4Format());
		}

		private void radioUint8_CheckedChanged(object sender, EventArgs e)
		{
			if (format.LogType.Equals("U8")) return;
			Replace(new Uint8Format());
		}

		private void radioF4_CheckedChanged(object sender, EventArgs e)
		{
			if (format.LogType.Equals("F4")) return;
			Replace(new Float4Format());
		}

		private void radioF8_CheckedChanged(object sender, EventArgs e)
		{
			if (format.LogType.Equals("F8")) return;
			Replace(new Float8Format());
		}

		private void radioBool_CheckedChanged(object sender, EventArgs e)
		{
			if (format.LogType.Equals("BOOLEAN")) return;
			Replace(new BooleanFormat());
		}

		private void radioA_CheckedChanged(object sender, EventArgs e)
		{
			// Uses IsAsciiFormat rather than a LogType comparison, so any format that reports
			// itself as ASCII counts as already matching.
			if (format.IsAsciiFormat) return;
			Replace(new AsciiFormat());
		}

		private void radioL_CheckedChanged(object sender, EventArgs e)
		{
			if (format.LogType.Equals("L")) return;
			// A new list starts with length 0, matching the reset in Replace.
			Replace(new ListFormat() { Length = 0 });
		}

		private void btnCancel_Click(object sender, EventArgs e)
		{
			this.Close();
		}

		private void radioBinary_CheckedChanged(object sender, EventArgs e)
		{
			if (format.LogType.Equals("B")) return;
			Replace(new BinaryFormat());
		}

		/// <summary>
		/// For ASCII, the length follows the text. Typing "ABC" sets it to 3, and the resulting
		/// ValueChanged finds the text already 3 long and leaves it as is.
		/// </summary>
		private void textValue_TextChanged(object sender, EventArgs e)
		{
			if (!format.IsAsciiFormat) return;
			numLength.Value = textValue.Text.Length;
		}

		/// <summary>
		/// Writes the flag to the format immediately. A fixed list's length snaps to its child
		/// count.
		/// </summary>
		private void chkFixedLength_CheckedChanged(object sender, EventArgs e)
		{
			this.format.IsFixedLength = chkFixedLength.Checked;

			if (format.IsFixedLength && format.IsListFormat)
			{
				numLength.Value = format.Children.Count;
			}
		}

		private void radioX_CheckedChanged(object sender, EventArgs e)
		{
			if (format.LogType.Equals("X")) return;
			Replace(new XFormat());
		}

		/// <summary>
		/// Rebuilds the value text to fit the length. Zero clears the text. ASCII text is cut or
		/// padded with spaces. Lists are left alone. Any other type gets that many "0" tokens, so 3
		/// gives "0 0 0".
		/// </summary>
		private void numLength_ValueChanged(object sender, EventArgs e)
		{
			int _len = (int)numLength.Value;

			if (_len == 0)
			{
				textValue.Text = string.Empty;
				return;
			}

			string _text = textValue.Text;

			if (format.IsAsciiFormat)
			{
				if (_text.Length == _len) return;

				if (_text.Length > _len)
					textValue.Text = _text.Substring(0, _len);
				else
					textValue.Text = _text.PadRight(_len);

			}
			else if (format.IsListFormat)
			{
				return;
			}
			else
			{
				System.Text.StringBuilder _sb = new StringBuilder(128);
				for (int i = 0; i < _len; i++)
					_sb.Append("0 ");
				textValue.Text = _sb.ToString().Trim();
			}
		}

		/// <summary>
		/// Copies the node's index path shown in the label to the clipboard.
		/// </summary>
		private void lblIdx_Click(object sender, EventArgs e)
		{
			Clipboard.SetDataObject(lblIdx.Text);
		}
	}
}

namespace NetFCAT
{
  partial class FormChartA
  {
    private System.ComponentModel.IContainer components = null;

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
      System.Windows.Forms.DataVisualization.Charting.ChartArea chartArea1 = new System.Windows.Forms.DataVisualization.Charting.ChartArea();
      System.Windows.Forms.DataVisualization.Charting.Series series1 = new System.Windows.Forms.DataVisualization.Charting.Series();
      System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(FormChartA));
      this.ch1 = new System.Windows.Forms.DataVisualization.Charting.Chart();
      this.bChVw = new System.Windows.Forms.Button();
      this.chk1 = new System.Windows.Forms.CheckBox();
      this.numWait = new System.Windows.Forms.NumericUpDown();
      this.bSaveImg = new System.Windows.Forms.Button();
      this.label1 = new System.Windows.Forms.Label();
      this.numMultiple = new System.Windows.Forms.NumericUpDown();
      this.label2 = new System.Windows.Forms.Label();
      this.bOpenImgs = new System.Windows.Forms.Button();
      this.numResetCnt = new System.Windows.Forms.NumericUpDown();
      this.label3 = new System.Windows.Forms.Label();
      this.lblMax = new System.Windows.Forms.Label();
      this.lblMin = new System.Windows.Forms.Label();
      ((System.ComponentModel.ISupportInitialize)(this.ch1)).BeginInit();
      ((System.ComponentModel.ISupportInitialize)(this.numWait)).BeginInit();
      ((System.ComponentModel.ISupportInitialize)(this.numMultiple)).BeginInit();
      ((System.ComponentModel.ISupportInitialize)(this.numResetCnt)).BeginInit();
      this.SuspendLayout();
      // 
      // ch1
      // 
      chartArea1.Name = "ChartArea1";
      this.ch1.ChartAreas.Add(chartArea1);
      this.ch1.Location = new System.Drawing.Point(12, 100);
      this.ch1.Name = "ch1";
      series1.ChartArea = "ChartArea1";
      series1.ChartType = System.Windows.Forms.DataVisualization.Charting.SeriesChartType.Line;
      series1.Name = "Series1";
      this.ch1.Series.Add(series1);
      this.ch1.Size = new System.Drawing.Size(550, 250);
      this.ch1.TabIndex = 146;
      this.ch1.Text = "chVel";
      // 
      // bChVw
      // 
      this.bChVw.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
      this.bChVw.Location = new System.Drawing.Point(12, 12);
      this.bChVw.Name = "bChVw";
      this.bChVw.Size = new System.Drawing.Size(75, 50);
      this.bChVw.TabIndex = 1;
      this.bChVw.Text = "Chart\r\nView\r\n(F5)";
      this.bChVw.UseVisualStyleBackColor = true;
      this.bChVw.Click += new System.EventHandler(this.bChVw_Click);
      // 
      // chk1
      // 
      this.chk1.AutoSize = true;
      this.chk1.Checked = true;
      this.chk1.CheckState = System.Windows.Forms.CheckState.Checked;
      this.chk1.Location = new System.Drawing.Point(109, 29);
      this.chk1.Name = "chk1";
      this.chk1.Size = new System.Drawing.Size(78, 16);
      this.chk1.TabIndex = 2;
      this.chk1.Text = "Gathering";
      this.chk1.UseVisualStyleBackColor = true;
      // 
      // numWait
      // 
      this.numWait.Increment = new decimal(new int[] { 10, 0, 0, 0 });
      this.numWait.Location = new System.Drawing.Point(194, 27);
      this.numWait.Maximum = new decimal(new int[] { 1000, 0, 0, 0 });
      this.numWait.Minimum = new decimal(new int[] { 10, 0, 0, 0 });
      this.numWait.Name = "numWait";
      this.numWait.Size = new System.Drawing.Size(55, 21);
      this.numWait.TabIndex = 3;
      this.numWait.TextAlign = System.Windows.Forms.HorizontalAlignment.Right;
      this.numWait.Value = new decimal(new int[] { 100, 0, 0, 0 });
      // 
      // bSaveImg
      // 
      this.bSaveImg.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
      this.bSaveImg.Location = new System.Drawing.Point(487, 53);
      this.bSaveImg.Name = "bSaveImg";
      this.bSaveImg.Size = new System.Drawing.Size(75, 40);
      this.bSaveImg.TabIndex = 6;
      this.bSaveImg.Text = "Save image";
      this.bSaveImg.UseVisualStyleBackColor = true;
      this.bSaveImg.Click += new System.EventHandler(this.bSaveImg_Click);
      // 
      // label1
      // 
      this.label1.AutoSize = true;
      this.label1.Location = new System.Drawing.Point(255, 31);
      this.label1.Name = "label1";
      this.label1.Size = new System.Drawing.Size(23, 12);
      this.label1.TabIndex = 151;
      this.label1.Text = "ms";
      // 
      // numMultiple
      // 
      this.numMultiple.Increment = new decimal(new int[] { 10, 0, 0, 0 });
      this.numMultiple.Location = new System.Drawing.Point(297, 27);
      this.numMultiple.Maximum = new decimal(new int[] { 10000, 0, 0, 0 });
      this.numMultiple.Minimum = new decimal(new int[] { 1, 0, 0, 0 });
      this.numMultiple.Name = "numMultiple";
      this.numMultiple.Size = new System.Drawing.Size(70, 21);
      this.numMultiple.TabIndex = 4;
      this.numMultiple.TextAlign = System.Windows.Forms.HorizontalAlignment.Right;
      this.numMultiple.Value = new decimal(new int[] { 100, 0, 0, 0 });
      this.numMultiple.ValueChanged += new System.EventHandler(this.numMultiple_ValueChanged);
      // 
      // label2
      // 
      this.label2.AutoSize = true;
      this.label2.Location = new System.Drawing.Point(373, 31);
      this.label2.Name = "label2";
      this.label2.Size = new System.Drawing.Size(49, 12);
      this.label2.TabIndex = 153;
      this.label2.Text = "multiple";
      // 
      // bOpenImgs
      // 
      this.bOpenImgs.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
      this.bOpenImgs.Location = new System.Drawing.Point(487, 9);
      this.bOpenImgs.Name = "bOpenImgs";
      this.bOpenImgs.Size = new System.Drawing.Size(75, 40);
      this.bOpenImgs.TabIndex = 5;
      this.bOpenImgs.Text = "Open\r\nimages";
      this.bOpenImgs.UseVisualStyleBackColor = true;
      this.bOpenImgs.Click += new System.EventHandler(this.bOpenImgs_Click);
      // 
      // numResetCnt
      // 
      this.numResetCnt.Increment = new decimal(new int[] { 600, 0, 0, 0 });
      this.numResetCnt.Location = new System.Drawing.Point(297, 65);
      this.numResetCnt.Maximum = new decimal(new int[] { 100000, 0, 0, 0 });
      this.numResetCnt.Minimum = new decimal(new int[] { 100, 0, 0, 0 });
      this.numResetCnt.Name = "numResetCnt";
      this.numResetCnt.Size = new System.Drawing.Size(70, 21);
      this.numResetCnt.TabIndex = 154;
      this.numResetCnt.TextAlign = System.Windows.Forms.HorizontalAlignment.Right;
      this.numResetCnt.Value = new decimal(new int[] { 600, 0, 0, 0 });
      // 
      // label3
      // 
      this.label3.AutoSize = true;
      this.label3.Location = new System.Drawing.Point(373, 69);
      this.label3.Name = "label3";
      this.label3.Size = new System.Drawing.Size(74, 12);
      this.label3.TabIndex = 155;
      this.label3.Text = "Reset Count";
      // 
      // lblMax
      // 
      this.lblMax.BackColor = System.Drawing.Color.White;
      this.lblMax.Location = new System.Drawing.Point(194, 53);
      this.lblMax.Name = "lblMax";
      this.lblMax.Size = new System.Drawing.Size(55, 12);
      this.lblMax.TabIndex = 158;
      this.lblMax.Text = "Max ?";
      this.lblMax.TextAlign = System.Drawing.ContentAlignment.MiddleRight;
      // 
      // lblMin
      // 
      this.lblMin.BackColor = System.Drawing.Color.White;
      this.lblMin.Location = new System.Drawing.Point(194, 72);
      this.lblMin.Name = "lblMin";
      this.lblMin.Size = new System.Drawing.Size(55, 12);
      this.lblMin.TabIndex = 159;
      this.lblMin.Text = "Min ?";
      this.lblMin.TextAlign = System.Drawing.ContentAlignment.MiddleRight;
      // 
      // FormChartA
      // 
      this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.None;
      this.ClientSize = new System.Drawing.Size(584, 362);
      this.Controls.Add(this.lblMin);
      this.Controls.Add(this.lblMax);
      this.Controls.Add(this.label3);
      this.Controls.Add(this.numResetCnt);
      this.Controls.Add(this.bOpenImgs);
      this.Controls.Add(this.label2);
      this.Controls.Add(this.numMultiple);
      this.Controls.Add(this.label1);
      this.Controls.Add(this.bSaveImg);
      this.Controls.Add(this.numWait);
      this.Controls.Add(this.chk1);
      this.Controls.Add(this.bChVw);
      this.Controls.Add(this.ch1);
      this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
      this.MaximizeBox = false;
      this.MinimizeBox = false;
      this.Name = "FormChartA";
      this.ShowInTaskbar = false;
      this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
      this.Text = "Current velocity";
      this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.FormChartA_FormClosing);
      this.Load += new System.EventHandler(this.Form_Load);
      ((System.ComponentModel.ISupportInitialize)(this.ch1)).EndInit();
      ((System.ComponentModel.ISupportInitialize)(this.numWait)).EndInit();
      ((System.ComponentModel.ISupportInitialize)(this.numMultiple)).EndInit();
      ((System.ComponentModel.ISupportInitialize)(this.numResetCnt)).EndInit();
      this.ResumeLayout(false);
      this.PerformLayout();
    }

    private System.Windows.Forms.DataVisualization.Charting.Chart ch1;
    private System.Windows.Forms.Button bChVw;
    private System.Windows.Forms.CheckBox chk1;
    private System.Windows.Forms.NumericUpDown numWait;
    private System.Windows.Forms.Button bSaveImg;
    private System.Windows.Forms.Label label1;
    private System.Windows.Forms.NumericUpDown numMultiple;
    private System.Windows.Forms.Label label2;
    private System.Windows.Forms.Button bOpenImgs;
    private System.Windows.Forms.NumericUpDown numResetCnt;
    private System.Windows.Forms.Label label3;
    private System.Windows.Forms.Label lblMax;
    private System.Windows.Forms.Label lblMin;
  }
}

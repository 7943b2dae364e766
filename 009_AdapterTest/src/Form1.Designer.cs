namespace Adapter.Test
{
    partial class Form1
    {
        /// <summary>
        /// 필수 디자이너 변수입니다.
        /// </summary>
        private System.ComponentModel.IContainer components = null;
        private System.Windows.Forms.Button bStart;
        private System.Windows.Forms.Label label1;
        private System.Windows.Forms.NumericUpDown numTps;
        private System.Windows.Forms.Button bStop;
        private System.Windows.Forms.Button button1;
        private System.Windows.Forms.Button button2;
        private System.Windows.Forms.Button button3;
        private System.Windows.Forms.Button button4;
        private System.Windows.Forms.Button button5;
        private System.Windows.Forms.Button button6;
        private System.Windows.Forms.Button button7;
        private System.Windows.Forms.Button button8;
        private System.Windows.Forms.Button bFormat;

        /// <summary>
        /// 사용 중인 모든 리소스를 정리합니다.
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
            this.bStart = new System.Windows.Forms.Button();
            this.label1 = new System.Windows.Forms.Label();
            this.numTps = new System.Windows.Forms.NumericUpDown();
            this.bStop = new System.Windows.Forms.Button();
            this.button1 = new System.Windows.Forms.Button();
            this.button2 = new System.Windows.Forms.Button();
            this.button3 = new System.Windows.Forms.Button();
            this.button4 = new System.Windows.Forms.Button();
            this.button5 = new System.Windows.Forms.Button();
            this.button6 = new System.Windows.Forms.Button();
            this.button7 = new System.Windows.Forms.Button();
            this.button8 = new System.Windows.Forms.Button();
            this.bFormat = new System.Windows.Forms.Button();
            ((System.ComponentModel.ISupportInitialize)(this.numTps)).BeginInit();
            this.SuspendLayout();
            // 
            // bStart
            // 
            this.bStart.Location = new System.Drawing.Point(14, 48);
            this.bStart.Name = "bStart";
            this.bStart.Size = new System.Drawing.Size(107, 69);
            this.bStart.TabIndex = 0;
            this.bStart.Text = "START";
            this.bStart.UseVisualStyleBackColor = true;
            this.bStart.Click += new System.EventHandler(this.bStart_Click);
            // 
            // label1
            // 
            this.label1.AutoSize = true;
            this.label1.Location = new System.Drawing.Point(12, 12);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(46, 12);
            this.label1.TabIndex = 2;
            this.label1.Text = "TPS(s)";
            // 
            // numTps
            // 
            this.numTps.Location = new System.Drawing.Point(64, 10);
            this.numTps.Maximum = new decimal(new int[] {
            20000,
            0,
            0,
            0});
            this.numTps.Minimum = new decimal(new int[] {
            1,
            0,
            0,
            0});
            this.numTps.Name = "numTps";
            this.numTps.Size = new System.Drawing.Size(89, 21);
            this.numTps.TabIndex = 3;
            this.numTps.Value = new decimal(new int[] {
            1,
            0,
            0,
            0});
            // 
            // bStop
            // 
            this.bStop.Location = new System.Drawing.Point(127, 48);
            this.bStop.Name = "bStop";
            this.bStop.Size = new System.Drawing.Size(107, 69);
            this.bStop.TabIndex = 4;
            this.bStop.Text = "STOP";
            this.bStop.UseVisualStyleBackColor = true;
            this.bStop.Click += new System.EventHandler(this.bStop_Click);
            // 
            // button1
            // 
            this.button1.Location = new System.Drawing.Point(14, 135);
            this.button1.Name = "button1";
            this.button1.Size = new System.Drawing.Size(107, 69);
            this.button1.TabIndex = 6;
            this.button1.Text = "CP1";
            this.button1.UseVisualStyleBackColor = true;
            this.button1.Click += new System.EventHandler(this.TestCase_Click);
            // 
            // button2
            // 
            this.button2.Location = new System.Drawing.Point(127, 135);
            this.button2.Name = "button2";
            this.button2.Size = new System.Drawing.Size(107, 69);
            this.button2.TabIndex = 7;
            this.button2.Text = "CP2";
            this.button2.UseVisualStyleBackColor = true;
            this.button2.Click += new System.EventHandler(this.TestCase_Click);
            // 
            // button3
            // 
            this.button3.Location = new System.Drawing.Point(240, 135);
            this.button3.Name = "button3";
            this.button3.Size = new System.Drawing.Size(107, 69);
            this.button3.TabIndex = 8;
            this.button3.Text = "CP3";
            this.button3.UseVisualStyleBackColor = true;
            this.button3.Click += new System.EventHandler(this.TestCase_Click);
            // 
            // button4
            // 
            this.button4.Location = new System.Drawing.Point(353, 135);
            this.button4.Name = "button4";
            this.button4.Size = new System.Drawing.Size(107, 69);
            this.button4.TabIndex = 9;
            this.button4.Text = "CP4";
            this.button4.UseVisualStyleBackColor = true;
            this.button4.Click += new System.EventHandler(this.TestCase_Click);
            // 
            // button5
            // 
            this.button5.Location = new System.Drawing.Point(353, 210);
            this.button5.Name = "button5";
            this.button5.Size = new System.Drawing.Size(107, 69);
            this.button5.TabIndex = 13;
            this.button5.Text = "FT4";
            this.button5.UseVisualStyleBackColor = true;
            this.button5.Click += new System.EventHandler(this.TestCase_Click);
            // 
            // button6
            // 
            this.button6.Location = new System.Drawing.Point(240, 210);
            this.button6.Name = "button6";
            this.button6.Size = new System.Drawing.Size(107, 69);
            this.button6.TabIndex = 12;
            this.button6.Text = "FT3";
            this.button6.UseVisualStyleBackColor = true;
            this.button6.Click += new System.EventHandler(this.TestCase_Click);
            // 
            // button7
            // 
            this.button7.Location = new System.Drawing.Point(127, 210);
            this.button7.Name = "button7";
            this.button7.Size = new System.Drawing.Size(107, 69);
            this.button7.TabIndex = 11;
            this.button7.Text = "FT2";
            this.button7.UseVisualStyleBackColor = true;
            this.button7.Click += new System.EventHandler(this.TestCase_Click);
            // 
            // button8
            // 
            this.button8.Location = new System.Drawing.Point(14, 210);
            this.button8.Name = "button8";
            this.button8.Size = new System.Drawing.Size(107, 69);
            this.button8.TabIndex = 10;
            this.button8.Text = "FT1";
            this.button8.UseVisualStyleBackColor = true;
            this.button8.Click += new System.EventHandler(this.TestCase_Click);
            // 
            // bFormat
            // 
            this.bFormat.Location = new System.Drawing.Point(337, 48);
            this.bFormat.Name = "bFormat";
            this.bFormat.Size = new System.Drawing.Size(107, 69);
            this.bFormat.TabIndex = 14;
            this.bFormat.Text = "Foramt";
            this.bFormat.UseVisualStyleBackColor = true;
            this.bFormat.Click += new System.EventHandler(this.bFormat_Click);
            // 
            // Form1
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(7F, 12F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(693, 311);
            this.Controls.Add(this.bFormat);
            this.Controls.Add(this.button5);
            this.Controls.Add(this.button6);
            this.Controls.Add(this.button7);
            this.Controls.Add(this.button8);
            this.Controls.Add(this.button4);
            this.Controls.Add(this.button3);
            this.Controls.Add(this.button2);
            this.Controls.Add(this.button1);
            this.Controls.Add(this.bStop);
            this.Controls.Add(this.numTps);
            this.Controls.Add(this.label1);
            this.Controls.Add(this.bStart);
            this.Name = "Form1";
            this.Text = "Form1";
            this.Load += new System.EventHandler(this.Form1_Load);
            ((System.ComponentModel.ISupportInitialize)(this.numTps)).EndInit();
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        #endregion
    }
}

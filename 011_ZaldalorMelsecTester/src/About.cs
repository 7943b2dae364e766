/*
 * Fixed-size About dialog with a title and an OK button that closes it, also pressed by Enter.
 */
using System.Windows.Forms;

namespace Zaldalor.MelsecTester
{
    public class About : Form
    {
        public About()
        {
            InitializeComponent();
        }

        private void InitializeComponent()
        {
            this.lblTitle = new System.Windows.Forms.Label();
            this.btnOK = new System.Windows.Forms.Button();
            this.SuspendLayout();
            //
            // lblTitle
            //
            this.lblTitle.Location = new System.Drawing.Point(12, 12);
            this.lblTitle.Name = "lblTitle";
            this.lblTitle.Size = new System.Drawing.Size(260, 40);
            this.lblTitle.Text = "Melsec Tester\r\nSLMP 3E / MC 1E PLC simulator and monitor";
            //
            // btnOK
            //
            this.btnOK.Location = new System.Drawing.Point(197, 60);
            this.btnOK.Name = "btnOK";
            this.btnOK.Size = new System.Drawing.Size(75, 23);
            this.btnOK.Text = "OK";
            this.btnOK.Click += (s, e) => Close();
            //
            // About
            //
            this.AcceptButton = this.btnOK;
            this.ClientSize = new System.Drawing.Size(284, 95);
            this.Controls.Add(this.lblTitle);
            this.Controls.Add(this.btnOK);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "About";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            this.Text = "About";
            this.ResumeLayout(false);
        }

        private System.Windows.Forms.Label lblTitle;
        private System.Windows.Forms.Button btnOK;
    }
}

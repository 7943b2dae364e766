/*
 * Lets the user edit the PLC connection settings in the owner's plc.Config, with the fields filled
 * from their current values. OK writes the trimmed fields back, attaches the owner's bit and word
 * change handlers, calls Connect and closes the dialog. Cancel closes it without touching
 * anything.
 */
using Dalravik.LINQ;
using System;
using System.Windows.Forms;

namespace Zaldalor.MelsecTester
{
    /// <summary>
    /// Asks for the PLC's address, port and polling interval, then starts monitoring it through
    /// the window's plc and closes with OK.
    /// </summary>
    public class MonitorComm : Form
    {
        private readonly MainForm owner;

        public MonitorComm(MainForm owner)
        {
            this.owner = owner;
            InitializeComponent();
            txtAddress.Text = owner.plc.Config.IpAddress;
            txtPort.Text = owner.plc.Config.Port.ToString();
            txtInterval.Text = owner.plc.Config.MonitorInterval.ToString();
        }

        private void btnOK_Click(object sender, EventArgs e)
        {
            var plc = owner.plc;
            plc.Config.IpAddress = txtAddress.Text.Trim();
            plc.Config.Port = txtPort.Text.Trim().intOf(plc.Config.Port);
            plc.Config.MonitorInterval = txtInterval.Text.Trim().intOf(plc.Config.MonitorInterval);
            // The manager raises these through DlgUtils.Invoke, so they run on the window's thread.
            plc.OnBitChanged += owner._OnMonitorBitChanged;
            plc.OnWordChanged += owner._OnMonitorWordChanged;
            // The handlers are attached before Connect, so they are in place for the first changes
            // it reports.
            plc.Connect();
            // When the form is shown with ShowDialog, setting DialogResult closes it and hands OK
            // to the caller.
            DialogResult = DialogResult.OK;
        }

        private void InitializeComponent()
        {
            this.lblAddress = new System.Windows.Forms.Label();
            this.txtAddress = new System.Windows.Forms.TextBox();
            this.lblPort = new System.Windows.Forms.Label();
            this.txtPort = new System.Windows.Forms.TextBox();
            this.lblInterval = new System.Windows.Forms.Label();
            this.txtInterval = new System.Windows.Forms.TextBox();
            this.btnOK = new System.Windows.Forms.Button();
            this.btnCancel = new System.Windows.Forms.Button();
            this.SuspendLayout();
            //
            // lblAddress
            //
            this.lblAddress.Location = new System.Drawing.Point(12, 15);
            this.lblAddress.Name = "lblAddress";
            this.lblAddress.Size = new System.Drawing.Size(90, 20);
            this.lblAddress.Text = "IP Address";
            //
            // txtAddress
            //
            this.txtAddress.Location = new System.Drawing.Point(108, 12);
            this.txtAddress.Name = "txtAddress";
            this.txtAddress.Size = new System.Drawing.Size(140, 21);
            //
            // lblPort
            //
            this.lblPort.Location = new System.Drawing.Point(12, 42);
            this.lblPort.Name = "lblPort";
            this.lblPort.Size = new System.Drawing.Size(90, 20);
            this.lblPort.Text = "Port";
            //
            // txtPort
            //
            this.txtPort.Location = new System.Drawing.Point(108, 39);
            this.txtPort.Name = "txtPort";
            this.txtPort.Size = new System.Drawing.Size(140, 21);
            //
            // lblInterval
            //
            this.lblInterval.Location = new System.Drawing.Point(12, 69);
            this.lblInterval.Name = "lblInterval";
            this.lblInterval.Size = new System.Drawing.Size(90, 20);
            this.lblInterval.Text = "Interval (ms)";
            //
            // txtInterval
            //
            this.txtInterval.Location = new System.Drawing.Point(108, 66);
            this.txtInterval.Name = "txtInterval";
            this.txtInterval.Size = new System.Drawing.Size(140, 21);
            //
            // btnOK
            //
            this.btnOK.Location = new System.Drawing.Point(92, 100);
            this.btnOK.Name = "btnOK";
            this.btnOK.Size = new System.Drawing.Size(75, 23);
            this.btnOK.Text = "OK";
            this.btnOK.Click += new System.EventHandler(this.btnOK_Click);
            //
            // btnCancel
            //
            this.btnCancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.btnCancel.Location = new System.Drawing.Point(173, 100);
            this.btnCancel.Name = "btnCancel";
            this.btnCancel.Size = new System.Drawing.Size(75, 23);
            this.btnCancel.Text = "Cancel";
            //
            // MonitorComm
            //
            this.AcceptButton = this.btnOK;
            this.CancelButton = this.btnCancel;
            this.ClientSize = new System.Drawing.Size(260, 135);
            this.Controls.Add(this.lblAddress);
            this.Controls.Add(this.txtAddress);
            this.Controls.Add(this.lblPort);
            this.Controls.Add(this.txtPort);
            this.Controls.Add(this.lblInterval);
            this.Controls.Add(this.txtInterval);
            this.Controls.Add(this.btnOK);
            this.Controls.Add(this.btnCancel);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "MonitorComm";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            this.Text = "Monitor";
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        private System.Windows.Forms.Label lblAddress;
        private System.Windows.Forms.TextBox txtAddress;
        private System.Windows.Forms.Label lblPort;
        private System.Windows.Forms.TextBox txtPort;
        private System.Windows.Forms.Label lblInterval;
        private System.Windows.Forms.TextBox txtInterval;
        private System.Windows.Forms.Button btnOK;
        private System.Windows.Forms.Button btnCancel;
    }
}

/*
 * Asks an FCAT server over UDP for its node list when the window loads and when Node list is
 * pressed, and adds one tree node per reply line. Selecting a motor node asks for that node's
 * detail and stores its TxPDO ids in selPdoT. The Mailbox, Velocity and Torque buttons open
 * windows for the selected node's HybridNo. The endpoint, the UDP client and selPdoT are static
 * fields.
 */
namespace NetFCAT
{
	using Dalravik;
	using Dalravik.LINQ;
	using Dalravik.PLC.CAT;
	using Dalravik.UDP;
	using System;
	using System.Collections.Generic;
	using System.Drawing;
	using System.Linq;
	using System.Net;
	using System.Windows.Forms;

	/// <summary>
	/// FCAT's node list, and the mailbox and chart windows of the selected node.
	/// </summary>
	public class FormMain : Form
	{
		public static IPEndPoint ipe = new IPEndPoint(IPAddress.Parse(OptName.NetIP.option("127.0.0.1")), 12004);
		public static Udp5 dp5 = new Udp5 { DontFragment = true, Timeout = 1000, BufSize = 2048 };
		/// <summary>
		/// TxPDO ids of the selected drive in mapping order, e.g. "6041","6064","606C","6077","603F".
		/// </summary>
		public static IEnumerable<string> selPdoT = new string[0];

		private TreeView tvNodes;
		private Button bList;
		private Button bMbx;
		private Button bVelocity;
		private Button bTorque;

		public FormMain()
		{
			this.InitializeComponent();
		}

		private void bList_Click(object sender, EventArgs e)
		{
			tvNodes.Nodes.Clear();
			// "NNN" node count, then a line "<T><name> (<HybridNo>)" a node: T is M motor, I or C IO, H hub.
			string list;
			try
			{
				// A socket failure shows a message box naming the endpoint and leaves the tree
				// empty, because it was cleared first.
				list = dp5.sendReply(CatCmd.LanList).asciiOf((int)Charset.ASCII).unzip();
			}
			catch (System.Net.Sockets.SocketException x)
			{
				MessageBox.Show(x.Message, $"FCAT {ipe}");
				return;
			}
			foreach (var line in list.Substring(3).split(Environment.NewLine))
			{
				TvNode node = line.StartsWith("M") ? new NodeMT() : new NodeIO();
				int idx = line.LastIndexOf("(");
				// HybridNo is the number between the last "(" and the next ")". For example,
				// "Mdrive1 (12)" gives 12, and the tree shows "drive1 (12)", without its type
				// letter.
				node.HybridNo = line.Substring(idx + 1, line.IndexOf(")", idx) - idx - 1).intOf();
				node.Text = line.Substring(1);
				tvNodes.Nodes.Add(node);
			}
		}

		private void tvNodes_AfterSelect(object sender, TreeViewEventArgs e)
		{
			if (e.Node is NodeMT node)
			{
				// LanDetail is "rxIds#txIds".
				var detail = dp5.sendReply(CatCmd.LanDetail, node.HybridNo.bs2u()).asciiOf((int)Charset.ASCII).unzip().Split('#');
				// A reply with no "#" gives no TxPDO ids. Selecting a node that is not a motor
				// keeps the previous drive's ids.
				selPdoT = detail.Length > 1 ? detail[1].split(",") : new string[0];
			}
		}

		private void bMbx_Click(object sender, EventArgs e)
		{
			if (tvNodes.SelectedNode is TvNode node)
				new FormMbx { HybridNo = node.HybridNo }.Show(this);
		}

		private void bChart_Click(object sender, EventArgs e)
		{
			if (tvNodes.SelectedNode is NodeMT node)
				new FormChartA { HybridNo = node.HybridNo, MonType = sender == bTorque ? MonitorType.Torque : MonitorType.Velocity }.Show(this);
		}

		private void InitializeComponent()
		{
			this.tvNodes = new TreeView { Dock = DockStyle.Fill, HideSelection = false, ImageList = new ImageList() };
			// Blank placeholders: 0 a drive, 1 an IO node.
			this.tvNodes.ImageList.Images.Add(new Bitmap(16, 16));
			this.tvNodes.ImageList.Images.Add(new Bitmap(16, 16));
			this.tvNodes.AfterSelect += this.tvNodes_AfterSelect;
			this.bList = new Button { Text = "Node list", Width = 90 };
			this.bList.Click += this.bList_Click;
			this.bMbx = new Button { Text = "Mailbox", Width = 90 };
			this.bMbx.Click += this.bMbx_Click;
			this.bVelocity = new Button { Text = "Velocity", Width = 90 };
			this.bVelocity.Click += this.bChart_Click;
			this.bTorque = new Button { Text = "Torque", Width = 90 };
			this.bTorque.Click += this.bChart_Click;
			var bar = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 32 };
			bar.Controls.AddRange(new Control[] { this.bList, this.bMbx, this.bVelocity, this.bTorque });
			this.Controls.Add(this.tvNodes);
			this.Controls.Add(bar);
			this.ClientSize = new Size(400, 360);
			this.Name = "FormMain";
			this.Text = $"NetFCAT {ipe}";
			this.Load += this.bList_Click;
		}
	}
}

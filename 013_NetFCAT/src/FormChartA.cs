/*
 * Shows a live line chart of one value read from a drive over UDP. Pressing the view button or F5
 * builds a read request for a word address taken from the drive number, the map size and the
 * offset found at load. A background loop then sends the request, scales each reply and hands it
 * to the UI thread as a point. A loop number and the Gathering check box stop an older loop before
 * a new one draws. Points are cleared past the reset count, and the chart can be saved as a PNG
 * and a CSV in the images folder.
 */
using System;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;
using Dalravik.GUI;
using Dalravik.LINQ;
using Dalravik.PLC.CAT;
using Dalravik.Utils;
using Dalravik.UDP;
using System.Diagnostics;
using System.Net;
using Dalravik.PLC;
using System.Windows.Forms.DataVisualization.Charting;
using Dalravik.PLC.Model;
using Process = System.Diagnostics.Process;

namespace NetFCAT
{
  public partial class FormChartA : Form
  {
    public const string IMG_FOLDER = "images";

    /// <summary>
    /// 드라이브 ID
    /// </summary>
    public int HybridNo { get; set; }

    public MonitorType MonType { get; set; }
    /// <summary>
    /// 드라이브 IP
    /// </summary>
    readonly IPEndPoint ipe = FormMain.ipe;
    readonly Udp5 dp5 = new Udp5 { DontFragment = true, Timeout = 1000, BufSize = 2048 };

    /// <summary>
    /// 모니터 Word
    /// </summary>
    int monWdr = 3;

    static int mapsz = OptName.MapSize.option("20").intOf(0); // 드라이브 맵크기

    static int multiple = OptName.Multiple.option("100").intOf(0); // 값 배율

    DateTime chd0Time = DateTime.Now; // 그림이 0 시작하는 시간

    Task pre = null; // Mon 직전 Task
    double min, max; // 최대값 최소값
    volatile int gen; // 현재 Mon 루프 번호

    public FormChartA()
    {
      InitializeComponent();
    }

    private void Form_Load(object sender, EventArgs e)
    {
      Text = $"{Text} -{MonType}";

      numMultiple.Value = MonType == MonitorType.Velocity ? multiple : 1;
      numMultiple.Enabled = MonType == MonitorType.Velocity;

      // Entries listed before the first one whose number equals the monitor type's. Their sizes
      // add up to the word offset of the monitored value.
      var slct = FormMain.selPdoT.TakeWhile(x => x.intOf(true) != MonType.intOf()).ToList();

      monWdr = 0;
      // The three listed entries take one word and every other entry takes two. For example,
      // preceding entries "6041" and one other entry give an offset of 3.
      foreach (var s in slct)
      {
        if (s == "603F" || s == "6041" || s == "6077")
          monWdr += 1;
        else
          monWdr += 2;
      }
    }

    private void bChVw_Click(object sender, EventArgs e)
    {
      ch1.Series[0].Points.Clear();
      // The extremes start over with the points, from the first value read.
      min = double.MaxValue;
      max = double.MinValue;
      chd0Time = DateTime.Now;
      chk1.Checked = false;

      var mbs = (MemoryBuffer)20;
      mbs.AppendLeInt(11);
      mbs.Append(0xB); // Length
      mbs.Append(0x2); // Command(R)
      mbs.Append(CatDevice.X.Code);
      // Word address is drive number times map size plus offset. For example, drive 2 with map
      // size 20 and offset 3 reads word 43.
      mbs.AppendLeInt(HybridNo * mapsz + monWdr);
      mbs.AppendLeInt(2);

      var bs = mbs.ToBytes;

      int wait = numWait.intOf();
      double multiple = numMultiple.intOf();

      // A running loop is stopped by unchecking and by the new loop number; the new loop waits for
      // it to end, and a value it read after the restart is not drawn.
      if (pre != null && !pre.IsCompleted)
      {
        chk1.Checked = false;
        wait.wait();
        wait.wait();
      }

      // Raising the loop number makes an older loop leave its while check. It also makes that
      // loop's pending invoke skip drawing.
      int my = ++gen;
      var prev = pre;
      chk1.Checked = true;
      pre =Task.Run(() =>
      {
        // Waiting for the previous loop keeps two loops from using the shared socket at once. Any
        // exception from that loop is ignored.
        try { prev?.Wait(); } catch { }
        while (!IsDisposed && chk1.Checked && my == gen)
        {
          dp5.Send(ipe, bs);
          var b = dp5.Read();
          int v = LINQ.int32(b);
          // For torque, only the first two bytes are read, as a signed 16-bit value.
          if (MonType == MonitorType.Torque)
            v = LINQ.int16(b.copy(0, 2));

          // X is milliseconds since the view was started. For example, a raw 12345 with multiple
          // 100 gives 123.45.
          var xy = new ChXY { Millis = (long)(DateTime.Now - chd0Time).TotalMilliseconds, V = v / multiple };
          this.invoke(() => { if (my == gen) AddVelXY(xy); });
          wait.wait();
        }
      });
    }

    void AddVelXY(ChXY xy)
    {
      // AddXY returns the new point's index. With the default 600, the series empties once it
      // holds 602 points, and min and max are kept.
      if (ch1.Series[0].Points.AddXY(xy.Millis, xy.V) > numResetCnt.Value)
        ch1.Series[0].Points.Clear();
      ch1.Invalidate();

      if (xy.V < min)
        lblMin.Text = (min = xy.V).ToString(MonType == MonitorType.Torque ? "F0" : "F1");
      if (xy.V > max)
        lblMax.Text = (max = xy.V).ToString(MonType == MonitorType.Torque ? "F0" : "F1");
    }

    private void bSaveImg_Click(object sender, EventArgs e)
    {
      Directory.CreateDirectory(IMG_FOLDER);
      var s = $@"{IMG_FOLDER}\{HybridNo:d3}_{DateTime.Now:MM-dd_HH-mmss}.png";
      ch1.SaveImage(s, ImageFormat.Png);

      try
      {
        if (ch1.Series.Count > 0)
        {
          var sb = new StringBuilder();
          // Each CSV row holds X followed by the Y values. A failure here is swallowed, so the
          // message still appears.
          ch1.Series[0].Points.each(x => sb.Append($"{x.XValue},{string.Join(",", x.YValues)}{Environment.NewLine}"));
          File.AppendAllText($@"{IMG_FOLDER}\{HybridNo:d3}_{DateTime.Now:MM-dd_HH-mmss}.csv", sb.ToString());
        }
      }
      catch
      { }

      MessageBox.Show(s + " saved");
    }

    private void numMultiple_ValueChanged(object sender, EventArgs e)
    {
      // The field is static, so the next velocity chart starts with this multiple.
      if (MonType == MonitorType.Velocity)
        multiple = numMultiple.intOf();
    }

    private void bOpenImgs_Click(object sender, EventArgs e)
    {
      if (!Directory.Exists(IMG_FOLDER))
        Directory.CreateDirectory(IMG_FOLDER);
      // Mono's shell execute opens no folder ("Cannot find the specified file"); on Linux the
      // folder goes to the desktop's opener.
      if (Environment.OSVersion.Platform == PlatformID.Unix)
        Process.Start("xdg-open", IMG_FOLDER);
      else
        Process.Start(IMG_FOLDER);
    }

    private void FormChartA_FormClosing(object sender, FormClosingEventArgs e)
    {
      dp5.Close(0);
    }

    protected override bool ProcessCmdKey(ref Message msg, Keys kd)
    {
      if (kd == Keys.F5)
      {
        bChVw.PerformClick();
      }
      else if (kd == Keys.Escape)
      {
        Close();
      }
      // F5 and Escape are still passed on to the base handling.
      return base.ProcessCmdKey(ref msg, kd);
    }

    class ChXY
    {
      public long Millis { get; set; }
      public double V { get; set; }
    }
  } // class FormChartA

}

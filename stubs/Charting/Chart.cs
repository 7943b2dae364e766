// Stand-in for the Chart of System.Windows.Forms.DataVisualization (.NET Framework), whose Mono 6.8
// build throws NotImplementedException: only what 013_NetFCAT's FormChartA uses. Each series is
// drawn as a line over the X and Y range of its points; SaveImage draws the same into a Bitmap.
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;

namespace System.Windows.Forms.DataVisualization.Charting
{
	public enum SeriesChartType { Line = 3 }

	public class ChartArea
	{
		public string Name { get; set; }
	}

	public class DataPoint
	{
		public double XValue { get; set; }
		public double[] YValues { get; set; }
	}

	public class DataPointCollection : Collection<DataPoint>
	{
		/// <summary>Adds a point and returns its index.</summary>
		public int AddXY(double x, double y)
		{
			Add(new DataPoint { XValue = x, YValues = new[] { y } });
			return Count - 1;
		}
	}

	public class Series
	{
		public string Name { get; set; }
		public string ChartArea { get; set; }
		public SeriesChartType ChartType { get; set; }
		public DataPointCollection Points { get; } = new DataPointCollection();
	}

	public class Chart : Control, ISupportInitialize
	{
		public Collection<ChartArea> ChartAreas { get; } = new Collection<ChartArea>();
		public Collection<Series> Series { get; } = new Collection<Series>();

		public Chart()
		{
			BackColor = Color.White;
			DoubleBuffered = true;
		}

		public void BeginInit() { }
		public void EndInit() { }

		protected override void OnPaint(PaintEventArgs e)
		{
			base.OnPaint(e);
			Draw(e.Graphics);
		}

		public void SaveImage(string imageFileName, ImageFormat format)
		{
			using (var bmp = new Bitmap(Math.Max(1, Width), Math.Max(1, Height)))
			{
				using (var g = Graphics.FromImage(bmp))
				{
					g.Clear(BackColor);
					Draw(g);
				}
				// Through a managed stream, so MONO_IOMAP maps a path written with backslashes.
				using (var fs = File.Create(imageFileName))
					bmp.Save(fs, format);
			}
		}

		void Draw(Graphics g)
		{
			var area = new Rectangle(40, 10, Math.Max(1, Width - 50), Math.Max(1, Height - 30));
			g.DrawRectangle(Pens.Gray, area);
			var pts = Series.SelectMany(s => s.Points).ToList();
			if (pts.Count == 0)
				return;
			double x0 = pts.Min(p => p.XValue), x1 = pts.Max(p => p.XValue);
			double y0 = pts.Min(p => p.YValues[0]), y1 = pts.Max(p => p.YValues[0]);
			g.DrawString(y1.ToString("G4"), Font, Brushes.Black, 0, area.Top);
			g.DrawString(y0.ToString("G4"), Font, Brushes.Black, 0, area.Bottom - Font.Height);
			foreach (var s in Series.Where(s => s.Points.Count > 1))
			{
				var line = s.Points.Select(p => new PointF(
					area.Left + (float)(x1 > x0 ? (p.XValue - x0) / (x1 - x0) * area.Width : 0),
					area.Bottom - (float)(y1 > y0 ? (p.YValues[0] - y0) / (y1 - y0) * area.Height : area.Height / 2))).ToArray();
				g.DrawLines(Pens.Blue, line);
			}
		}
	}
}

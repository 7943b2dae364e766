using System.Diagnostics;

namespace Dalravik.Common
{
    /// <summary>
    /// Stopwatch whose elapsed time reads as Millis or Seconds and prints as text in log lines.
    /// </summary>
    public class QuickWatch : Stopwatch
    {
        public static new QuickWatch StartNew()
        {
            var qw = new QuickWatch();
            qw.Start();
            return qw;
        }

        public double Millis => Elapsed.TotalMilliseconds;

        public double Seconds => Elapsed.TotalSeconds;

        public override string ToString() => Millis < 1000 ? $"{Millis:0.###}ms" : $"{Seconds:0.###}s";
    }
}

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

        public override string ToString() => Text(Elapsed);

        /// <summary>
        /// "12.345ms" under a second, else "1.234s".
        /// </summary>
        internal static string Text(System.TimeSpan elapsed)
            => elapsed.TotalMilliseconds < 1000 ? $"{elapsed.TotalMilliseconds:0.###}ms" : $"{elapsed.TotalSeconds:0.###}s";
    }
}

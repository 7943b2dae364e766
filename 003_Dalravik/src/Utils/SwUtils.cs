using System.Diagnostics;

namespace Dalravik.Utils
{
    /// <summary>
    /// Elapsed time from a timestamp taken with T.
    /// </summary>
    public static class SwUtils
    {
        public static long T => Stopwatch.GetTimestamp();

        /// <summary>
        /// The time since the timestamp as text: "12.345ms" or "1.234s".
        /// </summary>
        public static string F(long since)
            => Common.QuickWatch.Text(System.TimeSpan.FromTicks((Stopwatch.GetTimestamp() - since) * System.TimeSpan.TicksPerSecond / Stopwatch.Frequency));
    }
}

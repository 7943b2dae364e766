/*
 * Measures elapsed time: take a start value from Tick, then pass it to Micros, Millis or Seconds,
 * which scale the tick difference by nanoPerTick.
 */
using Dalravik.LINQ;
using System;
using System.Diagnostics;

namespace Dalravik.Utils {
    /// <summary>
    /// QuickWatch와의 차이점은 int, long, float 등 cast되는 시간 단순화
    /// </summary>
    [Obsolete("Use Common.QuickWatch")]
    public static class Clock4 {
        static readonly double nanoPerTick = Math.Pow(1000, 3) / Stopwatch.Frequency; //divide-by-zero problem 주의!
        const double K1 = 1_000;

        /// <summary>
        /// tick
        /// </summary>
        public static long Tick => Stopwatch.GetTimestamp();
        /// <summary>
        /// At 10 MHz, 25,000 ticks give 2,500,000 ns, which is 2.5 ms or 0.0025 s.
        /// </summary>
        static double Nanos(long before) => (Stopwatch.GetTimestamp() - before) * nanoPerTick;

        public static double Micros(long before) => Nanos(before) / K1;
        public static double Millis(long before) => Micros(before) / K1;
        public static double Seconds(long before) => Micros(before) / K1 / K1;
    }
}

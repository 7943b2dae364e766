namespace Dalravik.LINQ
{

    using System;
    using System.Collections.Generic;
    using System.Linq;


    static class StatisticsExt  // worker
    {

        public static double avg<T>(this IEnumerable<T> source)
        {
            if (source.empty()) return 0;
            return source.Average(x => Convert.ToDouble(x));
        }
        public static double variance<T>(this IEnumerable<T> source)
        {
            var n = source.Count();
            if (n < 2) return 0;
            var vv = source.Select(x => Convert.ToDouble(x));
            var mean = avg(vv);
            // Divides by n - 1: {2, 4, 6} gives mean 4, squared deviations 4 + 0 + 4 = 8, so 8 / 2
            // = 4. vv is lazy, so the source is read again here.
            return vv.Sum(x => Math.Pow(mean - x, 2)) / (n - 1);
        }
        public static double stdDev<T>(this IEnumerable<T> source) => Math.Sqrt(source.variance());

        public static double median<T>(this IEnumerable<T> source) where T: IComparable
        {
            if (source.empty()) return 0;

            var ss = source.sort().Select(x => Convert.ToDouble(x)).ToList();
            var n = ss.Count;
            if (n == 1) return ss.First();
            // For n = 4, i = 2 and the two middle positions 1 and 2 are averaged; for n = 5,
            // position 2 is the middle.
            var i = n / 2;
            if (n.odd()) return ss.ElementAt(i);
            return (ss.ElementAt(i - 1) + ss.ElementAt(i)) / 2;
        }

    }  // end-of-StatisticsExt

}  // end-of-namespace

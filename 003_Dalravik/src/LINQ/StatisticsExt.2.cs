using System;
using System.Linq;
using System.Collections.Generic;

namespace Dalravik.LINQ {
    /// <summary>
    /// Extension helpers that return 0 instead of throwing when there are too few values, so
    /// callers cannot tell an empty or single-value input from a true zero result.
    /// </summary>
    static class StatisticsExt {
        // Takes multiple numerical values and calculates the mean (average)
        // eg avg(new int[]{ 1, 2, 3, 4 })
        //    new IEnumerable<int> { 1, 2, 3, 4}.avg()
        public static double avg<T> (this IEnumerable<T> source) {
            if(source.empty()) return 0;
            return source.Average(x => Convert.ToDouble(x));
        }

        // Takes multiple numerical values and calculates the variance
        // eg variance(new int[]{ 1, 2, 3, 4 })
        //    new IEnumerable<int> { 1, 2, 3, 4}.variance()
        public static double variance<T> (this IEnumerable<T> source) {
            int count = source.Count();
            // Sample variance divides by count - 1, so fewer than two values would divide by zero
            // or by a negative count; {1,2,3,4} gives mean 2.5 and 5/3 ≈ 1.667.
            if(count < 2) return 0;
            // mean
            var dSource = source.Select(x => Convert.ToDouble(x));
            double mean = dSource.avg();
            // sum((x - mean) ^ 2) / (size - 1)
            return dSource.Sum(x => Math.Pow(mean - x,2)) / (count - 1);
        }

        // Takes multiple numerical values and calculates the Standard deviation
        // eg stdDev(new int[]{ 1, 2, 3, 4 })
        //    new IEnumerable<int> { 1, 2, 3, 4}.stdDev()
        public static double stdDev<T>(this IEnumerable<T> source) {
            // Inherits the zero result for fewer than two values from variance.
            return Math.Sqrt(source.variance());
        }

        // Takes multiple numerical values and calculates the median (the number in middle)
        // eg median(new int[]{ 1, 2, 3, 4 })
        //    new IEnumerable<int> { 1, 2, 3, 4}.median()
        public static double median<T>(this IEnumerable<T> source) {
            if(source.empty()) return 0;
            int count = source.Count();
            //sort
            var sorted = source.sort().Select(x => Convert.ToDouble(x));
            if(count == 1) return sorted.First();
            //average of two middle entries
            int middle = count / 2;
            if(DalravikExt.odd(count)) return sorted.ElementAt(middle);
            double median = sorted.ElementAt(middle - 1) + sorted.ElementAt(middle);
            return median / 2.0;
        }
    }
}

namespace Dalravik.LINQ
{
	using System;
	using System.Collections.Generic;
	using System.Linq;

	internal static class LinqStats
	{
		public static double avg<T>(this IEnumerable<T> source) {
			if (source.empty()) return 0;
			return source.Average(x => Convert.ToDouble(x));
		}

		public static double variance<T>(this IEnumerable<T> source) {
			var count = source.Count();
			if (count < 2) return 0; // default return
			var theList = source.Select(x => Convert.ToDouble(x));
			var mean = theList.avg();
			var sum = theList.Sum(d => Math.Pow(mean - d, 2));
			// Sample variance divides by n - 1. For 2, 4, 6 the mean is 4, the squared deviations
			// sum to 8, and the result is 4.
			return sum / (count - 1);
		}

		public static double stdDev<T>(this IEnumerable<T> source) => Math.Sqrt(variance(source));

		public static double median<T>(this IEnumerable<T> source) {
			if (source.empty()) return 0;
			int count = source.Count();

			var orderedList = source.sort().Select(x => Convert.ToDouble(x));

			if (count == 1)
				return orderedList.First();

			// With 5 items middle is 2, so the third element is returned. With 4 items the
			// elements at 1 and 2 are averaged.
			var middle = count / 2;
			if (LinqFw.odd(count)) {
				return orderedList.ElementAt(middle);
			} else {
				double sum = orderedList.ElementAt(middle - 1) + orderedList.ElementAt(middle);
				return sum / 2;
			}
		}
	}
}

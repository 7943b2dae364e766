/*
 * Extension helpers for DateTime and TimeSpan: Unix-epoch milliseconds, signed span text,
 * culture-fixed formatting, lenient parsing and calendar-period boundaries. Each end-of-period
 * method builds the matching start, moves forward one period and steps back one millisecond. The
 * result is the last millisecond inside the period. Quarter boundaries are month offsets from the
 * start of the year, and they check that the quarter lies in 1 to 4 first.
 */
namespace Dalravik.LINQ
{
	using System;
	using System.Globalization;
	using System.IO;
	using System.Reflection;

	public static class DateTimeExt
	{
		private static readonly CultureInfo koci = CultureInfo.CreateSpecificCulture("ko-KR");
		/// <summary>
		/// The epoch is marked Utc so that subtracting a value already passed through
		/// ToUniversalTime compares like with like.
		/// </summary>
		private static readonly DateTime jan1970 = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);

		internal static long getTime(this DateTime source)
		{
			// The cast truncates fractional milliseconds. 1970-01-01 00:00:01.5 UTC gives 1500.
			return (long)(source.ToUniversalTime() - jan1970).TotalMilliseconds;
		}

		/// <summary>
		/// Example: 1 day 2 h 3 min 4 s prints 1.02:03:04, and minus 90 minutes prints -01:30:00.
		/// </summary>
		public static string toString(this TimeSpan source)
		{
			// Custom TimeSpan formats never print a sign, so negative spans add an escaped '-'
			// themselves. The day part is shown only for spans of one day or longer.
			if (source < TimeSpan.Zero)
				return source.Ticks <= TimeSpan.TicksPerDay * (-1)
				    ? source.ToString(@"\-d\.hh\:mm\:ss")
				    : source.ToString(@"\-hh\:mm\:ss");
			else
				return source.Ticks >= TimeSpan.TicksPerDay
				    ? source.ToString(@"d\.hh\:mm\:ss")
				    : source.ToString(@"hh\:mm\:ss");
		}

		public static string format(this DateTime source, string format, bool cultureKo = false)
		{
			// Without the Korean flag the invariant culture is used, so the output does not depend
			// on the machine's culture.
			return cultureKo ? source.ToString(format, koci) : source.ToString(format, DateTimeFormatInfo.InvariantInfo);
		}

		public static DateTime parse(this DateTime source, string datevalue, string format = "")
		{
			// An empty or null format falls back to general parsing with the current culture. Both
			// branches return source unchanged when parsing fails, so source acts as the default.
			if (StringExt.emptyNull(format))
			{
				if (DateTime.TryParse(datevalue, out var date))
					return date;
				else
					return source;
			}
			else
			{
				if (DateTime.TryParseExact(datevalue, format, CultureInfo.InvariantCulture, DateTimeStyles.None, out var date))
					return date;
				else
					return source;
			}
		}

		/// <summary> 어셈블리가 만들어진 날짜
		/// https://stackoverflow.com/questions/1600962/displaying-the-build-date
		/// </summary>
		public static DateTime buildTime(this Assembly source)
		{
			return new FileInfo(source.Location).LastWriteTime;
		}

		/// <summary>
		/// The begin helpers build a new DateTime from the fields, so its Kind is Unspecified and
		/// the smaller parts are dropped.
		/// </summary>
		public static DateTime beginOfMinute(this DateTime source) => new DateTime(source.Year, source.Month, source.Day, source.Hour, source.Minute, 0);

		public static DateTime beginOfHour(this DateTime source) => new DateTime(source.Year, source.Month, source.Day, source.Hour, 0, 0);

		public static DateTime beginOfMonth(this DateTime source) => new DateTime(source.Year, source.Month, 1);

		public static DateTime beginOfYear(this DateTime source) => new DateTime(source.Year, 1, 1);

		public static DateTime beginOfQuarter(this DateTime source, int quarter)
		{
			AssertExt.assertTrue(quarter.btw(1, 4), "quarter 1~4");
			// Quarter 3 gives n = 6, so the result is July 1 of the source's year.
			int n = quarter - 1;
			n *= 3;
			return source.beginOfYear().AddMonths(n);
		}

		public static DateTime endOfMinute(this DateTime source)
		{
			var begin = source.beginOfMinute();
			begin = begin.AddMinutes(1);
			// For 10:15:42 this yields 10:15:59.999.
			return begin.AddMilliseconds(-1);
		}

		public static DateTime endOfHour(this DateTime source)
		{
			var begin = source.beginOfHour();
			begin = begin.AddHours(1);
			return begin.AddMilliseconds(-1);
		}

		public static DateTime endOfDay(this DateTime source)
		{
			var begin = source.Date;
			begin = begin.AddDays(1);
			// Any time on March 5 yields March 5 23:59:59.999.
			return begin.AddMilliseconds(-1);
		}

		public static DateTime endOfMonth(this DateTime source)
		{
			var begin = source.beginOfMonth();
			begin = begin.AddMonths(1);
			// Stepping from the first day absorbs different month lengths. Any day in February
			// 2024 gives Feb 29 23:59:59.999.
			return begin.AddMilliseconds(-1);
		}

		public static DateTime endOfYear(this DateTime source)
		{
			var begin = source.beginOfYear();
			begin = begin.AddYears(1);
			return begin.AddMilliseconds(-1);
		}

		public static DateTime endOfQuarter(this DateTime source, int quarter)
		{
			AssertExt.assertTrue(quarter.btw(1, 4), "quarter 1~4");
			var begin = source.beginOfQuarter(quarter);
			// For quarter 4 the start is October 1, and three months later is January 1 of the
			// next year. Minus 1 ms gives December 31 23:59:59.999.
			begin = begin.AddMonths(3);
			return begin.AddMilliseconds(-1);
		}
	}
}

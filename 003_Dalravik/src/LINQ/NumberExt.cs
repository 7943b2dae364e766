/*
 * Numeric extensions: packing BitArray bits into bytes and 16- or 32-bit integers, inclusive range
 * tests, min and max on IComparable values, and conversions to int, float and double. String
 * conversions never throw on bad text; they return 0 or the given default. Range and overflow
 * checks go through AssertExt.assertTrue, so what happens on failure is decided there.
 */
namespace Dalravik.LINQ
{
	using System;
	using System.Collections;

	using Dalravik.Utils;

	public static class NumberExt
	{
		// https://stackoverflow.com/questions/14152120/how-do-you-convert-a-bitarray-to-int

		public static byte[] toBytes(this System.Collections.BitArray source, int idx=0) {
			int bytes = source.Length - idx;
			bytes =  NumUtils.Ceiling( bytes, 8);
			byte[] res = new byte[bytes];
			// With an offset, the bits from idx onward are copied into a new BitArray starting at
			// 0, because CopyTo always begins at bit 0 of the array.
			if (idx > 0) {
				var hi = idx;
				var ba = new BitArray(source.Length - hi);
				for (int i = 0; i < ba.Length; i++)
					ba[i] = source[i + hi];
				ba.CopyTo(res, 0);
			} else
				source.CopyTo(res, 0);
			return res;
		}

		public static int int16(this System.Collections.BitArray source, int idx = 0) {
			// Bits past the end of source stay false, so a short source is zero-extended. Bit idx
			// lands in the lowest bit of the first byte handed to shortOf.
			var ba = new BitArray(16);
			var len = ba.Length.min( source.Length - idx );
			for (int i = 0; i < len; i++)
				ba[i] = source[i + idx];
			return ba.toBytes().shortOf();
		}

		public static int int32(this System.Collections.BitArray source, int idx = 0) {
			var ba = new BitArray(32);
			var len = ba.Length.min( source.Length - idx );
			for (int i = 0; i < len; i++)
				ba[i] = source[i + idx];
			return ba.toBytes().intOf();
		}

		/// <summary>
		/// Integer division truncates toward zero: 1234 with 100 gives 1200, and -1234 with 100
		/// gives -1200.
		/// </summary>
		internal static int blur(this int source, int blur) => source / blur * blur;

		/// between
		/// https://stackoverflow.com/questions/9771954/in-c-sharp-is-there-a-way-to-check-if-a-value-is-within-a-given-range-inclusiv
		public static bool btw<T>(this T source, T from, T to) where T : System.IComparable<T> {
			AssertExt.assertTrue(from.CompareTo(to) <= 0, "from:{0} > to:{1}", from, to);
			// Both ends are inclusive, so 5 between 1 and 5 is true.
			return source.CompareTo(from) >= 0 && source.CompareTo(to) <= 0;
		}

		/// <summary>
		/// The text is parsed as T's type and the result is tested against the inclusive range.
		/// Empty text, or text that does not parse, returns false.
		/// </summary>
		public static bool btw<T>(this string source, T from, T to) where T : System.IComparable<T> {
			if (source.emptyNull()) return false;
			var type = typeof(T);
			if (type.isInt()) {
				if (int.TryParse(source, out var ret))
					return ret.CompareTo(from) >= 0 && ret.CompareTo(to) <= 0;
			} else if (type.isLong()) {
				if (long.TryParse(source, out var ret))
					return ret.CompareTo(from) >= 0 && ret.CompareTo(to) <= 0;
			} else if (type.isFloat()) {
				if (float.TryParse(source, out var ret))
					return ret.CompareTo(from) >= 0 && ret.CompareTo(to) <= 0;
			} else if (type.isDouble()) {
				if (double.TryParse(source, out var ret))
					return ret.CompareTo(from) >= 0 && ret.CompareTo(to) <= 0;
			} else if (type.isDateTime()) {
				if (DateTime.TryParse(source, out var ret))
					return ret.CompareTo(from) >= 0 && ret.CompareTo(to) <= 0;
			} else
				AssertExt.assertTrue(false, $"{type} not support btw (int,long,float,double,DateTime only)");
			// Reached when parsing fails, or after the assertion for an unsupported type.
			return false;
		}

		/// limiter : min & max
		public static T min<T>(this T source, T compare) where T : System.IComparable<T> => source.CompareTo(compare) < 0 ? source : compare;
		public static T max<T>(this T source, T compare) where T : System.IComparable<T> => source.CompareTo(compare) > 0 ? source : compare;

		public static bool multiple(this int source, int div) => source % div == 0;

		public static int intOf(this double source) => source.intOf(string.Empty);
		internal static int intOf(this double source, string err = "") {
			if (source > int.MaxValue || source < int.MinValue)
				AssertExt.assertTrue(false, $"{err} {source} overflow");
			// Convert.ToInt32 rounds halves to the even integer: 2.5 gives 2 and 3.5 gives 4.
			return Convert.ToInt32(source);
		}

		public static int intOf(this float source) {
			if (source > int.MaxValue || source < int.MinValue)
				AssertExt.assertTrue(false, $"{source} overflow");
			return Convert.ToInt32(source);
		}

		public static int intOf(this decimal source) => Convert.ToInt32(source);

		/// intOf() use TryParse...
		public static int intOf(this string source, bool hex) {
			if (source.emptyNull()) return 0;
			if (!hex)
				return source.intOf(0);
			else
				return int.TryParse(source.Trim(), System.Globalization.NumberStyles.HexNumber, null, out int ret) ? ret : 0;
		}

		/// <summary>
		/// Whitespace is trimmed before parsing. " 42 " gives 42, while "4x" gives def.
		/// </summary>
		public static int intOf(this string source, int def = 0) {
			return source.emptyNull() ? def
				: int.TryParse(source.Trim(), out int res) ? res : def;
		}

		public static float floatOf(this decimal source) => Convert.ToSingle(source);

		public static float floatOf(this string source) {
			if (source.emptyNull()) return 0;
			// Parsing uses the current culture's number format, and failures give 0.
			return float.TryParse(source.Trim(), out float res) ? res : 0;
		}

		public static double doubleOf(this string source) {
			if (source.emptyNull()) return 0;
			return double.TryParse(source.Trim(), out double res) ? res : 0;
		}
	}
}

/*
 * String and byte helpers: slicing, lenient bool conversion, text-to-byte encoding, positional
 * formatting, collection logging and emptiness tests. emptyNull is the common empty test used by
 * the other extension classes here. empty widens it by also treating Foco.NSS_NULL_STRING as
 * empty. The Charset helpers go through getEncoding, where a positive code selects that code page
 * and any other code falls back to Encoding.Default.
 */
namespace Dalravik.LINQ
{
	using System;
	using System.Collections.Generic;
	using System.Linq;
	using System.Text;
	using System.Text.RegularExpressions;

	using Dalravik.Utils;

	public static class StringExt
	{
		public static IEnumerable<String> chunks(this string source, int size) {
			for (int i = 0; i < source.Length; i += size)
				yield return source.Substring(i, NumberExt.min(size, source.Length - i));
		}

		public static string substring(this string source, string start, string end) {
			var s = source.IndexOf(start);
			AssertExt.assertTrue(s > -1, "Can't find substring start '{0}'", start);
			// The end marker is searched only after the start marker, so "[a][b]" with [ and ]
			// yields a.
			var e = source.IndexOf(end, s + start.Length);
			AssertExt.assertTrue(e > -1, "Can't find substring end '{0}'", end);
			return source.Substring(s + start.Length, (e - s) - start.Length);
		}

		public static string substringLast(this string source, int length) {
			if (source.Length < length)
				return string.Empty;
			return source.Substring(source.Length - length);
		}

		#region Entity parse (StringExt.cs old?)

		public static bool boolOf(this string source) {
			if (source.emptyNull(true))
				return false;
			// Only the first letter is checked, so "true", "Tx" and "f" are decided by T or F.
			// Other text is read as an integer, so "2" is true and "abc" is false.
			if (source.StartsWith("T", StringComparison.OrdinalIgnoreCase))
				return true;
			if (source.StartsWith("F", StringComparison.OrdinalIgnoreCase))
				return false;
			return source.intOf() != 0;
		}

		#endregion

		/// <summary> Explicit toString(), members separated by a new line and spaces
		/// </summary>
		public static string toLineString(this INewLine source, string spaces = "                    ") {
			return AssemblyUtils.MakeToString(Environment.NewLine + spaces, source);
		}

		/// default is US-ASCII(20127)
		/// source.IndexOf('?') == -1 => no-issue
		/// https://msdn.microsoft.com/ko-kr/library/system.text.encoding.codepage(v=vs.80).aspx
		public static byte[] bytesOf(this string source, int code = (int)Charset.ASCII) {
			if (source.emptyNull()) return new byte[0];
			return Encoding.GetEncoding(code).GetBytes(source);
		}

		public static string asciiOf(this byte[] source, int code = (int)Charset.ASCII) {
			if (source.empty()) return string.Empty;
			source.space();
			return Encoding.GetEncoding(code).GetString(source);
		}

		// https://stackoverflow.com/questions/6187284/how-to-tell-if-a-file-is-saved-in-ascii-or-unicode
		public static bool isFileEncoded(this Charset source, string path) {
			var bytes = System.IO.File.ReadAllBytes(path);
			// A UTF-8 byte order mark alone is enough to accept the file as UTF-8.
			if (source == Charset.UTF8 && UTF8_BOM.eq(bytes.Take(3).ToArray()))
				return true;
			var str = source.getString(bytes);
			var newbytes = source.getBytes(str);
			// Otherwise the file counts as this charset only if decoding and re-encoding returns
			// the same bytes. Bytes the charset cannot map change in the round trip.
			return bytes.eq(newbytes);
		}

		public static string getString(this Charset source, byte[] bs) => bs.empty() ? string.Empty : source.getEncoding().GetString(bs);
		internal static Encoding getEncoding(this Charset source) => source.intOf() > 0 ? Encoding.GetEncoding(source.intOf()) : Encoding.Default;
		public static byte[] getBytes(this Charset source, string str, int length = 0) {
			if (str.emptyNull()) return new byte[0];
			var arr = source.getEncoding().GetBytes(str);
			// A length of 0 means no fixed size. Otherwise the bytes are cut or padded to exactly
			// length, so a 3-byte result with length 5 gets 2 fill bytes.
			if (length == 0 || arr.Length == length)
				return arr;
			if (arr.Length > length)
				return arr.copy(0, length);
			else {
				var fill = new byte[length - arr.Length].space();
				return arr.copy().append(fill);
			}
		}
		static readonly byte[] UTF8_BOM = { 0xEF, 0xBB, 0xBF };

		public static string format(this string source, params object[] args) => string.Format(source, args);

		public static string format2(this string source, params object[] args) {
			/// Converts "{}" escapes to "{0}"...
			if (args.empty()) return source;
			// "a{}b{}" splits into a, b and an empty tail, so exactly two args are required and
			// the rebuilt format is a{0}b{1}.
			var format = source.Split(EMPTY_BRACES, StringSplitOptions.None);
			AssertExt.assertEqual(args.Length, format.Length - 1);
			var zt = (Ztring)200;
			for (int i = 0; i < args.Length; i++) {
				zt.Add(format[i]);
				zt.Add("{" + i + "}");
			}
			zt.Add(format.Last());
			return ((string)zt).format(args);
		}

		#region Collection to string

		/// <summary>
		/// The item count comes first in parentheses, followed by the items joined with the
		/// separator. The source is enumerated twice.
		/// </summary>
		public static string logOf<T>(this IEnumerable<T> source, string separator = ",") => $"({source.Count()}) {source.join(separator)}";

		public static string logOf<T>(this IEnumerable<T> source, Func<T, object> selector, string separator = ",") {
			// The selected values are materialised once, so the count and the joined text come
			// from the same pass.
			var buf = source.Select(selector).ToArray();
			return $"({buf.Length}) {buf.join(separator)}";
		}
		#endregion

		static readonly string[] EMPTY_BRACES = { "{}" };

		[Obsolete("Use empty()")]
		public static bool nssNull(this string source) => empty(source);

		/// bool 반환 major empty(x) for semantics.
		public static bool empty(this string source, bool trim = false) => emptyNull(source, trim) || Foco.NSS_NULL_STRING.Equals(source);
		/// <summary> Equals, ignoring case </summary>
		public static bool eqic(this string source, string value) => string.Equals(source, value, StringComparison.OrdinalIgnoreCase);

		/// <summary> The first n characters, or all of a shorter string </summary>
		public static string left(this string source, int n) => source.Length <= n ? source : source.Substring(0, n);

		/// <summary> StartsWith, ignoring case </summary>
		public static bool startic(this string source, string value) => source.StartsWith(value, StringComparison.OrdinalIgnoreCase);

		internal static bool emptyNull(this string source, bool trim = false) {
			if (string.IsNullOrEmpty(source)) return true;
			// With trim, whitespace-only text such as "  " also counts as empty.
			return trim ? source.Trim().Length == 0 : source.Length == 0;
		}
		/// <summary>
		/// Empty pieces are dropped, so "a,,b" split on "," gives a and b.
		/// </summary>
		public static string[] split(this string source, params string[] seps) => source.Split(seps, StringSplitOptions.RemoveEmptyEntries);

		/// <summary>
		/// Returns the text of each non-overlapping match in order. When nothing matches, the array
		/// is empty.
		/// </summary>
		internal static string[] regEx(this string source, string regex) => new Regex(regex).Matches(source).Cast<Match>().Select(x => x.Value).ToArray();
	}
}

/*
 * Extension helpers used across the library: type tests against fixed Type values, value
 * conversion, number and byte-array conversion through BitConverter, and small arithmetic.
 * BitConverter follows the machine's byte order, which is little-endian on common hardware, unlike
 * the big-endian ints of the transfer protocol. Most methods wrap one call; the notes below cover
 * ranges and edge cases.
 */
using System;

using Dalravik.Concurrent;
using Dalravik.LINQ;
using Dalravik.Logging;

namespace Dalravik
{
	internal static class LinqFw
	{
		private static readonly Logger logger = Logger.GetLogger();

		public static Type getNullableType(this Type type)
		{
			// Returns null for a type that is not Nullable<T>: int? gives int, and int gives null.
			return Nullable.GetUnderlyingType(type);
		}

		public static bool isNullable(this Type type)
		{
			return type.IsGenericType && type.GetGenericTypeDefinition()
				.Equals(typeof(Nullable<>));
		}

		public static object change(this Type source, object value)
		{
			// Convert.ChangeType does not accept Nullable<T> as a target and needs an IConvertible
			// value, so callers should pass the underlying type from getNullableType.
			object d = Convert.ChangeType(value, source);
			return d;
		}

		public static bool waitK(this int seconds)
		{
			// seconds * 1000 overflows int above 2,147,483 seconds.
			bool f = LockUtils.Wait(seconds * 1000);
			return f;
		}

		public static string make(this UUID source)
		{
			// A UUID value of 0 selects the hyphenated GUID text; any other value selects the
			// 32-digit form without hyphens.
			string id = (int)source == 0 ?
				Guid.NewGuid().ToString() : Guid.NewGuid().ToString("N");
			return id;
		}

		public static bool bitAndEq(this byte source, byte b)
		{
			// True only when every bit of b is also set in source: 0x0F with 0x05 is true, 0x04
			// with 0x05 is false, and b = 0 is always true.
			bool eq = (source & b) == b;
			return eq;
		}

		public static int millis(this float source)
		{
			// Only positive values are scaled, so 1.5f gives 1500; zero and negative values are
			// converted without multiplying.
			if (source > 0)
				return source.multi(1000).intOf();

			return source.intOf();
		}

		/// <summary>
		/// 20127 is the US-ASCII code page.
		/// </summary>
		public static byte[] ascInflOf(this byte[] source, int code = 20127)
		{
			byte[] b = source.xFF().bytesOf(code);
			return b;
		}

		public static byte[] ascDeflOf(this byte[] source, int code = 20127)
		{
			byte[] b = Utils.HexaUtils.FromFF(source.asciiOf(code));
			return b;
		}

		public static string xFF(this byte[] source)
		{
			string h = Utils.HexaUtils.ToFF(source);
			return h;
		}

		public static int shortOf(this byte[] source)
		{
			// The byte-array readers read from index 0 and need at least 2, 4 or 8 bytes; extra
			// bytes are ignored and shorter arrays throw ArgumentException.
			int i = BitConverter.ToInt16(source, 0);
			return i;
		}

		public static int ushortOf(this byte[] source)
		{
			int i = BitConverter.ToUInt16(source, 0);
			return i;
		}

		public static int intOf(this byte[] source)
		{
			int i = BitConverter.ToInt32(source, 0);
			return i;
		}

		public static long uintOf(this byte[] source)
		{
			// The uint is widened to long so values above int.MaxValue stay positive.
			long i = BitConverter.ToUInt32(source, 0);
			return i;
		}

		public static long longOf(this byte[] source)
		{
			long i = BitConverter.ToInt64(source, 0);
			return i;
		}

		public static ulong ulongOf(this byte[] source)
		{
			ulong i = BitConverter.ToUInt64(source, 0);
			return i;
		}

		public static float floatOf(this byte[] source)
		{
			float i = BitConverter.ToSingle(source, 0);
			return i;
		}

		public static double doubleOf(this byte[] source)
		{
			double i = BitConverter.ToDouble(source, 0);
			return i;
		}

		public static byte[] bsOf(this short source)
		{
			byte[] i = BitConverter.GetBytes(source);
			return i;
		}

		public static byte[] bsOf(this ushort source)
		{
			byte[] i = BitConverter.GetBytes(source);
			return i;
		}

		public static byte[] bsOf(this int source)
		{
			byte[] i = BitConverter.GetBytes(source);
			return i;
		}

		public static byte[] bsOf(this uint source)
		{
			byte[] i = BitConverter.GetBytes(source);
			return i;
		}

		public static byte[] bsOf(this long source)
		{
			byte[] i = BitConverter.GetBytes(source);
			return i;
		}

		public static byte[] bsOf(this ulong source)
		{
			byte[] i = BitConverter.GetBytes(source);
			return i;
		}

		public static byte[] bsOf(this float source)
		{
			byte[] i = BitConverter.GetBytes(source);
			return i;
		}

		public static byte[] bsOf(this double source)
		{
			byte[] i = BitConverter.GetBytes(source);
			return i;
		}

		public static bool lessThan(this int source, int i)
		{
			return source < i;
		}

		public static byte[] middle(this byte[] source)
		{
			// Swaps each byte pair in place and returns the same array, so {1,2,3,4} becomes
			// {2,1,4,3}. An odd length makes the last Array.Reverse call throw.
			for (int i = 0; i < source.Length; i += 2)
				Array.Reverse(source, i, 2);

			return source;
		}

		public static byte[] space(this byte[] source)
		{
			// Changes the array in place, turning every zero byte into a space (0x20).
			for (int i = 0; i < source.Length; i++)
				if (source[i] == 0)
					source[i] = 0x20;

			return source;
		}

		public static short shortOf(this int source)
		{
			// The unchecked cast keeps the low 16 bits: 70000 becomes 4464 and 40000 becomes
			// -25536; ushortOf turns -1 into 65535.
			short s = (short)source;
			return s;
		}

		public static ushort ushortOf(this int source)
		{
			ushort s = (ushort)source;
			return s;
		}

		private static readonly Type T_STRING = typeof(string);
		private static readonly Type T_INT = typeof(int);
		private static readonly Type T_LONG = typeof(long);
		private static readonly Type T_BOOL = typeof(bool);
		private static readonly Type T_FLOAT = typeof(float);
		private static readonly Type T_DOUBLE = typeof(double);
		private static readonly Type T_BYTEARR = typeof(byte[]);
		private static readonly Type T_DATETIME = typeof(DateTime);
		private static readonly Type T_TIMESPAN = typeof(TimeSpan);

		public static bool isTimeSpan(this Type source)
		{
			return source.Equals(T_TIMESPAN);
		}

		public static bool isByteArray(this Type source)
		{
			return source.Equals(T_BYTEARR);
		}

		public static bool isDouble(this Type source)
		{
			return source.Equals(T_DOUBLE);
		}

		public static bool isFloat(this Type source)
		{
			return source.Equals(T_FLOAT);
		}

		public static bool isLong(this Type source)
		{
			return source.Equals(T_LONG);
		}

		public static bool isInt(this Type source)
		{
			return source.Equals(T_INT);
		}

		public static bool isString(this Type source)
		{
			return source.Equals(T_STRING);
		}

		public static bool isDateTime(this Type source)
		{
			return source.Equals(T_DATETIME);
		}

		public static bool isBoolean(this Type source)
		{
			return source.Equals(T_BOOL);
		}

		public static float multi(this float source, int multiple)
		{
			float r = source * multiple;
			return r;
		}

		public static int div(this int source, int div)
		{
			// Integer division truncates toward zero, so -7 div 2 gives -3; a divisor of 0 throws
			// DivideByZeroException.
			int d = source / div;
			return d;
		}

		public static long div(this long source, int div)
		{
			long d = source / div;
			return d;
		}

		public static int remain(this int source, int div)
		{
			int r = source % div;
			return r;
		}

		public static bool odd(this int source)
		{
			// -3 % 2 is -1, which is not 0, so negative odd numbers also count as odd.
			bool r = source.remain(2) != 0;
			return r;
		}

		public static uint uintOf(this string source)
		{
			if (source.emptyNull())
				return 0;

			// Empty, negative, non-numeric or larger-than-4294967295 text all return 0, which
			// cannot be told apart from a parsed "0".
			bool tryParse = uint.TryParse(source.Trim(), out uint i);
			i = tryParse ? i : 0;
			return i;
		}
	}
}

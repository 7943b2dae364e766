namespace Dalravik.LINQ
{
	using System;
	using System.Configuration;
	using System.Linq;

	using Dalravik.Logging;

	public static class EnumExt
	{
		private static readonly Logger logger = Logger.GetLogger();

		#region Conversion

		/// <summary>
		/// Multiplies the enum's underlying value by multiple.
		/// </summary>
		public static int intOf(this ByteUnit source, int multiple = 1) => Convert.ToInt32(source) * multiple;

		public static int intOf(this Enum source) => Convert.ToInt32(source);

		/// <summary> The member of enumType named name, ignoring case </summary>
		public static object enumTypeOf(this Type enumType, string name) => Enum.Parse(enumType, name, true);

		#endregion

		/// <summary> Value of the app setting named by the enum, def if it is empty
		/// </summary>
		public static string option(this Enum source, string def = "") {
			// The setting key is the enum member's name.
			var buf = ConfigurationManager.AppSettings[source.ToString()];
			// A missing, empty or whitespace-only setting returns def.
			return StringExt.emptyNull(buf, true) ? def : buf;
		}

		#region 이 방법 밖에 없었나?

		/// var ToppedMode = PubStr.enumOf(mode, EMODE.Square);
		/// EnumExt.enumOf(filterMode, FilterTableModel.EMODE.None)
		///
		/// https://stackoverflow.com/questions/7432674/how-to-get-the-enum-name-from-the-converted-string
		/// https://stackoverflow.com/questions/44298274/how-to-use-the-type-of-t-as-a-switch-statement
		/// https://stackoverflow.com/questions/943635/getting-a-list-of-all-enum-values-as-array-of-strings
		public static T enumOf<T>(this T source, string v) where T : struct {
			// The struct constraint also admits non-enum types, so the enum check happens at run
			// time.
			AssertExt.assertTrue(source.GetType().IsEnum, "enumOf Only support Enum");
			if (v.emptyNull(true))
				return source;
			else {
				T target;
				// Matching ignores case. Numeric strings also parse, even when no member has that
				// value. On failure a warning is logged and source is returned.
				bool parsable = Enum.TryParse(v, true, out target);
				if (!parsable)
					logger.W("{0} enum parse error '{1}'", typeof(T), v);
				return parsable ? target : source;
			}
		}

		/// <summary>
		/// The int goes through its string form, so any number is accepted.
		/// </summary>
		public static T enumOf<T>(this T source, int v) where T : struct => source.enumOf(v.ToString());

		#endregion

		#region (good)

		static System.Collections.Generic.List<string> getNames(this Enum source) => Enum.GetNames(source.GetType()).ToList();

		/// <summary> Enum.cs used
		/// </summary>
		public static System.Collections.Generic.List<T> getValues<T>(this T source) where T : struct {    // struct 로 충분한듯.
			return Enum.GetValues(source.GetType()).Cast<T>().ToList();
		}

		#endregion
	}
}

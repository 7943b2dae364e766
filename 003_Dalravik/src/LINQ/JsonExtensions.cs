/*
 * Converts IJsonModel objects, lists and dictionaries to and from JSON with Json.NET. Each
 * fromJsonString ignores its receiver, which only selects the overload and target type, and
 * returns a new object. Every toJsonString form calls one private helper.
 */
using System.Collections.Generic;

using Newtonsoft.Json;


namespace Dalravik.LINQ
{
	public static class JsonExtensions
	{
		public static T fromJsonString<T>(this T b, string jsonstring) where T : IJsonModel
		{
			return JsonConvert.DeserializeObject<T>(jsonstring ?? string.Empty);
		}

		public static List<T> fromJsonString<T>(this List<T> b, string jsonstring)
		{
			// Null text is read as empty, and a null result becomes a new empty list. The
			// IJsonModel form has no such fallback and can return null.
			return JsonConvert.DeserializeObject<List<T>>(jsonstring ?? string.Empty) ?? new List<T>();
		}

		public static Dictionary<TKey, T> fromJsonString<TKey, T>(this Dictionary<TKey, T> b, string jsonstring)
		{
			return JsonConvert.DeserializeObject<Dictionary<TKey, T>>(jsonstring ?? string.Empty) ?? new Dictionary<TKey, T>();
		}


		public static string toJsonString(this IJsonModel source, bool indent = false)
		{
			return ToJsonString(source, indent);
		}

		public static string toJsonString<T>(this List<T> source, bool indent = false)
		{
			return ToJsonString(source, indent);
		}

		public static string toJsonString<TKey, T>(this Dictionary<TKey, T> source, bool indent = false)
		{
			return ToJsonString(source, indent);
		}


		static string ToJsonString(object source, bool indent = false)
		{
			var settings = new JsonSerializerSettings { Formatting = indent ? Formatting.Indented : Formatting.None };
			return JsonConvert.SerializeObject(source, settings);
		}

	}
}

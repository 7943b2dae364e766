/*
 * Converts JSON models, lists and dictionaries to and from strings with Newtonsoft.Json. The
 * fromJsonString overloads never read the receiver: each returns a newly deserialized instance, so
 * callers must use the return value. The toJsonString overloads all pass through one private
 * serializer, which only switches indentation on or off.
 */
using System.Collections.Generic;

using Newtonsoft.Json;

namespace Dalravik.LINQ
{
	public static class JsonExt
	{
		/// <summary>
		/// Json 문자열을 현재 객체에 대입합니다.
		/// </summary>
		/// <typeparam name="T"></typeparam>
		/// <param name="a"></param>
		/// <param name="jsonstring"></param>
		/// <returns></returns>
		public static T fromJsonString<T>(
		  this T a
		, string jsonstring
		)
		where
		  T : IJsonModel
		{
			// A null string is treated as empty. Unlike the list and dictionary overloads there is
			// no fallback, so the result can be null.
			return  JsonConvert.DeserializeObject<T>(jsonstring ?? string.Empty);
		}

		public static List<T> fromJsonString<T>(
		  this List<T> a
		, string jsonstring
		)
		{
			// Null, empty or literal "null" input yields an empty list instead of null.
			return JsonConvert.DeserializeObject<List<T>>(jsonstring ?? string.Empty) ?? new List<T>();
		}

		public static Dictionary<TKey, T> fromJsonString<TKey, T>(
		  this Dictionary<TKey, T> a
		, string jsonstring
		)
		{
			return JsonConvert.DeserializeObject<Dictionary<TKey, T>>(jsonstring ?? string.Empty) ?? new Dictionary<TKey, T>();
		}

		public static string toJsonString(
		  this IJsonModel source
		, bool indent = false
		)
		{
			return ToJsonString(source, indent);
		}

		public static string toJsonString<T>(
		  this List<T> source
		, bool indent = false
		)
		{
			return ToJsonString(source, indent);
		}

		public static string toJsonString<TKey, T>(
		  this Dictionary<TKey, T> source
		, bool indent = false
		)
		{
			return ToJsonString(source, indent);
		}

		private static string ToJsonString(
		  object source
		, bool indent = false
		)
		{
			// Only Formatting is set, so every other setting keeps the Newtonsoft default.
			var setting = new JsonSerializerSettings()
			{
				Formatting = indent ? Formatting.Indented : Formatting.None
			};
			return JsonConvert.SerializeObject(source, setting);
		}
	}
}

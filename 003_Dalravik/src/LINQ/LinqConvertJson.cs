/*
 * Converts IConvertJson objects, lists and dictionaries to and from JSON via Newtonsoft.Json. The
 * load methods never read the instance they extend and return a new object, so callers must use
 * the return value. All save methods share one private serializer.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace Dalravik.LINQ
{
    public static class LinqConvertJson
    {
        #region "从Json加载对象"
        public static T fromJsonString<T>(this T source, string jsonstring) where T : IConvertJson
        {
            // A null string is treated as empty. Unlike the collection overloads below, a null
            // deserialization result is returned unchanged.
            return (T)JsonConvert.DeserializeObject<T>(jsonstring ?? string.Empty);
        }

        public static List<T> fromJsonString<T>(this List<T> source, string jsonstring)
        {
            // When deserialization yields null, a new empty list is returned, so callers can
            // iterate without a null check.
            return JsonConvert.DeserializeObject<List<T>>(jsonstring ?? string.Empty) ?? new List<T>();
        }

        public static Dictionary<TKey, T> fromJsonString<TKey, T>(this Dictionary<TKey, T> source, string jsonstring)
        {
            return JsonConvert.DeserializeObject<Dictionary<TKey, T>>(jsonstring ?? string.Empty) ?? new Dictionary<TKey, T>();
        }
        #endregion

        #region "保存对象为Json字符串"
        public static string toJsonString(this IConvertJson source, bool indent = false)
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

        private static string ToJsonString(object source, bool indent = false)
        {
            JsonSerializerSettings settings = new JsonSerializerSettings();
            // Output is compact by default, and passing indent as true gives multi-line indented
            // text.
            settings.Formatting = indent ? Formatting.Indented : Formatting.None;
            return JsonConvert.SerializeObject(source, settings);
        }
        #endregion
    }
}

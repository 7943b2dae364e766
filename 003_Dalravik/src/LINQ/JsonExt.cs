/*
 * JSON helpers built on Newtonsoft.Json. QuickValues scans a JSON text token by token for chosen
 * property names without building a model. The fromJsonString and toJsonString overloads read and
 * write models, lists, dictionaries and TsMap. Reading always uses the compact string-enum
 * settings, while writing picks one of four presets from the indent flag and the static
 * UseStringEnum switch.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Dalravik.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Dalravik.LINQ {

    public static class JsonExt {

        /// <summary>
        /// Read by each toJsonString call; it has no effect on reading.
        /// </summary>
        public static bool UseStringEnum { get; set; }

        /// <summary>
        /// Returns string.Empty when the key is not found, and null when the key's value is JSON
        /// null, an object or an array.
        /// </summary>
        public static string QuickValue(string jsonstring, string key, bool ignoreCase = false) 
            => QuickValues(jsonstring, ignoreCase, key).TryGetValue(key, out string value) ?
                value : string.Empty;

        //這是個比較 quick and dirty 實作
        internal static Dictionary<string, string> QuickValues(string jsonstring, params string[] keys)
            => QuickValues(jsonstring, false, keys);

        internal static Dictionary<string, string> QuickValues(string jsonstring, bool ignoreCase, params string[] keys) {

            Dictionary<string, string> result = new Dictionary<string, string>();

            if (keys.empty()) return result;

            var kCompr = ignoreCase ? System.StringComparer.OrdinalIgnoreCase : System.StringComparer.Ordinal;

            // Keys are trimmed and deduplicated under the chosen comparer, so with ignoreCase the
            // keys Id and id count once.
            var remKeys =
                keys.groupKey(x => x.Trim(), kCompr) //忽略ws與case取distinct key
                    .ToDictionary(x => x, //結果是一個包含key的字典
                                  x => x, kCompr);

            //找一一個key
            using (JsonReader r = new JsonTextReader(new StringReader(jsonstring))) {
                
                // The loop stops once every key has been found, so only the first occurrence of
                // each name is taken, at any nesting depth.
                while (remKeys.Count > 0 && r.Read()) {

                    //找到每一個key  若還俕有尚沒找到的key, 即使已經找到過了, 仍然會一直的搜尋下去
                    if (r.TokenType is JsonToken.PropertyName) {

                        string readKey = r.Value?.ToString();

                        if (readKey is not null &&
                            remKeys.TryGetValue(readKey, out string key)) {

                            // Advances to the value token, whose text is stored under the caller's
                            // key rather than the spelling found in the JSON.
                            r.Read();

                            result[key] = r.Value?.ToString();
                            remKeys.Remove(readKey);
                            //找到就移除它
                        }
                    }
                }

                return result;
            }
        }

        private static readonly JsonSerializerSettings optNotIndent = new JsonSerializerSettings {
            Formatting = Formatting.None,
        };

        private static readonly JsonSerializerSettings optNotIndentEnum = new JsonSerializerSettings {
            Formatting = Formatting.None,
            Converters = { new StringEnumConverter() },
        };

        private static readonly JsonSerializerSettings optIndent = new JsonSerializerSettings {
                                                                Formatting = Formatting.Indented
                                                            };

        private static readonly JsonSerializerSettings optIndentEnum = new JsonSerializerSettings {
                                                                Formatting = Formatting.Indented,
                                                                Converters = { new StringEnumConverter() },
                                                            };

        /// <summary>
        /// The receiver only supplies T and is never read. A null string is treated as empty and
        /// yields null here, while the list, dictionary and TsMap overloads fall back to an empty
        /// collection.
        /// </summary>
        public static T fromJsonString<T>(this T a, string jsonstring) where T : IJsonModel
            => JsonConvert.DeserializeObject<T>(jsonstring ?? string.Empty, optNotIndentEnum);

        public static List<T> fromJsonString<T>(this List<T> a, string jsonstring)
            => JsonConvert.DeserializeObject<List<T>>(jsonstring ?? string.Empty, optNotIndentEnum) ?? new List<T>();

        public static Dictionary<TKey, T> fromJsonString<TKey, T>(this Dictionary<TKey, T> a, string jsonstring)
            => JsonConvert.DeserializeObject<Dictionary<TKey, T>>(jsonstring ?? string.Empty, optNotIndentEnum) ?? new Dictionary<TKey, T>();

        /// <summary>
        /// Copies the parsed dictionary into a new TsMap entry by entry with TryAdd.
        /// </summary>
        public static TsMap<TKey, T> fromJsonString<TKey, T>(this TsMap<TKey, T> a, string jsonstring) {

            var d = JsonConvert.DeserializeObject<Dictionary<TKey, T>>(jsonstring ?? string.Empty, optNotIndentEnum) ??
                      new Dictionary<TKey, T>(); ;                   //may be null if file is blank

            TsMap<TKey, T> r = new();
            foreach (var pair in d) r.TryAdd(pair.Key, pair.Value);
            return r;
        }

        public static string toJsonString(this IJsonModel source, bool indent = false) => ToJsonString(source, indent);
        public static string toJsonString<T>(this List<T> source, bool indent = false) => ToJsonString(source, indent);
        public static string toJsonString<TKey, T>(this Dictionary<TKey, T> source, bool indent = false) => ToJsonString(source, indent);
        public static string toJsonString<TKey, T>(this TsMap<TKey, T> source, bool indent = false) => ToJsonString(source, indent);

        static string ToJsonString(object source, bool indent) => JsonConvert.SerializeObject(source, Option(indent, UseStringEnum));

        /// <summary>
        /// Chooses the preset: indent true with stringEnum false gives optIndent, and both false
        /// give optNotIndent.
        /// </summary>
        static JsonSerializerSettings Option(bool indent, bool stringEnum) {
            return indent ? (stringEnum ? optIndentEnum : optIndent)
                           : (stringEnum ? optNotIndentEnum : optNotIndent);
        }

     }
}

/*
 * Serializable base class whose ToString lists the public properties of the concrete subclass by
 * reflection. It reads values through the cached delegates of getFastValue, and ChgNullValue
 * writes through setFastValue. Both use getCachedPubProps, which takes the property list from
 * GetType(), so derived properties are included.
 */
using Dalravik.LINQ;
using System;
using System.Reflection;

namespace Dalravik
{
    [Serializable]
    public abstract class Foco : INewLine
    {
        internal const string NULL = "[null]";
        const string INDEXER = "Item";

        /// <summary>
        /// Replaces every writable string property that is null with value, which is an empty
        /// string by default. Non-null strings are left as they are.
        /// </summary>
        protected void ChgNullValue(String value = "")
        {
            foreach (PropertyInfo prop in GetType().getCachedPubProps())
            {
                if (prop.CanWrite && prop.PropertyType.isString() && prop.getFastValue(this) == null)
                    prop.setFastValue(this, value);
            }
        }

        public override String ToString()
        {
            // The implicit int-to-Ztring conversion creates a builder with 200 characters of
            // initial capacity.
            Ztring ztr = 200;
            ztr.Add(GetType().Name);

            foreach (PropertyInfo prop in GetType().getCachedPubProps())
            {
                if (!prop.CanRead || !prop.CanWrite)
                    continue;

                if (prop.PropertyType.IsValueType || prop.PropertyType.isString())
                {
                    // Skips the C# indexer, which reflection exposes as "Item" with index
                    // parameters and cannot be read without an index.
                    if (prop.Name == INDEXER && prop.GetIndexParameters().Length != 0)
                    {
                        continue;
                    }

                    // Only properties that are both readable and writable, and are value types or
                    // strings, are printed. Null prints as "[null]", and a DateTime as month-day
                    // time with a "Z" suffix for UTC. A collection prints as its Count. A string
                    // longer than 1024 characters prints as its length and its first 10
                    // characters, for example "[2000]'abcdefghij...'".
                    var value = prop.getFastValue(this);
                    if (value == null) value = NULL;
                    else if (value is DateTime dt)
                    {
                        value = dt.ToString("MM-dd HH:mm:ss.fff");
                        if (dt.Kind == DateTimeKind.Utc) value += "Z";
                    }
                    else if ((value as System.Collections.ICollection) is var opcol && opcol != null) value = opcol.Count;
                    else if ((value as string) is var os && os?.Length > 1024) value = string.Format("[{0}]'{1}...'", os.Length, os.Substring(0, 10));
                    ztr.Add($" {prop.Name}={value}");
                }
            }

            // Converted to string through Ztring's implicit operator.
            return ztr;
        }
    }
}

/*
 * Base class whose ToString lists the public readable and writable value-type and string
 * properties of the concrete type, read through cached compiled getters. ChgNullValue lets derived
 * classes replace null string properties with a given text, empty by default.
 */
using Dalravik.LINQ;
using Dalravik.Utils;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace Dalravik
{
    [Serializable]
    public abstract class Foco : INewLine
    {
        internal const string NULL = "[null]";
        /// <summary>
        /// The text written for a null value; StringExt.empty counts it as empty.
        /// </summary>
        internal const string NSS_NULL_STRING = NULL;
        const string INDEXER = "Item";

        /// <summary>
        /// Only writable public string properties that are null are changed; properties already
        /// holding text, even empty text, are left alone.
        /// </summary>
        protected void ChgNullValue(string value = "")
        {
            foreach (var pi in GetType().getCachedPubProps())
                if (pi.CanWrite && pi.PropertyType.isString() && pi.getCompiledValue(this) == null)
                    pi.setCompiledValue(this, value);
        }

        public override string ToString()
        {
            var sb = (Ztring)200;
            sb.Add($"{GetType().Name}");
            foreach (var pi in GetType().getCachedPubProps())
            {
                if (!(pi.CanRead && pi.CanWrite)) continue; //must both read and write
                if (!(pi.PropertyType.IsValueType || pi.PropertyType.isString())) continue;
                if (pi.Name == INDEXER && pi.GetIndexParameters().Length != 0) continue; //only have [this] index

                var o = pi.getCompiledValue(this);

                // A null prints as [null]. A DateTime prints as month-day and time with
                // milliseconds, plus Z when UTC. A collection prints its count. A string longer
                // than 1024 characters shrinks to its length and first ten characters, e.g.
                // [2000]'abcdefghij...'.
                if (o == null) o = NULL;
                else if (o is DateTime t)
                {
                    o = t.ToString("MM-dd HH:mm:ss.fff");
                    if (t.Kind == DateTimeKind.Utc) o += "Z";
                }
                else if (o is ICollection c) o = c.Count;
                else if (o is string s && s.Length > 1024) o = $"[{s.Length}]'{s.Substring(0, 10)}...'";
                sb.Add($" {pi.Name}={o}");
            }
            return sb;
        }
    }
}

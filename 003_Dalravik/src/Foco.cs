using Dalravik.LINQ;
using Dalravik.Utils;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace Dalravik
{
    public class Ztring
    {
        /// <summary>
        /// The int is the starting capacity, so "(Ztring)200" makes an empty builder.
        /// </summary>
        public static implicit operator Ztring(int capacity) => new Ztring(capacity);

        public static implicit operator string (Ztring ztr) => ztr.sb.ToString();

        readonly StringBuilder sb;

        Ztring(int capacity) => sb = new StringBuilder(capacity);

        public void Clear() => sb.Clear();

        internal Ztring Insert(object value, int pos = 0)
        {
            sb.Insert(pos, value);
            return this;
        }

        public Ztring Add(string format, params object[] args)
        {
            if (!format.empty(false))
            {
                // Without args the text is appended as is, so braces are not read as format items.
                if (args.empty()) sb.Append(format);
                else sb.AppendFormat(format, args);
            }
            return this;
        }

        public Ztring Add(object obj)
        {
            sb.Append(obj);
            return this;
        }

        public Ztring Repeat(int count, string s)
        {
            for (var i = 0; i < count; i++) Add(s);
            return this;
        }

        public Ztring Line(int repeat = 1, bool html = false) => html ? Repeat(repeat, "<br/>") : Repeat(repeat, Environment.NewLine);

        public Ztring Space(int size) => Add("".PadRight(size));

        public Ztring CutEnd(int size)
        {
            // Cuts nothing when size is larger than the current length.
            if (sb.Length >= size) sb.Length -= size;
            return this;
        }

        public int Length => sb.Length;

        public override string ToString() => sb.ToString();
    }

    [Serializable]
    public abstract class Foco : INewLine
    {
        internal const string NULL = "[null]";
        const string INDEXER = "Item";

        protected void ChgNullValue(string value = "")
        {
            // Replaces every null, writable public string property with value, which is empty by
            // default.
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
                // Only properties that are both readable and writable, and are value types or
                // strings, are printed.
                if (!(pi.CanRead && pi.CanWrite)) continue; //must both read and write
                if (!(pi.PropertyType.IsValueType || pi.PropertyType.isString())) continue;
                if (pi.Name == INDEXER && pi.GetIndexParameters().Length != 0) continue; //only have [this] index

                var o = pi.getCompiledValue(this);

                if (o == null) o = NULL;
                else if (o is DateTime t)
                {
                    // The year is left out; UTC times get a trailing Z.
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

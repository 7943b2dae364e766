/*
 * Chainable wrapper around a StringBuilder. Implicit conversions build one from a capacity and
 * turn it into a string, so "Ztring z = 200;" creates an empty builder.
 */
using System;
using System.Text;
using Dalravik.LINQ;

namespace Dalravik
{
    public class Ztring
    {
        public static implicit operator Ztring(int capacity) { return new Ztring(capacity); }
        public static implicit operator string(Ztring ztr) { return ztr.sb.ToString(); }

        readonly StringBuilder sb;
        private Ztring(int capacity) { sb = new StringBuilder(capacity); }

        public void Clear()
        {
            sb.Clear();
        }

        internal Ztring Insert(object value, int pos = 0)
        {
            sb.Insert(pos, value);
            return this;
        }

        /// <summary>
        /// A null or empty format appends nothing.
        /// </summary>
        public Ztring Add(string format, params object[] args)
        {
            if (!format.empty())
            {
                // Without arguments the text is appended literally, so braces in it are not read
                // as format placeholders.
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
            for (int i = 0; i < count; i++) Add(s);
            return this;
        }

        /// <summary>
        /// Appends repeat line breaks: "&lt;br/&gt;" when html is true, otherwise
        /// Environment.NewLine.
        /// </summary>
        public Ztring Line(int repeat = 1, bool html = false)
        {
            if (html) Repeat(repeat, "<br/>");
            else Repeat(repeat, Environment.NewLine);
            return this;
        }

        public Ztring Space(int size)
        {
            return Add(String.Empty.PadRight(size));
        }

        /// <summary>
        /// Removes the last size characters only when that many exist, so "abc,".CutEnd(1) gives
        /// "abc", while CutEnd(5) on the same text leaves it unchanged.
        /// </summary>
        public Ztring CutEnd(int size)
        {
            if (sb.Length >= size)
                sb.Length -= size;
            return this;
        }

        public int Length
        {
            get { return sb.Length; }
        }

        public override string ToString()
        {
            return sb.ToString();
        }
    }
}

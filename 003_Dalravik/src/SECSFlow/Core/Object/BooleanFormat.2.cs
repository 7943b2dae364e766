/*
 * Represents a SECS boolean item whose text holds space-separated elements, each stored as one
 * byte. Encode builds the byte array from the text if none is set yet, writes the length header
 * and the bytes into the buffer, and then rebuilds the text from those bytes. Decode only rebuilds
 * the text from bytes already read. Every constructor starts with one element.
 */
using System;
using Dalravik.LINQ;

namespace Dalravik.SECSFlow.Core.Object
{
    /// <summary>
    /// Boolean 操作类
    /// 以 一个空格分段 多段 似Array 
    /// </summary>
    [Serializable]
    public class BooleanFormat : Format
    {
        public const int TYPE = 36;

        public BooleanFormat()
            : this(string.Empty, false)
        {
        }

        public BooleanFormat(bool value)
            : this(string.Empty, value)
        {
        }

        public BooleanFormat(string name, bool value)
        {
            Length = 1;
            Name = name;
            // The text form, not the bool, is what Encode later parses, so true is kept as "1" and
            // false as "0".
            OriginValue = value ? "1" : "0";
        }

        [Obsolete("Deprecated Use BooleanFormat(string name, bool value)")]
        public BooleanFormat(int length, string name, bool value)
            : this(name, value)
        {
        }
        /// <summary>
        /// BOOLEAN
        /// </summary>
        public override int Type
        {
            get { return TYPE; }
        }

        public override string LogType
        {
            get { return "BOOLEAN"; }
        }

        internal override void Decode()
        {
            OriginValue = ArrayToOrgValue();
        }

        /// <summary>
        /// Convert bytes array to string
        /// </summary>
        /// <returns></returns>
        private string ArrayToOrgValue()
        {
            var sb = (Ztring)(Arrays.Length * 5);
            foreach (var b in Arrays)
                sb.Add("{0} ", (sbyte)b);
            return sb.ToString().TrimEnd();
        }

        internal override void Encode(Dalravik.Utils.MemoryBuffer mb)
        {
            if (Arrays.empty())
            {
                Arrays = new byte[Length];
                // With empty text, the zero-filled array of Length bytes is sent as it stands.
                if (Value.empty()) { }//'0' '1' '0' '1' '1' '0'
                else
                {
                    var vs = Value.Split(' ');
                    // Only the first Length words are used, and missing ones stay zero: with
                    // Length 3 and text "T F", the bytes are 1 0 0.
                    var minLen = Length.min(vs.Length);
                    for (var i = 0; i < minLen; i++)
                        Arrays[i] = OneValue(vs[i]);
                }
            }

            //字节流 先编码数值 ，再编码长度
            AppendLengthAndArrays(mb);
            mb.Append(Arrays);
            // When there is no alias, the text is replaced by the encoded form, so a value written
            // as "true" reads back as "1".
            if (!HasAlias)
                OriginValue = ArrayToOrgValue();
        }

        private byte OneValue(string v)
        {
            // Any word that starts with t or T becomes 1, and any that starts with f or F becomes
            // 0. Anything else goes through intOf and is narrowed to a byte by the cast.
            if (v.ToLower().StartsWith("t"))
                v = "1";
            else if (v.ToLower().StartsWith("f"))
                v = "0";
            return (byte)v.intOf();
        }

    }

}

/*
 * Represents a SECS I1 item: signed one-byte integers, kept as space-separated text. The
 * constructors check that the value is in -128..127 and set one element. Encode parses the text
 * into bytes only if none exist yet, checking each word's range, then writes the header and the
 * bytes and rebuilds the text. Decode rebuilds the text from received bytes.
 */
using System;
using Dalravik.LINQ;
using Dalravik.Utils;

namespace Dalravik.SECSFlow.Core.Object
{
    /// <summary>
    /// Int1(1 bytes) 操作类
    /// 
    /// </summary>
    [Serializable]
    public class Int1Format : Format
    {
        public const int TYPE = 100;

        public Int1Format()
            : this(string.Empty, 0)
        {
        }

        public Int1Format(int value)
            : this(string.Empty, value)
        {
        }

        public Int1Format(string name, int value)
        {
            // Values outside -128..127 fail the assert.
            var result = value.btw(sbyte.MinValue, sbyte.MaxValue);
            Assert.IsTrue(result, "I1 {0} -128~127, {1}", name, value);
            Name = name;
            Length = 1;
            OriginValue = value.ToString();
        }

        [Obsolete("Deprecated Use Int1Format(string name, int value)")]
        public Int1Format(int length, string name, int value)
            : this(name, value)
        {

        }
        /// <summary>
        /// I1 (-128 - 127)
        /// </summary>
        public override int Type
        {
            get { return TYPE; }
        }

        public override string LogType
        {
            get { return "I1"; }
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
            var sb = (Ztring)(Arrays.Length * 8);
            foreach (var b in Arrays)
                sb.Add("{0} ", (sbyte)b);
            return sb.ToString().TrimEnd();
        }

        internal override void Encode(Dalravik.Utils.MemoryBuffer mb)
        {
            if (Arrays.empty())
            {
                Arrays = new byte[Length];
                // With empty text, the array of Length zero bytes is sent as it stands.
                if (Value.empty()) { }//'0' '0' '0' '0' '0' '0' 没有元素
                else
                {
                    var vs = Value.Split(' ');
                    // Only min(Length, word count) words are used; extra words are ignored and
                    // missing ones stay zero.
                    var minLen = Length.min(vs.Length);
                    for (var i = 0; i < minLen; i++)
                        Arrays[i] = OneV(vs[i]);
                }
            }

            //字节流 先编码数值 ，再编码长度
            AppendLengthAndArrays(mb);
            mb.Append(Arrays);

            if (!HasAlias)
                OriginValue = ArrayToOrgValue();
        }

        /// <summary>
        /// The word is parsed with intOf and checked against the sbyte range, and the assert
        /// message includes the item's tree string. The cast keeps the low byte, so "-1" is stored
        /// as 0xFF.
        /// </summary>
        private byte OneV(string str)
        {
            var newValue = str.intOf();
            var result = newValue.btw(sbyte.MinValue, sbyte.MaxValue);
            Assert.IsTrue(result, "{0} Overflow value:'{1}' not -128~127", TreeString(), str);
            return (byte)newValue;
        }


    }

}

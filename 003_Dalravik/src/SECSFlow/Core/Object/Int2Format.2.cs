/*
 * Represents a SECS I2 item: big-endian 16-bit signed integers, kept as space-separated text. The
 * constructors check the short range and set one element. Encode parses each word through OneV,
 * which range-checks it, pads missing elements with zero bytes, writes the header and the bytes,
 * and then refreshes the text unless there is an alias. Decode reads Length shorts back into text.
 */
using System;
using Dalravik.LINQ;
using Dalravik.Utils;

namespace Dalravik.SECSFlow.Core.Object
{
    /// <summary>
    /// Int2(2 bytes) Class
    /// 
    /// </summary>
    [Serializable]
    public class Int2Format : Format
    {

        public const int TYPE = 104;

        /// <summary>
        /// Two bytes make up each element.
        /// </summary>
        internal override int Multiple { get { return 2; } }

        public Int2Format()
            : this(string.Empty, 0)
        {
        }

        public Int2Format(int value)
            : this(string.Empty, value)
        {
        }

        public Int2Format(string name, int value)
        {
            // The value must fit in -32768..32767, or the assert fails.
            var result = value.btw(short.MinValue, short.MaxValue);
            Assert.IsTrue(result, "I2 {0} {1}~{2}, {3}", name, short.MinValue, short.MaxValue, value);
            Length = 1;
            Name = name;
            OriginValue = value.ToString();
        }

        [Obsolete("Deprecated Use Int2Format(string name, int value)")]
        public Int2Format(int length, string name, int value)
            : this(name, value)
        {

        }
        /// <summary>
        /// I2 (-32768 - 32767 )
        /// </summary>
        public override int Type
        {
            get { return TYPE; }
        }

        public override string LogType
        {
            get { return "I2"; }
        }

        internal override void Decode()
        {
            OriginValue = ArrayToOrgValue();
        }
        /// <summary>
        /// Convert bytes array to string  (short) 12345 = (byte) 30 39 = (ulong) 12345
        /// </summary>
        /// <returns></returns>
        private string ArrayToOrgValue()
        {
            var mb = new Dalravik.Utils.MemoryBuffer(Arrays);
            var sb = (Ztring)(Arrays.Length * 8);
            // Length shorts of two bytes each are read, so Arrays needs Length * 2 bytes.
            for (var i = 0; i < Length; i++)
                sb.Add("{0} ", mb.ReadBeShort());

            return sb.ToString().TrimEnd();
        }

        internal override void Encode(Dalravik.Utils.MemoryBuffer mb)
        {
            if (Arrays.empty())
            {
                if (Value.empty())
                    Arrays = new byte[Length * 2];//0 0 0 0
                else
                {
                    var vs = Value.Split(' ');
                    var minLen = Length.min(vs.Length);
                    var metmp = new Dalravik.Utils.MemoryBuffer(Length * 2);
                    // Each word is written big-endian: "300" becomes 01 2C.
                    for (var i = 0; i < minLen; i++)
                        metmp.AppendBeShort(OneV(vs[i]));
                    // Elements missing from the text get two zero bytes, so Length 3 with text "5"
                    // gives 00 05 00 00 00 00.
                    for (var i = minLen; i < Length; i++)
                        metmp.Append(new byte[2]);
                    Arrays = metmp.ToBytes;
                }
            }

            //字节流 先编码数值 ，再编码长度
            AppendLengthAndArrays(mb);
            mb.Append(Arrays);

            if (!HasAlias)
                OriginValue = ArrayToOrgValue();
        }

        private short OneV(string s)
        {
            // The range is checked through intOf before short.Parse is called, so an out-of-range
            // word stops at the assert, and the message carries the tree string and the limits.
            var result = s.intOf().btw(short.MinValue, short.MaxValue);
            Assert.IsTrue(result, "{0} Overflow value:'{1}' not {2}~{3}", TreeString(), s, short.MinValue, short.MaxValue);

            return short.Parse(s);
        }

    }

}

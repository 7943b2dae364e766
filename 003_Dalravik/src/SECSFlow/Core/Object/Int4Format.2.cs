/*
 * Represents a SECS I4 item: big-endian 32-bit signed integers, kept as space-separated text. The
 * constructors take an int, so no range check is needed, and set one element. Encode converts the
 * text only if no bytes exist, pads missing elements with zeros, writes the header and the bytes,
 * and then rewrites the text from the bytes unless there is an alias. Decode reads the values back
 * into text.
 */
using System;
using Dalravik.LINQ;
using Dalravik.Utils;

namespace Dalravik.SECSFlow.Core.Object
{
    /// <summary>
    /// Int4(4 bytes) 操作类 
    /// 
    /// </summary>
    [Serializable]
    public class Int4Format : Format
    {

        public const int TYPE = 112;

        /// <summary>
        /// Four bytes make up each element.
        /// </summary>
        internal override int Multiple { get { return 4; } }

        public Int4Format()
            : this(string.Empty, 0)
        {
        }

        public Int4Format(int value)
            : this(string.Empty, value)
        {
        }

        public Int4Format(string name, int value)
        {
            Name = name;
            Length = 1;
            OriginValue = value.ToString();
        }

        [Obsolete("Deprecated Use Int4Format(string name, int value)")]
        public Int4Format(int length, string name, int value)
            : this(name, value)
        {

        }
        /// <summary>
        /// I4 (-2147483648 - 2147483647) (-2^31 - 2^31-1)
        /// </summary>
        public override int Type
        {
            get { return TYPE; }
        }

        public override string LogType
        {
            get { return "I4"; }
        }

        internal override void Decode()
        {
            OriginValue = ArrayToOrgValue();
        }
        /// <summary>
        /// Convert bytes array to string  (int) 12345 = (byte) 0 0 30 39 = (ulong) 12345
        /// </summary>
        /// <returns></returns>
        private string ArrayToOrgValue()
        {
            var mb = new Dalravik.Utils.MemoryBuffer(Arrays);
            var sb = (Ztring)(Arrays.Length * 10);
            // Length ints of four bytes are read in sequence.
            for (var i = 0; i < Length; i++)
                sb.Add("{0} ", mb.ReadBeInt());

            return sb.ToString().TrimEnd();
        }

        internal override void Encode(Dalravik.Utils.MemoryBuffer mb)
        {
            if (Arrays.empty())
            {
                if (Value.empty())
                    Arrays = new byte[Length * 4];//0 0 0 0
                else
                {
                    var vs = Value.Split(' ');
                    var minLen = Length.min(vs.Length);
                    var metmp = new Dalravik.Utils.MemoryBuffer(Length * 4);
                    // Each word is converted with intOf; unlike I1 and I2, no range check is done
                    // here.
                    for (var i = 0; i < minLen; i++)
                        metmp.AppendBeInt(vs[i].intOf());
                    // Missing elements are padded with four zero bytes, so Length 2 with text "7"
                    // gives 00 00 00 07 00 00 00 00.
                    for (var i = minLen; i < Length; i++)
                        metmp.Append(new byte[4]);
                    Arrays = metmp.ToBytes;
                }
            }

            //字节流 先编码数值 ，再编码长度
            AppendLengthAndArrays(mb);
            mb.Append(Arrays);

            // Without an alias, the text becomes the decoded form of the bytes just written.
            if (!HasAlias)
                OriginValue = ArrayToOrgValue();
        }

    }

}

/*
 * Represents a SECS I8 item: big-endian 64-bit signed integers, kept as space-separated text. The
 * constructors take a long and set one element. Encode converts the text with Convert.ToInt64 only
 * if no bytes exist yet, pads missing elements with zeros, writes the header and the bytes, and
 * then refreshes the text unless there is an alias. Decode reads Length longs back into text.
 */
using System;
using Dalravik.LINQ;
using Dalravik.Utils;
namespace Dalravik.SECSFlow.Core.Object
{
    /// <summary>
    /// Int8(8 bytes) 操作类
    /// 
    /// </summary>
    [Serializable]
    public class Int8Format : Format
    {
        public const int TYPE = 96;


        /// <summary>
        /// Eight bytes make up each element.
        /// </summary>
        internal override int Multiple { get { return 8; } }

        /// <summary>
        /// 0L picks the long overload; a plain 0 would also bind to it by implicit widening.
        /// </summary>
        public Int8Format()
            : this(string.Empty, 0L)
        {
        }

        public Int8Format(long value)
            : this(string.Empty, value)
        {
        }

        public Int8Format(string name, long value)
        {
            Name = name;
            Length = 1;
            OriginValue = value.ToString();
        }

        [Obsolete("Deprecated Use Int8Format(string name, int value)")]
        public Int8Format(int length, string name, int value)
            : this(name, (long)value)
        {

        }
        /// <summary>
        /// I8 (-9223372036854775808 – +9223372036854775807) (-2^63 - +2^63-1)
        /// </summary>
        public override int Type
        {
            get { return TYPE; }
        }

        public override string LogType
        {
            get { return "I8"; }
        }

        internal override void Decode()
        {
            OriginValue = ArrayToOrgValue();
        }
        /// <summary>
        /// Convert bytes array to string  (long) 12345 = (byte) 0 0 0 0 0 0 30 39 = (ulong) 12345
        /// </summary>
        /// <returns></returns>
        private string ArrayToOrgValue()
        {
            var m = new MemoryBuffer(Arrays);
            var sb = (Ztring)(Arrays.Length * 10);
            // Each of the Length elements uses eight bytes, so Arrays must be at least Length * 8
            // bytes long.
            for (var i = 0; i < Length; i++)
                sb.Add("{0} ", m.ReadBeLong());

            return sb.ToString().TrimEnd();
        }

        internal override void Encode(MemoryBuffer mb)
        {
            if (Arrays.empty())
            {
                if (Value.empty())
                    Arrays = new byte[Length * 8];//0 0 0 0 0 0 0 0
                else
                {
                    var vs = Value.Split(' ');
                    var minLen = Length.min(vs.Length);
                    var metmp = new MemoryBuffer(Length * 8);
                    for (var i = 0; i < minLen; i++)
                        metmp.AppendBeLong(Convert.ToInt64(vs[i]));
                    // Elements missing from the text become eight zero bytes each.
                    for (var i = minLen; i < Length; i++)
                        metmp.Append(new byte[8]);
                    Arrays = metmp.ToBytes;
                }
            }

            //字节流 先编码数值 ，再编码长度
            AppendLengthAndArrays(mb);
            mb.Append(Arrays);

            if (!HasAlias)
                OriginValue = ArrayToOrgValue();
        }

    }

}

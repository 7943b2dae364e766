/*
 * Represents a SECS F8 item: one or more 8-byte big-endian doubles, kept as space-separated text.
 * The constructors check that the text parses as a double and set one element. Encode builds bytes
 * from the text only if none exist, writes the header and the bytes, and then refreshes the text
 * from the bytes unless there is an alias. Decode refreshes the text from received bytes.
 */
using System;
using Dalravik.LINQ;
using Dalravik.Utils;

namespace Dalravik.SECSFlow.Core.Object
{
    /// <summary>
    /// Float8 数据类型, length == 8
    /// </summary>
    [Serializable]
    public class Float8Format : Format
    {

        public const int TYPE = 128;

        /// <summary>
        /// Eight bytes make up each element.
        /// </summary>
        internal override int Multiple { get { return 8; } }

        public override int Type
        {
            get { return TYPE; }
        }

        public override string LogType
        {
            get { return "F8"; }
        }

        /// <summary>
        /// The literal 0 picks the (string, int) overload, so the starting text is "0".
        /// </summary>
        public Float8Format()
            : this(string.Empty, 0)
        {
        }

        public Float8Format(double value)
            : this(string.Empty, value.ToString())
        {
        }

        public Float8Format(int value)
            : this(string.Empty, value.ToString())
        {
        }

        public Float8Format(string value)
            : this(string.Empty, value)
        {
        }

        public Float8Format(string name, double value)
            : this(name, value.ToString())
        {
        }

        public Float8Format(string name, int value)
            : this(name, value.ToString())
        {
        }

        public Float8Format(string name, string value)
        {
            // The whole string must parse as one double, so multi-element text is rejected here by
            // the assert.
            var result = double.TryParse(value, out _);
            Assert.IsTrue(result, "F8 {0}'s Value [{1}] Illegal", name, value);
            Name = name;
            Length = 1;
            OriginValue = value;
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
            var mb = new Dalravik.Utils.MemoryBuffer(Arrays);
            var sb = (Ztring)(Arrays.Length * 10);
            // The loop reads Length doubles of 8 bytes each, so Arrays must be at least Length * 8
            // bytes long.
            for (var i = 0; i < Length; i++)
                sb.Add("{0} ", mb.ReadBeDouble());

            return sb.ToString().TrimEnd();
        }

        internal override void Encode(Dalravik.Utils.MemoryBuffer mb)
        {
            if (Arrays.empty())
            {
                if (Value.empty())
                    Arrays = new byte[Length * 8];//0 0 0 0 0 0 0 0
                else
                {
                    var vs = Value.Split(' ');
                    var minLen = Length.min(vs.Length);
                    var metmp = new Dalravik.Utils.MemoryBuffer(Length * 8);
                    for (var i = 0; i < minLen; i++)
                        metmp.AppendBeDouble(Convert.ToDouble(vs[i]));
                    // Elements missing from the text get eight zero bytes. For example, Length 2
                    // with text "1.5" gives 3F F8 00 00 00 00 00 00 followed by eight zeros.
                    for (var i = minLen; i < Length; i++)
                        metmp.Append(new byte[8]);
                    Arrays = metmp.ToBytes;
                }
            }

            //字节流 先编码数值 ，再编码长度
            AppendLengthAndArrays(mb);
            mb.Append(Arrays);

            // Without an alias, the text is replaced by the values decoded from the bytes just
            // written.
            if (!HasAlias)
                OriginValue = ArrayToOrgValue();
        }
    }

}

/*
 * Represents a SECS F4 item: one or more 4-byte big-endian floats, kept as space-separated text.
 * The constructors check that the text parses as a float and set one element. Encode turns the
 * text into bytes only if no bytes exist yet, writes the header and the bytes, and then rebuilds
 * the text from the bytes unless there is an alias. Decode rebuilds the text from received bytes.
 */
using System;
using Dalravik.LINQ;
using Dalravik.Utils;

namespace Dalravik.SECSFlow.Core.Object
{
    /// <summary>
    /// Float(4 bytes) 操作类 
    /// 
    /// </summary>
    [Serializable]
    public class Float4Format : Format
    {

        public const int TYPE = 144;

        /// <summary>
        /// Four bytes make up each element.
        /// </summary>
        internal override int Multiple { get { return 4; } }

        public override int Type
        {
            get { return TYPE; }
        }

        public override string LogType
        {
            get { return "F4"; }
        }

        /// <summary>
        /// The literal 0 picks the (string, int) overload, so the starting text is "0".
        /// </summary>
        public Float4Format()
            : this(string.Empty, 0)
        {
        }

        public Float4Format(float value)
            : this(string.Empty, value.ToString())
        {
        }

        public Float4Format(int value)
            : this(string.Empty, value.ToString())
        {
        }
        public Float4Format(string value)
            : this(string.Empty, value)
        {
        }


        public Float4Format(string name, float value)
            : this(name, value.ToString())
        {
        }

        public Float4Format(string name, int value)
            : this(name, value.ToString())
        {
        }

        public Float4Format(string name, string value)
        {
            // Only the whole string is tested, so a text holding several space-separated numbers
            // fails this check and stops at the assert.
            var result = float.TryParse(value, out _);
            Assert.IsTrue(result, "F4 {0}'s Value [{1}] Illegal", name, value);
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
            // The loop runs Length times, reading 4 bytes each time, so Arrays must hold at least
            // Length * 4 bytes.
            for (var i = 0; i < Length; i++)
                sb.Add("{0} ", mb.ReadBeFloat());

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
                    // Each word is parsed with Convert.ToSingle, which uses the current culture's
                    // decimal separator.
                    var vs = Value.Split(' ');
                    var minLen = Length.min(vs.Length);
                    var metmp = new Dalravik.Utils.MemoryBuffer(Length * 4);
                    for (var i = 0; i < minLen; i++)
                        metmp.AppendBeFloat(Convert.ToSingle(vs[i]));
                    // Elements missing from the text are padded with four zero bytes. For example,
                    // Length 2 with text "1.5" gives 3F C0 00 00 00 00 00 00.
                    for (var i = minLen; i < Length; i++)
                        metmp.Append(new byte[4]);
                    Arrays = metmp.ToBytes;
                }
            }

            //字节流 先编码数值 ，再编码长度
            AppendLengthAndArrays(mb);
            mb.Append(Arrays);

            // Without an alias, the text is replaced by the value read back from the bytes, so any
            // precision lost in the float shows up here.
            if (!HasAlias)
                OriginValue = ArrayToOrgValue();
        }
    }

}

/*
 * A U1 item holds Length one-byte unsigned values, kept as space-separated decimal text in
 * OriginValue and as raw bytes in Arrays. Encode fills Arrays from Value only when Arrays is still
 * empty. It parses at most Length values, leaves the rest zero and ignores extras, so Length 3
 * with Value "7 8" writes 07 08 00. After writing, OriginValue is rebuilt from the bytes unless
 * the item has an alias. Decode joins the received bytes with spaces.
 */
using System;
using Dalravik.Utils;
using Dalravik.LINQ;

namespace Dalravik.SECSFlow.Core.Object
{
    [Serializable]
    public class Uint1Format : Format
    {
        public const int TYPE = 0xa4;
        public Uint1Format() : this(string.Empty, 0) { }
        public Uint1Format(int value) : this(string.Empty, value) { }
        public Uint1Format(string name, int value)
        {
            // Only this constructor checks the range; the enum constructor stores the enum without
            // a check.
            bool inRange = value.btw(0, 255);
            Assert.IsTrue(inRange, "U1 {0} 0~255, {1}", name, value);
            Name = name;
            Length = 1;
            OriginValue  = value.ToString();
        }
        public Uint1Format(string name, Enum v)
        {
            Length = 1;
            Name = name;
            EnumValue = v;
        }
        [Obsolete("Deprecated Use Uint1Format(string name, int value)")]
        public Uint1Format(int length, string name, int value) : this(name, value) { }
        public override int Type
        {
            get { return TYPE; }
        }
        public override string LogType
        {
            get { return "U1"; }
        }
        internal override void Decode()
        {
            OriginValue = Arrays.join(" ");
        }
        private string ArrayToOrgValue()
        {
            return Arrays.join(" ");
        }
        
        internal override void Encode(MemoryBuffer mb)
        {
            if (Arrays.empty())
            {
                Arrays = new byte[Length];
                // An empty value keeps the freshly allocated all-zero bytes.
                if (Value.empty())
                {
                }
                else
                {
                    string[] vs = Value.Split(' ');
                    int min = Length.min(vs.Length);
                    for (int i = 0; i < min; i++) Arrays[i] = OneV(vs[i]);
                }
            }
            AppendLengthAndArrays(mb);
            mb.Append(Arrays);
            if (!HasAlias) OriginValue = ArrayToOrgValue();
        }

        private byte OneV(string each)
        {
            // The text is range-checked as an int before Convert.ToByte, so "300" fails the
            // assertion with the item's tree path rather than throwing an overflow.
            bool inRange = each.intOf().btw(0, 255);
            Assert.IsTrue(inRange, "{0} Overflow value:'{1}' not 0~255", TreeString(), each);
            return Convert.ToByte(each);
        }
    }
}

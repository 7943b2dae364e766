/*
 * A U4 item holds Length unsigned 32-bit values, four bytes each (LengthMultiple 4). They are
 * written with AppendBeUint and read back with ReadBeUint. Encode fills Arrays from the
 * space-separated Value only when Arrays is empty, converting up to Length values and zero-padding
 * the rest. OriginValue is rebuilt from the bytes after writing unless an alias is set. Decode
 * uses the same reader.
 */
using System;
using Dalravik.Utils;
using Dalravik.LINQ;

namespace Dalravik.SECSFlow.Core.Object
{
    [Serializable]
    public class Uint4Format : Format
    {
        public const int TYPE = 0xb0;
        internal override int LengthMultiple { get { return 4; } }
        public Uint4Format() : this(string.Empty, 0) { }
        public Uint4Format(int value) : this(string.Empty, value) { }
        public Uint4Format(string name, int value)
        {
            // Only negatives are rejected here; an int cannot exceed the U4 range.
            Assert.IsTrue(value >= 0, "U4 {0} greater 0", name);
            Length = 1;
            Name = name;
            OriginValue = value.ToString();
        }
        [Obsolete("Deprecated Use Uint4Format(string name, int value)")]
        public Uint4Format(int length, string name, int value) : this(name, value) { }
      
        public override int Type
        {
            get { return TYPE; }
        }
        public override string LogType
        {
            get { return "U4"; }
        }
        internal override void Decode()
        {
            OriginValue = ArrayToOrgValue();
        }
        private string ArrayToOrgValue()
        {
            MemoryBuffer mb = new MemoryBuffer(Arrays);
            Ztring sb = Arrays.Length * 10;
            // Reads Length values of four bytes each; a single value of 0x00000010 gives "16".
            for (int i = 0; i < Length; i++) sb.Add("{0} ", mb.ReadBeUint());
            return sb.ToString().TrimEnd();
        }
        internal override void Encode(MemoryBuffer mb)
        {
            if (Arrays.empty())
            {
                if (Value.empty()) Arrays = new byte[Length * 4];
                else
                {
                    string[] vs = Value.Split(' ');
                    int min = Length.min(vs.Length);

                    MemoryBuffer memBuf = new MemoryBuffer(Length*4);
                    for (int i = 0; i < min; i++) memBuf.AppendBeUint(OneV(vs[i]));
                    // Missing values become four zero bytes each, so the array is always Length
                    // times four bytes.
                    for (int i = min; i < Length; i++) memBuf.Append(new byte[]{0,0,0,0} );
                    Arrays = memBuf.ToBytes;
                }
            }
            AppendLengthAndArrays(mb);
            mb.Append(Arrays);
            if (!HasAlias) OriginValue = ArrayToOrgValue();
        }
        private uint OneV(string s)
        {
            uint orgV = 0;
            // TryParse accepts the full uint range, so "4294967295" passes even though the int
            // constructor could not hold it. A negative or non-numeric entry fails the assertion.
            bool canParse = uint.TryParse(s, out orgV);
            Assert.IsTrue(canParse, "{0} Overflow value:'{1}' not 0~{2}", TreeString(), s, uint.MaxValue);
            return Convert.ToUInt32(s);
        }
    }
}

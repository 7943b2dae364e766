/*
 * A U8 item holds Length unsigned 64-bit values, eight bytes each (LengthMultiple 8). The bytes
 * come from bsOf plus swap(false) on write, and from swap(false) plus ulongOf on read. Encode
 * fills Arrays from the space-separated Value only when Arrays is empty, converting up to Length
 * values and padding the rest with eight zero bytes. OriginValue is rebuilt from the bytes unless
 * an alias is set. Decode uses the same conversion.
 */
using System;
using System.Security.Principal;
using Dalravik.Utils;
using Dalravik.LINQ;

namespace Dalravik.SECSFlow.Core.Object
{
    [Serializable]
    public class Uint8Format : Format
    {
        public const int TYPE = 0xa0;
        internal override int LengthMultiple { get { return 8; } }
        public Uint8Format() : this(string.Empty, 0L) { }
        public Uint8Format(long value) : this(string.Empty, value) { }

        public Uint8Format(string name, long value)
        {
            // Only negatives are rejected; a long cannot exceed the U8 range.
            Assert.IsTrue(value >= 0L, "U8 {0} greater 0", name);
            Name = name;
            Length = 1;
            OriginValue  = value.ToString();
        }
        /// <summary>
        /// The int value widens to long and goes through the same check.
        /// </summary>
        [Obsolete("Deprecated Use Uint8Format(string name, int value)")]
        public Uint8Format(int length, string name, int value)
        :this(name, value)
        {
        }
      
        public override int Type
        {
            get
            {
                return TYPE;
            }
        }
        public override string LogType
        {
            get
            {
                return "U8";
            }
        }
        
        internal override void Decode()
        {
            OriginValue = ArrayToOrgValue();
        }

        private string ArrayToOrgValue()
        {
            MemoryBuffer mb = new MemoryBuffer(Arrays);
            Ztring sb = Arrays.Length * 10;
            // Each value takes eight bytes and goes through swap(false) before ulongOf, which
            // undoes the byte order written by Encode.
            for (int i = 0; i < Length; i++) sb.Add("{0} ", mb.ReadBytes(8).swap(false).ulongOf());
            return sb.ToString().TrimEnd();
        }
        

        internal override void Encode(MemoryBuffer mb)
        {
            if (Arrays.empty())
            {
                if (Value.empty()) Arrays = new byte[Length * 8];
                else
                {
                    string[] vs = Value.Split(' ');
                    int min = Length.min(vs.Length);

                    MemoryBuffer memBuf = new MemoryBuffer(Length * 8);
                    // The parsed value goes through bsOf and swap(false) so that ArrayToOrgValue
                    // reads it back as the same number.
                    for (int i = 0; i < min; i++) memBuf.Append(OneV(vs[i]).bsOf().swap(false));
                    for (int i = min; i < Length; i++) memBuf.Append(new byte[] { 0, 0, 0, 0, 0, 0, 0, 0 });
                    Arrays = memBuf.ToBytes;
                }
            }
            AppendLengthAndArrays(mb);
            mb.Append(Arrays);
            if (!HasAlias) OriginValue = ArrayToOrgValue();
        }
        private ulong OneV(string s)
        {
            bool canParse;
            ulong orgV;
            // TryParse covers 0 to ulong.MaxValue, so "18446744073709551615" passes. Negative or
            // non-numeric text fails the assertion; the message takes the maximum as argument 1
            // and the text as argument 2.
            canParse = ulong.TryParse(s, out orgV);
            Assert.IsTrue(canParse, "{0} Overflow value:'{2}' not 0~{1}", TreeString(), ulong.MaxValue, s);
            return Convert.ToUInt64(s);
        }
    }
}

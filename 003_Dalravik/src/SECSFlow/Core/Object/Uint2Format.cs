/*
 * A U2 item holds Length unsigned 16-bit values, two bytes each (LengthMultiple 2). They are
 * written with AppendBeUshort and read back with ReadBeUshort. Encode builds Arrays from the
 * space-separated Value only when Arrays is empty, converting at most Length values and padding
 * the remainder with zero pairs. Length 3 with Value "1 2" gives three two-byte values: 1, 2 and
 * 0. OriginValue is refreshed from the bytes after writing unless an alias is set, and Decode
 * performs the same conversion.
 */
using System;
using System.Security.Principal;
using System.Runtime.Remoting.Messaging;
using Dalravik.Utils;
using Dalravik.LINQ;

namespace Dalravik.SECSFlow.Core.Object
{
    [Serializable]
    public class Uint2Format : Format
    {
        public const int TYPE = 0xa8;
        internal override int LengthMultiple { get { return 2; } }
        public Uint2Format() : this(string.Empty, 0) { }
        public Uint2Format(int value) : this(string.Empty, value) { }
        /// <summary>
        /// Fields are set by the chained constructor first, then the 0 to 65535 range is asserted.
        /// </summary>
        public Uint2Format(string name, int value) : this(1, name, value.ToString()) 
        {
            bool inRange = value.btw(0, 65535);
            Assert.IsTrue(inRange, "U2 {0} {1}~{2}, {3}", name, UInt16.MinValue, UInt16.MaxValue, value);
        }
        [Obsolete("Deprecated use Uint2Format(string name, int value)")]
        public Uint2Format(int length, string name, int value) : this(name, value) { }
        /// <summary>
        /// This constructor stores the value text without a range check; any bad entry surfaces in
        /// OneV at encode time.
        /// </summary>
        public Uint2Format(int length, string name, string value)
        {
            this.Length = length;
            this.Name = name;
            this.OriginValue = value;
        }
        public Uint2Format(string name, Enum v)
        {
            Length = 1;
            Name = name;
            EnumValue = v;
        }
        
        public override int Type
        {
            get { return TYPE; }
        }
    
        public override string LogType
        {
            get { return "U2"; }
        }
        internal override void Decode()
        {
            OriginValue = ArrayToOrgValue();
        }
        private string ArrayToOrgValue()
        {
            MemoryBuffer mb = new MemoryBuffer(Arrays);
            Ztring sb = Arrays.Length * 8;
            // Length counts values, not bytes, so this reads Length two-byte values from the
            // array.
            for (int i = 0; i < Length; i++) sb.Add("{0} ", mb.ReadBeUshort());
            return sb.ToString().TrimEnd();
        }
        internal override void Encode(MemoryBuffer mb)
        {
            if (Arrays.empty())
            {
                // An empty value gives Length times two zero bytes.
                if (Value.empty()) Arrays = new byte[Length * 2];
                else
                {
                    string[] vs = Value.Split(' ');
                    int min = Length.min(vs.Length);
                    MemoryBuffer memBuf = new MemoryBuffer(Length * 2);
                    for (int i = 0; i < min; i++) memBuf.AppendBeUshort(OneV(vs[i]));
                    for (int i = min; i < Length; i++) memBuf.Append(new byte[] { 0, 0 });
                    Arrays = memBuf.ToBytes;
                }
            }
            AppendLengthAndArrays(mb);
            mb.Append(Arrays);
            if (!HasAlias) OriginValue = ArrayToOrgValue();
        }
        private ushort OneV(string s)
        {
            // Checked as an int first, so "70000" or "-1" fails the assertion instead of Convert
            // throwing.
            bool inRange = (s.intOf()).btw(0, 65535);
            Assert.IsTrue(inRange, "{0} Overflow value:'{1}' not 0~65535", TreeString(), s);
            return Convert.ToUInt16(s);
        }
    }
   
}

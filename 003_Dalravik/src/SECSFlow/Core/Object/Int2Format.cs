/*
 * Holds one or more signed 16-bit integers as space-separated text and converts that text to and
 * from big-endian bytes. The constructors set a single element whose value must fit the short
 * range. Encode rebuilds Arrays from Value only when no bytes exist yet, filling missing elements
 * with zeros. It then writes the header and the bytes, and refreshes OriginValue from those bytes.
 * Decode rebuilds OriginValue from the received Arrays.
 */
using Dalravik.LINQ;
using Dalravik.Utils;
using Dalravik.SECSFlow.Core.Utils;
using Dalravik.SECSFlow.Core.Object;
using System;

namespace Dalravik.SECSFlow.Core.Object
{
    [Serializable]
    public class Int2Format : Format
    {
        public const int TYPE = 0x68;        
        internal override int LengthMultiple { get { return 2; } }

        public Int2Format()
            : this(string.Empty,0)
        { }
        public Int2Format(int value)
            : this(string.Empty, value) 
        { }
        public Int2Format(string name, int value)
        {
            // The parameter is an int, so the short range is checked here; 40000 fails this
            // assert.
            Assert.IsTrue(value.btw(short.MinValue,short.MaxValue), "I2 {0} {1}~{2}, {3}", name,short.MinValue,short.MaxValue, value);
            Length = 1;
            Name = name;
            OriginValue = value.ToString();
        }
        [Obsolete("Deprecated Use Int2Format(string name, int value)")]
        public Int2Format(int length, string name, int value)
            : this(name, value)
        { }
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
        /// Reads Length big-endian shorts from Arrays and joins them with spaces. Bytes 00 05 FF FE
        /// with Length 2 give "5 -2", and TrimEnd with no characters drops the trailing space.
        /// </summary>
        private string ArrayToOrgValue()
        {
            MemoryBuffer mb = new MemoryBuffer(Arrays);
            Ztring lst = Arrays.Length * 8;
            for (int i = 0; i < Length; i++)
            {
                lst.Add("{0} ",mb.ReadBeShort());
            }
            return lst.ToString().TrimEnd(Array.Empty<char>());
        }
        internal override void Encode(MemoryBuffer mb)
        {
            // Bytes already present, such as received ones, are written unchanged; only an empty
            // Arrays is rebuilt from Value.
            if (Arrays.empty())
            {
                if (Value.empty(false))
                    Arrays = new byte[Length * 2];
                else
                {
                    string[] orgs = Value.Split(' ');
                    int num = Length.min(orgs.Length);
                    MemoryBuffer buf = new MemoryBuffer(Length * 2);
                    for (int i = 0; i < num; i++)
                    {
                        buf.AppendBeShort(this.OneV(orgs[i]));
                    }
                    // Elements beyond the supplied tokens are written as zero, so Arrays always
                    // holds Length * 2 bytes.
                    for (int i = num; i < Length; i++)
                    {
                        buf.Append(new byte[2]);
                    }
                    Arrays = buf.ToBytes;
                }
            }
            AppendLengthAndArrays(mb);
            mb.Append(Arrays);
            // Re-reading the written bytes keeps the text in step with what was sent: a token
            // "007" is encoded as 7 and OriginValue becomes "7".
            if (!HasAlias) OriginValue = ArrayToOrgValue();
        }

        private short OneV(string s)
        {
            // An out-of-range token fails here with the element's tree text in the message, before
            // short.Parse is reached.
            Assert.IsTrue(s.intOf(0).btw(short.MinValue, short.MaxValue), "{0} Overflow value:'{1}' not {2}~{3}", this.TreeString(), s, short.MinValue, short.MaxValue);
            return short.Parse(s);
        }
    }
}

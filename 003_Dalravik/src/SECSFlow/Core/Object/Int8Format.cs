/*
 * Holds one or more signed 64-bit integers as space-separated text and converts that text to and
 * from big-endian bytes. Construction sets a single element from a long. Encode builds Arrays from
 * Value when it is empty, zero-filling any elements not given, then writes the header and the
 * bytes. Unless an alias is set, it then refreshes OriginValue. Decode converts received Arrays
 * back into text.
 */
using Dalravik.LINQ;
using Dalravik.Utils;
using Dalravik.SECSFlow.Core.Object;
using System;

namespace Dalravik.SECSFlow.Core.Object
{
    [Serializable]
    public class Int8Format : Format
    {
        public const int TYPE = 0x60;        
		internal override int LengthMultiple { get { return 8; } }
		
		public Int8Format()
            : this(string.Empty,0L)
        { }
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
        /// <summary>
        /// The int value widens to long when it is passed to the two-argument constructor.
        /// </summary>
        [Obsolete("Deprecated Use Int8Format(string name, int value)")]
        public Int8Format(int length, string name, int value)
            : this(name, value)
        { }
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
        /// Reads Length big-endian longs from Arrays and joins them with spaces, trimming the last
        /// space.
        /// </summary>
        private string ArrayToOrgValue()
        {
            MemoryBuffer mb = new MemoryBuffer(Arrays);
            Ztring lst = Arrays.Length*10;
            for (int i = 0; i < Length; i++)
            {
                lst.Add("{0} ", mb.ReadBeLong());
            }
            return lst.ToString().TrimEnd(Array.Empty<char>());
        }
        internal override void Encode(MemoryBuffer mb)
        {
            // Received or previously built bytes are reused; only an empty Arrays is rebuilt from
            // Value.
            if (Arrays.empty())
            {
                if (Value.empty(false))
                    Arrays =new byte[Length * 8];
                else
                {
                    string[] orgs = Value.Split(' ');
                    int num = Length.min(orgs.Length);
                    MemoryBuffer buf = new MemoryBuffer(Length*8);
                    for (int i = 0; i < num; i++)
                    {
                        // Convert.ToInt64 throws FormatException for a non-numeric token and
                        // OverflowException outside the long range.
                        buf.AppendBeLong(Convert.ToInt64(orgs[i]));
                    }
                    for (int i = num; i < Length; i++)
                    {
                        // Missing elements become eight zero bytes each, so Arrays totals Length *
                        // 8 bytes.
                        buf.Append(new byte[8]);
                    }
                    Arrays = buf.ToBytes;
                }
            }
            AppendLengthAndArrays(mb);
            mb.Append(Arrays);
            // Re-reading the written bytes makes OriginValue match the encoded values.
            if (!HasAlias) OriginValue = ArrayToOrgValue();
        }
    }
}

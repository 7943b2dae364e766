/*
 * Holds one or more signed 32-bit integers as space-separated text and converts that text to and
 * from big-endian bytes. Construction sets a single element. Encode fills Arrays from Value when
 * it is empty, converting each token with intOf and zero-filling the remaining elements. It then
 * writes the header and the bytes, and re-derives OriginValue. Decode turns received Arrays back
 * into the text form.
 */
using System;
using Dalravik.Utils;
using Dalravik.LINQ;
using Dalravik.SECSFlow.Core.Utils;
using Dalravik.SECSFlow.Core.Object;

namespace Dalravik.SECSFlow.Core.Object
{
    [Serializable]
    public class Int4Format : Format
    {
        public const int TYPE = 0x70;
        internal override int LengthMultiple { get { return 4; } }

        public Int4Format()
            : this(string.Empty,0)
        { 
        }
        public Int4Format(int value)
            : this(string.Empty, value)
        { }
        public Int4Format(string name, int value)
        {
            Name = name;
            Length = 1;
            OriginValue = value.ToString();
        }
        [Obsolete("Deprecated Use Int4Format(string name, int value)")]
        public Int4Format(int length, string name, int value)
            : this(name,value)
        { }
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
        /// Reads Length big-endian ints from Arrays; bytes 00 00 01 00 with Length 1 give "256",
        /// and the trailing space is trimmed.
        /// </summary>
        private string ArrayToOrgValue()
        {
            MemoryBuffer mb = new MemoryBuffer(Arrays);
            Ztring lst = Arrays.Length * 10;
            for (int i = 0; i < Length; i++)
            {
                lst.Add("{0} ", mb.ReadBeInt());
            }
            return lst.ToString().TrimEnd(Array.Empty<char>());
        }
        internal override void Encode(MemoryBuffer mb)
        {
            // Only an empty Arrays is built from Value; existing bytes pass through unchanged.
            if (Arrays.empty())
            {
                if (Value.empty(false))
                    Arrays = new byte[Length * 4];
                else
                {
                    string[] orgs = Value.Split(' ');
                    // num bounds how many tokens are converted; the rest of the Length slots are
                    // filled by the zero loop below.
                    int num = Length.min(orgs.Length);
                    MemoryBuffer buf = new MemoryBuffer(Length * 4);
                    for (int i = 0; i < num; i++)
                    {
                        buf.AppendBeInt(orgs[i].intOf(0));
                    }
                    // Each missing element adds four zero bytes, so Arrays ends at Length * 4
                    // bytes.
                    for (int i = num; i < Length; i++)
                    {
                        buf.Append(new byte[4]);
                    }
                    Arrays = buf.ToBytes;
                }
            }
            AppendLengthAndArrays(mb);
            mb.Append(Arrays);
            // Unless an alias is set, OriginValue is rebuilt from the bytes just written, so it
            // shows the encoded numbers.
            if (!HasAlias) OriginValue = ArrayToOrgValue();
        }
    }
}

using System;
using System.IO;
using System.Linq;

namespace Dalravik.Utils
{
    /// <summary>
    /// Growable byte buffer with one cursor for reading and writing. Append writes at the cursor
    /// (the end, unless the cursor was moved), Read reads from it. "mb &gt;&gt; 0" rewinds the
    /// cursor to the start; "mb &gt;&gt; n" skips n bytes from where it stands. Numbers are little
    /// endian (Le).
    /// </summary>
    public class MemoryBuffer
    {
        readonly MemoryStream ms;

        public MemoryBuffer() : this(0) { }

        public MemoryBuffer(int capacity) => ms = new MemoryStream(capacity);

        /// <summary>
        /// Holds a copy of data, with the cursor at the start for reading.
        /// </summary>
        public MemoryBuffer(byte[] data) : this(data?.Length ?? 0)
        {
            Append(data);
            ms.Position = 0;
        }

        public static implicit operator MemoryBuffer(int capacity) => new MemoryBuffer(capacity);

        public static explicit operator MemoryBuffer(byte[] data) => new MemoryBuffer(data);

        public static MemoryBuffer operator >>(MemoryBuffer mb, int skip)
        {
            if (skip == 0) mb.ms.Position = 0;
            else mb.ms.Position += skip;
            return mb;
        }

        public int Length => (int)ms.Length;

        public int Pos => (int)ms.Position;

        public byte[] ToBytes => ms.ToArray();

        #region Write
        public MemoryBuffer Append(int value)
        {
            ms.WriteByte((byte)value);
            return this;
        }

        public MemoryBuffer Append(byte[] data)
        {
            if (data != null) ms.Write(data, 0, data.Length);
            return this;
        }

        public MemoryBuffer AppendLeUshort(int value) => Append(BitConverter.GetBytes((ushort)value));

        public MemoryBuffer AppendLeInt(int value) => Append(BitConverter.GetBytes(value));
        #endregion

        #region Read
        public byte ReadByte()
        {
            var b = ms.ReadByte();
            if (b < 0) throw new EndOfStreamException($"MemoryBuffer ReadByte at {Pos} of {Length}");
            return (byte)b;
        }

        public byte[] ReadBytes(int count)
        {
            if (count > Length - Pos) throw new EndOfStreamException($"MemoryBuffer ReadBytes({count}) at {Pos} of {Length}");
            var bs = new byte[count];
            ms.Read(bs, 0, count);
            return bs;
        }

        public ushort ReadLeUshort() => BitConverter.ToUInt16(ReadBytes(2), 0);

        public int ReadLeInt() => BitConverter.ToInt32(ReadBytes(4), 0);
        #endregion

        public override string ToString() => $"MemoryBuffer Pos={Pos} Length={Length}";
    }
}

using System;
using System.IO;
using System.Linq;

namespace Dalravik.Utils
{
    /// <summary>
    /// Growable byte buffer with one cursor for reading and writing. Append writes at the cursor
    /// (the end, unless the cursor was moved), Read reads from it. "mb &gt;&gt; 0" rewinds the
    /// cursor to the start; "mb &gt;&gt; n" skips n bytes from where it stands. Numbers are little
    /// endian (Le) or big endian (Be) as the member names say.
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

        public static implicit operator MemoryBuffer(byte[] data) => new MemoryBuffer(data);

        public static MemoryBuffer operator >>(MemoryBuffer mb, int skip)
        {
            if (skip == 0) mb.ms.Position = 0;
            else mb.ms.Position += skip;
            return mb;
        }

        public int Length => (int)ms.Length;

        public int Pos => (int)ms.Position;

        /// <summary>
        /// The cursor to the start, as "&gt;&gt; 0" does.
        /// </summary>
        public MemoryBuffer PosBegin() => this >> 0;

        /// <summary>
        /// The cursor to the end, where Append adds.
        /// </summary>
        public MemoryBuffer PosEnd() => PosChange(Length);

        /// <summary>
        /// The cursor to offset pos from the start.
        /// </summary>
        /// <summary>
        /// As "&gt;&gt;": 0 rewinds, n skips n bytes from the cursor.
        /// </summary>
        public MemoryBuffer setRpos(int skip) => this >> skip;

        public MemoryBuffer PosChange(int pos)
        {
            ms.Position = pos;
            return this;
        }

        public byte[] ToBytes => ms.ToArray();

        /// <summary>
        /// All bytes as hex text, e.g. "0A1B".
        /// </summary>
        public string ToHex => Dalravik.LINQ.ArrayExt.hex(ToBytes);

        /// <summary>
        /// The stream under the buffer, e.g. to WriteTo another stream.
        /// </summary>
        public MemoryStream MemStream => ms;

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

        /// <summary>
        /// One byte per value, e.g. Append(13, 10) for CR LF.
        /// </summary>
        public MemoryBuffer Append(params int[] values)
        {
            foreach (var v in values) Append(v);
            return this;
        }

        public MemoryBuffer Append(byte[] data, int offset, int count)
        {
            ms.Write(data, offset, count);
            return this;
        }

        /// <summary>
        /// The text in encoding, ASCII by default.
        /// </summary>
        public MemoryBuffer AppendAscii(string text, System.Text.Encoding encoding = null) => Append((encoding ?? System.Text.Encoding.ASCII).GetBytes(text));

        /// <summary>
        /// Exactly count bytes of the ASCII text: cut after count, or zero bytes after the text.
        /// </summary>
        public MemoryBuffer AppendAscii(int count, string text)
        {
            var bs = new byte[count];
            var ascii = System.Text.Encoding.ASCII.GetBytes(text ?? string.Empty);
            Array.Copy(ascii, bs, Math.Min(count, ascii.Length));
            return Append(bs);
        }

        public MemoryBuffer Append(MemoryBuffer other) => Append(other.ToBytes);

        /// <summary>
        /// count bytes of value.
        /// </summary>
        public MemoryBuffer Fill(int count, int value = 0)
        {
            for (var i = 0; i < count; i++) Append(value);
            return this;
        }

        public MemoryBuffer AppendLeUshort(int value) => Append(BitConverter.GetBytes((ushort)value));

        public MemoryBuffer AppendLeShort(int value) => Append(BitConverter.GetBytes((short)value));

        public MemoryBuffer AppendLeInt(int value) => Append(BitConverter.GetBytes(value));

        /// <summary>
        /// The low three bytes of value, least significant first.
        /// </summary>
        public MemoryBuffer AppendLeInt3(int value) => Append(value).Append(value >> 8).Append(value >> 16);

        public MemoryBuffer AppendBeUshort(int value) => Append(Be(BitConverter.GetBytes((ushort)value)));

        public MemoryBuffer AppendBeShort(int value) => Append(Be(BitConverter.GetBytes((short)value)));

        public MemoryBuffer AppendBeInt(int value) => Append(Be(BitConverter.GetBytes(value)));

        /// <summary>
        /// The low three bytes of value, most significant first.
        /// </summary>
        public MemoryBuffer AppendBeInt3(int value) => Append(value >> 16).Append(value >> 8).Append(value);

        public MemoryBuffer AppendBeUint(uint value) => Append(Be(BitConverter.GetBytes(value)));

        public MemoryBuffer AppendBeLong(long value) => Append(Be(BitConverter.GetBytes(value)));

        public MemoryBuffer AppendBeFloat(float value) => Append(Be(BitConverter.GetBytes(value)));

        public MemoryBuffer AppendBeDouble(double value) => Append(Be(BitConverter.GetBytes(value)));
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

        public string ReadAscii(int count, System.Text.Encoding encoding = null) => (encoding ?? System.Text.Encoding.ASCII).GetString(ReadBytes(count));

        /// <summary>
        /// The bytes from the cursor to the end.
        /// </summary>
        public byte[] ReadBytesRest() => ReadBytes(Length - Pos);

        /// <summary>
        /// Reads count bytes from the cursor into dst from dstIdx on.
        /// </summary>
        public void CopyTo(byte[] dst, int dstIdx, int count) => Buffer.BlockCopy(ReadBytes(count), 0, dst, dstIdx, count);

        public int ReadLeUshort() => BitConverter.ToUInt16(ReadBytes(2), 0);

        public short ReadLeShort() => BitConverter.ToInt16(ReadBytes(2), 0);

        public int ReadLeInt() => BitConverter.ToInt32(ReadBytes(4), 0);

        public ushort ReadBeUshort() => BitConverter.ToUInt16(Be(ReadBytes(2)), 0);

        public short ReadBeShort() => BitConverter.ToInt16(Be(ReadBytes(2)), 0);

        public int ReadBeInt() => BitConverter.ToInt32(Be(ReadBytes(4)), 0);

        public int ReadBeInt3()
        {
            var bs = ReadBytes(3);
            return bs[0] << 16 | bs[1] << 8 | bs[2];
        }

        public uint ReadBeUint() => BitConverter.ToUInt32(Be(ReadBytes(4)), 0);

        public long ReadBeLong() => BitConverter.ToInt64(Be(ReadBytes(8)), 0);

        public float ReadBeFloat() => BitConverter.ToSingle(Be(ReadBytes(4)), 0);

        public double ReadBeDouble() => BitConverter.ToDouble(Be(ReadBytes(8)), 0);
        #endregion

        /// <summary>
        /// The machine's byte order turned to big endian, or back.
        /// </summary>
        static byte[] Be(byte[] bytes)
        {
            if (BitConverter.IsLittleEndian) Array.Reverse(bytes);
            return bytes;
        }

        public override string ToString() => $"MemoryBuffer Pos={Pos} Length={Length}";
    }
}

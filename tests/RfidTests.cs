using System;
using System.IO;
using System.Linq;
using System.Text;
using Dalravik.RFID;
using Dalravik.RFID.CEYON;
using Xunit;

namespace Dalravik.Tests
{
    /// <summary>
    /// A stand-in CEYON reader with one 256-byte tag on a loopback port, answering each request:
    /// ENQ, reader id, channel (0x80 read, 0x90 write), address, size[, data], sum; in binary, or
    /// in ASCII with each of those bytes as two hex characters. Replies STX/ACK (or NAK with error
    /// 0x12 past the tag's end), reader id, channel, the data read, ETX, sum.
    /// </summary>
    sealed class CeyonTag : LoopbackPlc
    {
        readonly bool ascii;
        public readonly byte[] Memory = new byte[256];

        public CeyonTag(bool ascii) { this.ascii = ascii; }

        protected override byte[] Answer(BinaryReader r)
        {
            int Next() => ascii ? Convert.ToInt32(Encoding.ASCII.GetString(r.ReadBytes(2)), 16) : r.ReadByte();
            r.ReadByte();
            int rid = Next(), ch = Next(), addr = Next(), size = Next();
            var write = ch == 0x90;
            var data = write ? Enumerable.Range(0, size).Select(_ => (byte)Next()).ToArray() : null;
            Next();
            var fits = addr + size <= Memory.Length;
            byte lead = !fits ? (byte)0x15 : write ? (byte)0x06 : (byte)0x02;
            var body = new byte[] { (byte)rid, (byte)ch }.Concat(!fits ? new byte[] { 0x12 } : write ? new byte[0] : Memory.Skip(addr).Take(size)).ToArray();
            if (write && fits) data.CopyTo(Memory, addr);
            return new[] { lead }.Concat(ascii ? Encoding.ASCII.GetBytes(string.Concat(body.Select(b => b.ToString("X2")))) : body).Concat(new byte[] { 0x03, 0 }).ToArray();
        }
    }

    public class RfidTests
    {
        static void WriteReadAndRefusals(BinTcpReader reader, CeyonTag tag)
        {
            reader.IpAddr = "127.0.0.1";
            reader.PortNo = tag.Port;
            Assert.True(reader.Write(0x10, 8, "LOT-42"));
            Assert.Equal("LOT-42  ", Encoding.ASCII.GetString(tag.Memory, 0x10, 8));
            Assert.Equal("LOT-42  ", reader.Read(0x10, 8));

            var pastEnd = new IffObject { Addr = 0xFC, Size = 8 };
            reader.Read(pastEnd);
            Assert.Equal(0x12, pastEnd.ErrCode);

            // Reader id 3 is the ETX byte, and each reply echoes it.
            reader.ReaderID = 3;
            Assert.True(reader.Write(0x20, 4, "LOT3"));
            Assert.Equal("LOT3", reader.Read(0x20, 4));

            tag.Dispose();
            var refused = new IffObject { Addr = 0x10, Size = 8 };
            reader.Read(refused);
            Assert.False(refused.NoError);
            Assert.StartsWith("Connect fail", refused.ErrText);
        }

        [Fact]
        public void BinaryReaderWritesATagReadsItBackAndReportsErrors()
        {
            using (var tag = new CeyonTag(ascii: false)) WriteReadAndRefusals(new BinTcpReader(), tag);
        }

        [Fact]
        public void AsciiReaderWritesATagReadsItBackAndReportsErrors()
        {
            using (var tag = new CeyonTag(ascii: true)) WriteReadAndRefusals(new AscTcpReader(), tag);
        }
    }
}

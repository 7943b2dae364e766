/*
 * Builds request frames for two RFID reader protocols as MemoryBuffer objects. CeyonRF frames
 * start with ENQ and end with a checksum. The binary variants append raw field values and a raw
 * checksum byte. The ASCII variants write fields and checksum as two-digit uppercase hex text.
 * TelledexRF.ReadAsc first builds the binary read frame, then passes it through ascInflOf behind
 * ENQ and ends it with CR LF.
 */
using Dalravik.LINQ;
using Dalravik.Utils;
using System.Linq;

namespace Dalravik.RFID
{
    public static class CeyonRF
    {
        const byte STX = 0x02;
        const byte ETX = 0x03;
        const byte ENQ = 0x05;
        const byte ACK = 0x06;
        const byte NAK = 0x15;

        /// <summary>
        /// The cast keeps only the low eight bits of the sum over every byte already in the buffer,
        /// so bytes 0xF0 and 0x20 give 0x110, which becomes 0x10. It must be called after every
        /// other field is appended.
        /// </summary>
        static byte Chksum(MemoryBuffer mb)
        {
            return (byte) mb.ToBytes.Sum(x => x); 
        }
        public static MemoryBuffer ChgModeAsc(int rid)
        {
            MemoryBuffer mb = 20;
            mb.Append(ENQ);      // ENQ
            mb.Append(rid);      // rid
            mb.Append(0x18);      // CommandCode  
            mb.Append(0x0b);      // length
            mb.Append(0x01);
            mb.Append(0x86);
            // The checksum covers ENQ and every field before it, because Chksum reads the whole
            // buffer at this point.
            mb.Append(Chksum(mb));// sum
            return mb >> 0;
        }

        public static MemoryBuffer ChgModeBin(int rid)
        {
            MemoryBuffer mb = 20;
            mb.Append(ENQ);      // ENQ
            // With rid 1 the text is "01180B01DE", and each character counts toward the checksum
            // as its own byte.
            mb.AppendAscii($"{rid:X2}180B01DE");
            // The checksum is summed over ENQ plus the hex characters, then appended as two more
            // hex characters rather than one raw byte.
            mb.AppendAscii(Chksum(mb).ToString("X2"));
            return mb >> 0;
        }
        public static MemoryBuffer ReadBin(int rid, int ch, int addr, int size)
        {
            MemoryBuffer mb = 20;
            mb.Append(ENQ);      // ENQ
            mb.Append(rid);      // rid
            mb.Append(ch);       // channel
            mb.Append(addr);     // saddr
            mb.Append(size);     // nbytes
            mb.Append(Chksum(mb));// sum
            return mb >> 0;
        }
        public static MemoryBuffer WriteBin(int rid, int ch, int addr, string data)
        {
            MemoryBuffer mb = 20;
            mb.Append(ENQ);      // ENQ
            mb.Append(rid);      // rid
            mb.Append(ch);       // channel
            mb.Append(addr);     // saddr
            // The length field is the character count of data, taken before the characters are
            // appended.
            mb.Append(data.Length);     // nbytes
            mb.AppendAscii(data);  //data
            mb.Append(Chksum(mb));// sum
            return mb >> 0;
        }

        public static MemoryBuffer ReadAsc(int rid, int ch, int addr, int size)
        {
            MemoryBuffer mb = 32;
            mb.Append(ENQ);      // ENQ
            // Each field is padded to at least two hex digits, so rid 1, ch 0, addr 16, size 8
            // gives "01001008". Values above 0xFF produce longer fields.
            mb.AppendAscii($"{rid:X2}{ch:X2}{addr:X2}{size:X2}");
            mb.AppendAscii(Chksum(mb).ToString("X2"));
            return mb >> 0;
        }
        public static MemoryBuffer WriteAsc(int rid, int ch, int addr, string data)
        {
            MemoryBuffer mb = 20;
            mb.Append(ENQ);      // ENQ
            mb.AppendAscii($"{rid:X2}{ch:X2}{addr:X2}{data.Length:X2}");
            // The data is converted with bytesOf and ascInflOf before it goes into the buffer, so
            // the checksum on the next line sums these converted bytes.
            mb.Append(data.bytesOf(20127).ascInflOf(20127));  //data
            mb.AppendAscii(Chksum(mb).ToString("X2"));//sum
            return mb >> 0;
        }
    }
    public static class TelledexRF
    {
        const byte ENQ = 0x05;

        static byte Chksum(MemoryBuffer mb)
        {
            return (byte)mb.ToBytes.Sum(x => x);
        }
        /// <summary>
        /// The checksum inside the binary frame is computed before conversion, and nothing is
        /// appended for the ENQ, CR and LF bytes added here.
        /// </summary>
        public static MemoryBuffer ReadAsc(int addr, int blockNo)
        {
            var bin = ReadBin(addr, blockNo);
            MemoryBuffer mb = 32;
            mb.Append(ENQ);  // mesg id
            mb.Append(bin.ToBytes.ascInflOf(20127));
            mb.Append((byte)'\r');
            mb.Append((byte)'\n');
            return mb >> 0;
        }
        public static MemoryBuffer ReadBin(int addr, int blockNo)
        {
            MemoryBuffer mb = 16;
            mb.Append(0xF0);     // mesg id
            mb.Append(0x0);      // settingNo
            mb.Append(0x09);     // group index
            mb.Append(0x03);     // datalength upper byte
            mb.Append(0x03);     // datalength lower byte
            mb.Append(0x23);     // command code
            mb.Append(addr);     // addr
            mb.Append(blockNo);  // blockNo
            // This sums the 0xF0 id, the fixed setting, group, length and command bytes, and the
            // address and block number.
            mb.Append(Chksum(mb));// sum
            return mb >> 0;
        }
    }
}

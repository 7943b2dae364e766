/*
 * Turns a Frame into its wire bytes for three address styles: Position carries a 16-bit Adp and
 * Ado, Broadcast carries only Ado, and Logical carries one 32-bit Addr. All three write the same
 * header: command byte, SeqNo, address, a length word and a zero word. Then come the body and a
 * closing WorkCount. Concrete subclasses only pick the command through WhichFrame. ToString gives
 * a one-line trace of the frame for logging.
 */
using System.Linq;
using Dalravik;
using Dalravik.LINQ;
using Dalravik.Logging;
using Dalravik.Utils;
using static Dalravik.PLC.CAT.CatDevice;
using static Dalravik.Ztring;
using static Dalravik.LINQ.ArrayExt;
using static Dalravik.LINQ.AssertExt;
namespace FCAT.CMD
{
    public abstract class Position : Frame
    {
        public int Ado { get; set; }
        public int Adp { get; set; }

        /// <summary>
        /// Layout: command byte, SeqNo, Adp and Ado as little-endian ushorts, the flagged length, a
        /// zero ushort, exactly Length body bytes, then WorkCount.
        /// </summary>
        public override byte[] Encode
        {
            get
            {
                var mb = (MemoryBuffer)64;

                mb.Append(new byte[] { LINQ.byteOf(WhichFrame) });
                mb.Append(SeqNo);
                mb.AppendLeUshort(Adp);
                mb.AppendLeUshort(Ado);
                // Bit 15 of the length word is set whenever IsLast is false. For example, Length 6
                // with IsLast false encodes as 0x8006.
                mb.AppendLeUshort(IsLast ? Length : Length | 0x8000);
                mb.AppendLeUshort(0);

                // The body always occupies exactly Length bytes. With Length 4 and a 2-byte
                // BodyWr, both bytes are written and Fill adds 2 more. With a 6-byte BodyWr, only
                // the first 4 are sent.
                if (Length == BodyWr.Length)
                    mb.Append(BodyWr);

                else if (Length > BodyWr.Length)
                {
                    mb.Append(BodyWr);
                    mb.Fill(Length - BodyWr.Length);
                }
                else
                    mb.Append(BodyWr, 0, Length);

                mb.AppendLeUshort(WorkCount);
                return mb.ToBytes;
            }
        }
        public override string ToString()
        {            
            var sb = (Ztring)256;
            sb.Add("{0} [{1:d2}] ", NameType, Length);
            // Ado is printed both as a number and cast to REG, so a register offset also shows its
            // REG name.
            sb.Add("(0x{0:X2},0x{1:X4}),{2,-8} ", Adp, Ado, (REG)Ado);
            sb.Add("WKC({0}) ", WorkCount);
            sb.Add("IrQ(0x{0:X}) ", IrQ);
            // The trace shows BodyRd, the data read back, not the BodyWr that was sent.
            sb.Add("[{0}]", BodyRd.hex());
            return sb;
        }
    }
    public abstract class Broadcast : Frame
    {
        public int Ado { get; set; }
        public override byte[] Encode
        {
            get
            {
                var mb = (MemoryBuffer)64;
                mb.Append(new byte[] { LINQ.byteOf(WhichFrame) });
                mb.Append(SeqNo);
                // Where Position writes Adp, a broadcast frame always writes zero.
                mb.AppendLeUshort(0);
                mb.AppendLeUshort(Ado);
                mb.AppendLeUshort(IsLast ? Length : Length | 0x8000);
                mb.AppendLeUshort(0);

                if(Length == BodyWr.Length)
                    mb.Append(BodyWr);
                else if (Length > BodyWr.Length)
                {
                    mb.Append(BodyWr);
                    mb.Fill(Length - BodyWr.Length);
                }
                else
                    mb.Append(BodyWr, 0, Length);

                mb.AppendLeUshort(WorkCount);
                return mb.ToBytes;
            }
        }
        public override string ToString()
        {
            var sb = (Ztring)256;
            sb.Add("{0} [{1:d2}] ", NameType, Length);
            sb.Add("(0x{0:X4}),{1,-8} ", Ado, (REG)Ado);
            sb.Add("WKC({0}) ", WorkCount);
            sb.Add("IrQ(0x{0:X}) ", IrQ);
            sb.Add("[{0}]", BodyRd.hex());
            return sb;
        }
    }
    public abstract class Logical : Frame
    {
        public int Addr { get; set; }
        public override byte[] Encode
        {
            get
            {
                // Unlike the other two classes, the buffer is sized from Length, because a logical
                // body can be much longer than a register access.
                var mb = (MemoryBuffer)(Length + 50);
                mb.Append(new byte[] { LINQ.byteOf(WhichFrame) });
                mb.Append(SeqNo);
                // The logical address takes four little-endian bytes, in the space that Position
                // splits into Adp and Ado.
                mb.AppendLeInt(Addr);
                mb.AppendLeUshort(IsLast ? Length : Length | 0x8000);
                mb.AppendLeUshort(0);
            
                // Logical frames neither pad nor trim. A Length that differs from BodyWr is
                // reported through assertTrue, and then BodyWr is appended as it is.
                if(Length != BodyWr.Length)
                    AssertExt.assertTrue(false, "LWR Length:{0} != BodyWr:{1}", Length, BodyWr.Length);
                mb.Append(BodyWr);

                mb.AppendLeUshort(WorkCount);
                return mb.ToBytes;
            }
        }
        public override string ToString()
        {
            var sb = (Ztring)256;
            sb.Add("{0} [{1:d2}] ", NameType, Length);
            sb.Add("(0x{0:X4}) ", Addr);
            sb.Add("WKC({0}) ", WorkCount);
            sb.Add("IrQ(0x{0:X}) ", IrQ);
            return sb;
        }
    }
}

/*
 * Builds TELLEDEX read requests as buffers without sending them. ReadAsc reuses the binary frame
 * from ReadBin, including its checksum, converts it with ascInflOf and wraps it between ENQ and CR
 * LF.
 */
using Dalravik;
using Dalravik.LINQ;
using System.Linq;
using Dalravik.Utils;

namespace Dalravik.RFID {
    using Buff = MemoryBuffer;

    public static class TelledexRF {
        const byte ENQ = 0x05;
        /// <summary>
        /// Sum works in int and the cast keeps only the low byte, so the checksum wraps the same
        /// way as the loop-based sums in the reader classes.
        /// </summary>
        static byte Chksum(MemoryBuffer mb) => (byte)mb.ToBytes.Sum(x => x);

        // 0xF0 0x00 9 3 3 35 (addr) (blkno 0..255) (cksum)
        public static Buff ReadAsc(int addr, int blockNo) {
            Buff req = ReadBin(addr, blockNo);
            Buff ret = 32;
            ret.Append(ENQ);
            ret.Append(req.ToBytes.ascInflOf(20127));
            ret.Append(13, 10);
            return ret >> 0;
        }

        public static Buff ReadBin(int addr, int blockNo) {
            Buff req = 16;
            req.Append(0xF0);
            req.Append(0x00);
            req.Append(9);
            req.Append(3);
            req.Append(3);
            req.Append(35);
            req.Append(addr);
            req.Append(blockNo);
            req.Append(Chksum(req));
            return req >> 0;
        }
    }
}

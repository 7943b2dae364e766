/*
 * Builds CEYON request frames as buffers in both framings, without sending them. The binary
 * builders write ENQ, reader id, channel, address and length as raw bytes, and the ASCII builders
 * write the same fields as two-character hex text. Each frame ends with the low byte of the sum of
 * all bytes before it, raw in binary and as hex text in ASCII.
 */
using Dalravik;
using Dalravik.LINQ;
using Dalravik.Utils;

namespace Dalravik.RFID {
    using Buff = MemoryBuffer;
    using System.Linq;

    public static class CeyonRF {
        const byte STX = 0x02;
        const byte ETX = 0x03;
        const byte ENQ = 0x05;
        const byte ACK = 0x06;
        const byte NAK = 0x15;
        /// <summary>
        /// Enumerable.Sum adds in int, and the cast keeps the low byte, so 0x196 becomes 0x96.
        /// </summary>
        static byte Chksum(MemoryBuffer mb) => (byte)mb.ToBytes.Sum(x => x);

        public static Buff ChgModeAsc(int rid) {
            Buff req = 20;
            req.Append(ENQ);
            req.Append(rid);
            req.Append(0x18);
            req.Append(0x0B);
            req.Append(0x01);
            req.Append(0x86);
            req.Append(Chksum(req));
            return req >> 0;
        }

        public static Buff ChgModeBin(int rid) {
            Buff req = 20;
            req.Append(ENQ);
            req.AppendAscii("{0:X2}180B01DE".format(rid));
            req.AppendAscii(Chksum(req).ToString("X2"));
            return req >> 0;
        }

        /// <summary>
        /// The channel is written exactly as given; no channel adjustment happens in these
        /// builders.
        /// </summary>
        public static Buff ReadBin(int rid, int ch, int addr, int size) {
            Buff req = 20;
            req.Append(ENQ);
            req.Append(rid);
            req.Append(ch);
            req.Append(addr);
            req.Append(size);
            req.Append(Chksum(req));
            return req >> 0;
        }

        public static Buff WriteBin(int rid, int ch, int addr, string data) {
            Buff req = 20;
            req.Append(ENQ);
            req.Append(rid);
            req.Append(ch);
            req.Append(addr);
            // The length field comes from data.Length, not from a separate size, so no padding is
            // applied to data.
            req.Append(data.Length);
            req.AppendAscii(data);
            req.Append(Chksum(req));
            return req >> 0;
        }

        public static Buff ReadAsc(int rid, int ch, int addr, int size) {
            Buff req = 32;
            req.Append(ENQ);
            // ReadAsc(1, 128, 0, 8) gives ENQ followed by "01800008". The checksum over those nine
            // bytes is 0x196, sent as "96".
            req.AppendAscii("{0:X2}{1:X2}{2:X2}{3:X2}".format(rid, ch, addr, size));
            req.AppendAscii(Chksum(req).ToString("X2"));
            return req >> 0;
        }

        public static Buff WriteAsc(int rid, int ch, int addr, string data) {
            Buff req = 20;
            req.Append(ENQ);
            req.AppendAscii("{0:X2}{1:X2}{2:X2}{3:X2}".format(rid, ch, addr, data.Length));
            req.Append(data.bytesOf(20127).ascInflOf(20127));
            req.AppendAscii(Chksum(req).ToString("X2"));
            return req >> 0;
        }
    }
}

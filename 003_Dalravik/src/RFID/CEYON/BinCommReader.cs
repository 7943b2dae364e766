/*
 * Talks to a CEYON reader in binary mode over a serial port, and supplies the port handling that
 * the ASCII serial reader inherits. Read opens the port and sends a raw frame of ENQ, reader id,
 * channel, address, size and a one-byte checksum. It then reads the reply by length and closes the
 * port in finally.
 */
using System;
using Dalravik;
using Dalravik.IO;
using Dalravik.Utils;
using System.IO.Ports;

namespace Dalravik.RFID.CEYON {
    using Buff = MemoryBuffer;

    [Obsolete ("Use CeyonRF")]
    public class BinCommReader : CeRF {
        internal SerialComm h = new SerialComm();

        /// <summary>
        /// The assertion fails while PortNo is still 0. The port name is built from PortNo, so 3
        /// gives "COM3", and the read timeout comes from T6, so the default T6 of 2 becomes 2000.
        /// </summary>
        protected void Open() {
            Assert.AreNotEqual(0, PortNo, "PortNo Not Set");
            h.PortName = "COM" + PortNo.ToString();
            h.Open();
            h.ReadTimeout = AdjTimeout(T6);
        }

        public override void Read(IffObject iff) {
            try {
                // ENQ, ReaderID, ChNo, Addr, Size | STX, ReaderID, ChNo, [Addr], [Size] [Data] ETX BCC
                Open();
                var w = Dalravik.Common.QuickWatch.StartNew();

                Buff req = iff.Req;
                req.Append(ENQ);
                req.Append(ReaderID);
                req.Append(ChNo);
                req.Append(iff.Addr);
                req.Append(iff.Size);
                Chksum(req);

                logger.I("->RF Read {0} {1} {2}", w, h.PortName, req.ToHex);
                h.Write(req.ToBytes);

                Buff rsp = iff.Rsp;
                // Read by length, since a header or data byte may be 0x03: 3 header bytes, Size data
                // bytes (an error code on NAK), ETX.
                byte[] head = h.ReadBytes(3);
                rsp.Append(head);
                // A STX reply carries Size data bytes plus ETX, and any other lead byte carries
                // one error-code byte plus ETX. With Size 8 that reads 3 + 9 = 12 bytes in all.
                rsp.Append(h.ReadBytes((STX == head[0] ? iff.Size : 1) + 1));
                logger.I("<-RF Read {0} {1} {2}", w, h.PortName, rsp.ToHex);
                rsp.PosBegin();
                var stx = rsp.ReadByte();
                var chno = rsp.ReadByte();
                var addr = rsp.ReadByte();

                if (stx == NAK) {
                    iff.ErrCode = rsp.ReadByte();
                }
                iff.ReadV = rsp.ReadAscii(iff.Size);
            } catch (Exception ex) {
                logger.E(ex);
            } finally {
                h.QuietClose();
            }
        }

        /// <summary>
        /// Appends the wrap-around sum of every earlier byte as one raw byte, unlike the ASCII
        /// reader's two hex characters.
        /// </summary>
        private void Chksum(Buff mb) {
            byte chksum = 0x00;
            foreach (var v in mb.ToBytes) {
                chksum += v;
            }
            mb.Append(chksum);
        }
    }
}

/*
 * Talks to a CEYON reader in ASCII mode over a serial port, using the binary serial reader's port
 * handling. Each call opens the port through the inherited Open and writes every header field as
 * two uppercase hex characters. It appends a checksum of all frame bytes as two more hex
 * characters, sends the frame and closes the port in finally, so the port never stays open between
 * calls.
 */
using System;
using Dalravik;
using Dalravik.IO;
using Dalravik.LINQ;
using Dalravik.Utils;
using System.IO.Ports;

namespace Dalravik.RFID.CEYON {
    using Buff = MemoryBuffer;

    [Obsolete ("Use CeyonRF")]
    public class AscCommReader : BinCommReader {
        public override void Write(IffObject iff) {
            var watch = Dalravik.Common.QuickWatch.StartNew();

            try {
                // STX ReaderID ChNo Addr Size Data | ENQ ReaderID ChNo Addr Size        
                Open();

                #region Write
                // The frame is appended to iff.Req, so the object must start with an empty Req for
                // the frame to begin with STX.
                Buff writeM = iff.Req;
                writeM.Append(STX);
                writeM.AppendAscii(ReaderID.ToString("X2"));
                // The channel goes out 0x10 higher than ChNo, so 128 is sent as "90".
                writeM.AppendAscii((ChNo + 0x10).ToString("X2"));
                writeM.AppendAscii(iff.Addr.ToString("X2"));
                // The size field is half of Size, so Size 8 goes out as "04", while WriteV itself
                // is padded to the full Size.
                writeM.AppendAscii((iff.Size / 2).ToString("X2"));
                writeM.AppendAscii(iff.WriteV);
                Chksum(writeM);
                #endregion

                h.Write(writeM.ToBytes);

                logger.I("->RF Write {0} {1} {2}", watch, h.PortName, writeM.ToHex);
                // Exactly six reply bytes are read into iff.Rsp, and ErrCode becomes 0 as soon as
                // they arrive; their content is not parsed.
                iff.Rsp.Append(h.ReadBytes(6));
                logger.I("<-RF Write {0} {1} {2}", watch, h.PortName, iff.Rsp.ToHex);

                iff.ErrCode = 0;
            } catch (Exception ex) {
                // Any failure, including a read timeout, puts its message in ErrText, and ErrCode
                // keeps its earlier value.
                logger.E(ex);
                iff.ErrText = ex.Message;
            } finally {
                h.QuietClose();
            }
        }
        public override void Read(IffObject iff) {
            try {
                // ENQ ReaderID ChNo Addr Size | STX ReaderID ChNo Addr Size ETX BCC
                Open();

                #region Reader
                Buff readM = iff.Req; 
                readM.Append(ENQ);
                readM.AppendAscii(ReaderID.ToString("X2"));
                readM.AppendAscii(ChNo.ToString("X2"));
                readM.AppendAscii(iff.Addr.ToString("X2"));
                readM.AppendAscii(iff.Size.ToString("X2"));
                Chksum(readM);
                #endregion

                h.Write(readM.ToBytes);

                logger.I("{0}", readM.ToHex);
                Buff r = new Buff();
                // Everything up to the ETX goes into a fresh local buffer rather than iff.Rsp.
                r.Append(h.ReadUntil(ETX));
                logger.I("{0}", r.ToHex);

                #region Reader Resp
                // The lead byte and the two two-character fields are read only to move past them.
                r.PosBegin();
                var stx =  r.ReadByte();
                var chno = r.ReadAscii(2);
                var addr = r.ReadAscii(2);
                // The data follows in r as Size * 2 hex characters, up to the ETX.
                iff.ReadV = r.ReadAscii(iff.Size * 2).FromFF().asciiOf(20127);
                #endregion
            } catch (Exception ex) {
                logger.E(ex);
            } finally {
                h.QuietClose();
            }
        }

        /// <summary>
        /// Sums every byte already in the buffer with byte wrap-around and appends the low byte as
        /// two hex characters, so a sum of 0x1A3 appends "A3". It must run after all other fields
        /// are in place.
        /// </summary>
        private void Chksum(Buff mb) {
            byte chksum = 0x00;
            foreach (var v in mb.ToBytes) {
                chksum += v;
            }
            mb.AppendAscii(chksum.ToString("X2"));
        }
    }
}

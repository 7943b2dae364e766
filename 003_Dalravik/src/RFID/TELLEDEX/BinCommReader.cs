/*
 * Reads a TELLEDEX tag over a serial port in binary framing. The request is eight raw bytes plus a
 * wrap-around checksum byte. The reply is read in three fixed-length parts, with no end marker to
 * search for. Any failure sets ErrCode to -1 and puts the message in ErrText, and the port is
 * closed in finally.
 */
using System;
using Dalravik;
using Dalravik.IO;
using Dalravik.Utils;
using System.IO.Ports;

namespace Dalravik.RFID.TELLEDEX {
    using Buff = MemoryBuffer;

    [Obsolete("Use TelledexRF")]
    public class BinCommReader : LsRF {
        public override void Read(IffObject iff) {
            var w = Dalravik.Common.QuickWatch.StartNew();
            
            try {
                Assert.IsTrue(iff.Size > 0, "IffObject Size not set");
                Assert.IsTrue(NumUtils.IsMultiple(iff.Size, 4), "IffObject Size is not 4 multiple, size:{0}", iff.Size);
                // Size 8 becomes blockNo 1, the index of the last 4-byte block to read.
                int blockNo = iff.Size / 4 - 1;

                Open();

                // Req and Rsp are new for each read, so a reused IffObject sends and reads only
                // this frame.
                Buff req = iff.Req = new Buff(16);
                req.Append(0xF0); // Read RF ReqCode=35, Write RF ReqCode=3F
                req.Append(0x00);
                req.Append(0x09);
                req.Append(0x03);
                req.Append(0x03);
                req.Append(0x35); // ReqCode=35
                req.Append(iff.Addr);
                req.Append(blockNo);
                MakeChecksum(req);

                logger.I("->RF {0} [{1}]", w, req.ToHex);

                Write(req.ToBytes);

                // Case of Success

                Buff rsp = iff.Rsp = new Buff(6 + iff.Size);
                // The reply is 5 header bytes, Size data bytes and 1 trailing byte, so Size 8
                // reads 12 bytes. The data is then read from offset 5.
                rsp.Append(ReadBytes(5)); // F0 00 08 01 35, <02>(STX)
                rsp.Append(ReadBytes(iff.Size)); //  1~16  Byte size (iff.Size)
                rsp.Append(ReadBytes(1)); // <03>, LRC
                rsp.PosChange(5); // STX
                iff.ReadV = rsp.ReadAscii(iff.Size);
                iff.ErrCode = 0;

                logger.I("<-RF {0} [{1}]", w, rsp.ToHex);

            } catch (Exception ex) {
                iff.ErrCode = -1;
                iff.ErrText = ex.Message;
            } finally {
                Close();
            }
        }

        public override string ToString() => "TELLEDEX Binary Comm " + H.PortName;
    }
}

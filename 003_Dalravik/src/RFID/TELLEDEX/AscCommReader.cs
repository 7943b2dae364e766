/*
 * Reads a TELLEDEX tag over a serial port in ASCII framing. The binary read request is built and
 * checksummed first, then sent as hex text between ENQ and CR LF. The reply is read by fixed
 * lengths, and the Size data characters after an 11-byte header become ReadV. The port is closed
 * in finally whether or not the read succeeded.
 */
using System;
using Dalravik;
using Dalravik.IO;
using Dalravik.Utils;
using System.IO.Ports;

namespace Dalravik.RFID.TELLEDEX {
    using Buff = MemoryBuffer;

    [Obsolete("Use TelledexRF")]
    public class AscCommReader : LsRF {
        public override void Read(IffObject iff) {
            var w = Dalravik.Common.QuickWatch.StartNew();
            
            try {
                Assert.IsTrue(iff.Size > 0, "IffObject Size not set");
                Assert.IsTrue(NumUtils.IsMultiple(iff.Size, 4), "IffObject Size is not 4 multiple, size:{0}", iff.Size);
                // Size must be a positive multiple of 4 and each block holds 4 bytes, so blockNo
                // is the last block index; Size 16 gives 3.
                int blockNo = iff.Size / 4 - 1;

                Open();

                Buff bin = new Buff(16);
                bin.Append(0xF0); 
                bin.Append(0x00);
                bin.Append(0x09);
                bin.Append(0x03);
                bin.Append(0x03);
                bin.Append(0x35); // ReqCode=35
                bin.Append(iff.Addr);
                bin.Append(blockNo);
                MakeChecksum(bin);

                Buff req = new Buff(32);
                req.Append(ENQ);
                req.AppendAscii(bin.ToBytes.ToFF());
                req.Append(0x0D, 0x0A);
                // Req is replaced rather than appended to, so a reused object sends only this
                // frame.
                iff.Req = req;

                logger.I("->RF {0} [{1}]", w, req.ToHex);
                Write(req.ToBytes);

                // Case of Success

                Buff rsp = new Buff(15 + iff.Size);
                iff.Rsp = rsp;
                // The reply is read as 11 + Size + 4 bytes, so Size 8 reads 23 bytes.
                rsp.Append(ReadBytes(11)); // STX F0 00 08 F1 35 02
                rsp.Append(ReadBytes(iff.Size));
                rsp.Append(ReadBytes(4));
                rsp.PosChange(11); // STX
                iff.ReadV = rsp.ReadAscii(iff.Size);
                iff.ErrCode = 0;

                logger.I("<-RF {0} [{1}]", w, rsp.ToHex);

            } catch (Exception ex) {
                // ErrCode is set to -1, the value a new IffObject starts with.
                iff.ErrCode = -1;
                iff.ErrText = ex.Message;
                logger.E(ex);
            } finally {
                Close();
            }
        }

        public override string ToString() => "TELLEDEX AscCommReader " + H.PortName;
    }
}

/*
 * Talks to a CEYON reader in ASCII mode over the TCP connection inherited from the binary TCP
 * reader. Write and Read connect lazily and send an ENQ frame whose fields are two-character hex
 * text followed by a hex checksum. They read the reply up to ETX into iff.Rsp and decode its lead
 * byte: ACK or STX means success, and any other byte is followed by a hex error code. The
 * connection is closed in finally only when the IffObject asks for it through KeepTcp, so the next
 * call can reuse a kept connection.
 */
using System;
using Dalravik.LINQ;
using Dalravik.Utils;

namespace Dalravik.RFID.CEYON {
    using Buff = MemoryBuffer;

    [Obsolete ("Use CeyonRF")]
    public class AscTcpReader : BinTcpReader {
        /// <summary>
        /// Adds all buffer bytes with byte wrap-around and appends the result as two uppercase hex
        /// characters, so bytes summing to 0x196 give "96".
        /// </summary>
        internal void ChksumAsc(Buff mb) {
            byte chksum = 0x00;
            foreach (var v in mb.ToBytes) {
                chksum += v;
            }
            mb.AppendAscii(chksum.ToString("X2"));
        }

        public override void Write(IffObject iff) {
            var w = Dalravik.Common.QuickWatch.StartNew();

            try {
                TcpConnect();
                // A failed connect returns with ErrText set and ErrCode still at its earlier
                // value. The finally block still runs.
                if (!h.Connected) {
                    iff.ErrText = "Connect fail {0}/{1}".format(h.IpAddress, h.Port);
                    return;
                }

                Buff req = iff.Req;
                req.Append(ENQ);
                req.AppendAscii(ReaderID.ToString("X2"));
                // Channels 128 to 131 are sent 0x10 higher, so 129 goes out as "91". Other
                // channels go out unchanged.
                req.AppendAscii(AdjustChNo(ChNo).ToString("X2"));
                req.AppendAscii(iff.Addr.ToString("X2"));
                req.AppendAscii(iff.Size.ToString("X2"));
                // WriteV, already padded to Size, is turned into bytes and then into hex text at
                // two characters per byte. It is appended as Size * 2 characters, so Size 4 gives
                // eight hex characters.
                var hexaw = iff.WriteV.bytesOf(20127).ToFF();
                req.AppendAscii(iff.Size * 2, hexaw);
                ChksumAsc(req);

                logger.I("->RF Write {0} {1} {2}", w, h.IPClient, req.ToHex);
                h.WriteFlush(req.ToBytes);

                Buff rsp = iff.Rsp;
                rsp.Append(h.ReadUntil(ETX));
                logger.I("<-RF Write {0} {1} {2}", w, h.IPClient, rsp.ToHex);

                rsp.PosBegin();
                byte d = rsp.ReadByte();
                // After the lead byte and four characters, a NAK reply carries its error code as
                // two hex characters, which are parsed below; "1F" gives 31.
                rsp.ReadBytes(4); // read off ChNo/Addr/Size
                if (ACK == d) 
                    iff.ErrCode = 0;
                else {
                    iff.ErrCode = int.Parse(rsp.ReadAscii(2), System.Globalization.NumberStyles.HexNumber);
                    iff.ErrText = "Nak {0}/{1}".format(h.IPClient, iff.ErrCode);
                }
            } catch (Exception ex) {
                logger.E(ex);
                iff.ErrText = ex.Message;
            } finally {
                if (iff.IsClose) TcpClose();
            }
        }

        public override void Read(IffObject iff) {
            var w = Dalravik.Common.QuickWatch.StartNew();

            try {
                TcpConnect();
                if (!h.Connected) {
                    iff.ErrText = "Connect fail {0}/{1}".format(h.IpAddress, h.Port);
                    return;
                }

                Buff req = iff.Req;
                req.Append(ENQ);
                req.AppendAscii(ReaderID.ToString("X2"));
                req.AppendAscii(ChNo.ToString("X2"));
                req.AppendAscii(iff.Addr.ToString("X2"));
                req.AppendAscii(iff.Size.ToString("X2"));
                ChksumAsc(req);

                logger.I("->RF Read  {0} {1} {2}", w, h.IPClient, req.ToHex);
                h.WriteFlush(req.ToBytes);

                Buff rsp = iff.Rsp;
                rsp.Append(h.ReadUntil(ETX));
                logger.I("<-RF Read  {0} {1} {2}", w, h.IPClient, rsp.ToHex);

                rsp.PosBegin();
                byte d = rsp.ReadByte();
                rsp.ReadBytes(4); // read off ChNo/Addr/Size
                if (STX == d) {
                    // Size * 2 hex characters are turned back into bytes and then into text, so
                    // Size 4 reads eight characters and yields four.
                    iff.ReadV = rsp.ReadAscii(iff.Size * 2).FromFF().asciiOf(20127);
                    iff.ErrCode = 0;
                } else {
                    iff.ErrCode = int.Parse(rsp.ReadAscii(2), System.Globalization.NumberStyles.HexNumber);
                    iff.ErrText = "Nak {0}/{1}".format(h.IPClient, iff.ErrCode);
                }
            } catch (Exception ex) {
                logger.E(ex);
                iff.ErrText = ex.Message;
            } finally {
                if (iff.IsClose) TcpClose();
            }
        }

        public override string ToString() => "Ceyon AsciiMode TcpReader";
    }
}

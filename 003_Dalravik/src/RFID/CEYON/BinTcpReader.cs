/*
 * Talks to a CEYON reader in binary mode over TCP, and supplies the connection handling that the
 * ASCII TCP reader inherits. A single TcpConnector is shared by every call on an instance.
 * TcpConnect opens it only when it is not connected, and Write and Read close it in finally unless
 * their IffObject sets KeepTcp to true. WR chains a write and a read over one connection. The two
 * mode-change methods each send one frame that switches the reader's framing, then close the
 * socket whatever happened.
 */
using System;
using System.Linq;
using System.Text;
using Dalravik.TCP;
using Dalravik.LINQ;
using Dalravik.Utils;
using System.Collections.Concurrent;

namespace Dalravik.RFID.CEYON {
    using Buff = MemoryBuffer;

    [Obsolete("Use CeyonRF")]
    public class BinTcpReader : CeRF {
        /// <summary>
        /// The address is passed only when a new connection is made, so a change takes effect after
        /// the current socket is closed.
        /// </summary>
        public string IpAddr { get; set; }

        internal TcpConnector h = new TcpConnector();

        /// <summary>
        /// This runs after the CeRF constructor, so PortNo 1470 replaces the base default of 1.
        /// </summary>
        public BinTcpReader() {
            PortNo = 1470;
            T5 = T6 = 2; // Defaults
        }

        public void ChgAsciiMode() {
            try {
                TcpConnect();
                // No frame is sent when the connect fails, but the finally block still closes the
                // socket.
                if (!h.Connected) return;

                logger.I("CEYON RFID Binary(CAP1.3S) -> Ascii(CAP1.3) Try Change");
                Buff req = new Buff(8);
                // The trailing byte is the byte sum of the frame, computed for the current ReaderID.
                req.Append(ENQ, (byte)ReaderID, 0x18, 0x0B, 0x01, 0x86);
                ChksumBin(req);
                // Only the frame is written; no reply is read before the socket closes.
                h.WriteFlush(req.ToBytes);
                logger.I("CEYON RFID Binary(CAP1.3S) -> Ascii(CAP1.3) Change, {0}", req.ToHex);
            } catch (Exception ex) {
                logger.E(ex);
            } finally {
                h.CloseSocket();
            }
        }

        public void ChgBinaryMode() {
            try {
                TcpConnect();
                if (!h.Connected) return;

                logger.I("CEYON RFID Ascii(CAP1.3) -> Binary(CAP1.3S) Try Change");
                Buff req = new Buff(32);
                req.Append(ENQ);
                req.AppendAscii(ReaderID.ToString("X2"));
                req.AppendAscii("18");
                req.AppendAscii("0B");
                req.AppendAscii("01");
                req.AppendAscii("DE");
                // The checksum is the sum of all frame bytes cast to a byte and shown as two hex
                // characters. It is the same low byte that ChksumBin would append raw.
                req.AppendAscii(((byte)req.ToBytes.Sum(x => x)).ToString("X2"));
                h.WriteFlush(req.ToBytes);
                logger.I("CEYON RFID Ascii(CAP1.3) -> Binary(CAP1.3S) Change, {0}", req.ToHex);
            } catch (Exception ex) {
                logger.E(ex);
            } finally {
                h.CloseSocket();
            }
        }

        /// <summary>
        /// Connects only when not already connected, so a connection left open through KeepTcp is
        /// reused. Each new connect carries one retry and the current T5, T6, IpAddr and PortNo.
        /// </summary>
        protected void TcpConnect() {
            if (!h.Connected) {
                h.Connect(new TcpComm {  RetryCnt = 1, T5 = T5, T6 = T6, Ip = IpAddr, PortNo = PortNo });
            }
        }

        public void TcpClose() => h.CloseSocket();

        /// <summary>
        /// Forces the write to keep the connection open, then waits T8 seconds and reads over the
        /// same socket. The read's KeepTcp becomes the inverse of its IsClose: null or false turns
        /// into false, closing after the read, and true stays true. If the socket is gone after the
        /// write, the read is skipped and r is left untouched.
        /// </summary>
        public void WR(IffObject w, IffObject r) {
            w.KeepTcp = true;
            r.KeepTcp = !r.IsClose;
            Write(w);
            MonitorExt.wait(TimeSpan.FromSeconds(T8));
            if (h.Connected) Read(r);
        }


        /// <summary>
        /// Appends the wrap-around sum of every byte already in the buffer as one raw byte; 0x05,
        /// 0x01, 0x90, 0x00, 0x04 give 0x9A.
        /// </summary>
        private void ChksumBin(Buff mb) {
            byte chksum = 0x00;
            foreach (var v in mb.ToBytes) { chksum += v; }
            mb.Append(chksum);
        }

        public override void Write(IffObject iff) {
            var w = Dalravik.Common.QuickWatch.StartNew();

            try {
                // Size must be set and Req must be empty because the frame is appended to Req; a
                // reused object would otherwise send its old bytes first.
                Assert.AreNotEqual(0, iff.Size, "BinTcpReader write size not set");
                Assert.AreEqual(0, iff.Req.Length, "BinTcpReader IffObject use always new object");

                TcpConnect();
                if (!h.Connected) {
                    iff.ErrText = "Connect fail {0}/{1}".format(h.IpAddress, h.Port);
                    return;
                }

                Buff req = iff.Req;
                req.Append(ENQ);
                req.Append(ReaderID);
                req.Append(AdjustChNo(ChNo));
                req.Append(iff.Addr);
                req.Append(iff.Size);
                // WriteV, padded to Size, follows the size byte as Size raw characters.
                req.AppendAscii(iff.Size, iff.WriteV);
                ChksumBin(req);

                logger.I("->RF Write {0} {1} [{2}]", w, h.IPClient, req.ToHex);
                h.WriteFlush(req.ToBytes);

                Buff rsp = iff.Rsp;
                // Lead, reader id and channel, [error code on NAK], ETX: read by length, since an
                // echoed byte may be 0x03.
                byte[] head = h.ReadBytes(3);
                rsp.Append(head);
                // An ACK reply ends after one more byte, ETX, for 4 bytes in all. Any other lead
                // byte is followed by an error code and ETX, for 5 bytes.
                rsp.Append(h.ReadBytes(ACK == head[0] ? 1 : 2));
                logger.I("<-RF Write {0} {1} [{2}]", w, h.IPClient, rsp.ToHex);

                rsp.PosBegin();

                byte d = rsp.ReadByte();
                rsp.ReadBytes(2); // read off ChNo/Addr
                if (ACK == d) 
                    iff.ErrCode = 0;
                else { // NAK 
                    iff.ErrCode = rsp.ReadByte();
                    // ErrText reports the lead byte, while ErrCode holds the code byte that
                    // followed it.
                    iff.ErrText = "Nak Write Fail, {0}".format(d);
                }
            } catch (Exception ex) {
                iff.ErrText = ex.Message;
                logger.E(ex);
            } finally {
                // With KeepTcp true the socket stays open for the next call, which WR relies on
                // between its write and read.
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
                req.Append(ReaderID);
                req.Append(ChNo);
                req.Append(iff.Addr);
                req.Append(iff.Size);
                ChksumBin(req);

                logger.I("->RF Read  {0} {1} [{2}]", w, h.IPClient, req.ToHex);
                h.WriteFlush(req.ToBytes);

                Buff rsp = iff.Rsp;

                #region Read Slow
                // Lead, reader id and channel, Size data bytes (an error code on NAK), ETX: read by
                // length, since a header or data byte may be 0x03.
                byte[] head = h.ReadBytes(3);
                rsp.Append(head);
                // A STX reply carries Size data bytes before ETX, and any other lead byte carries
                // one error byte. Size 16 reads 3 + 17 = 20 bytes in all.
                rsp.Append(h.ReadBytes((STX == head[0] ? iff.Size : 1) + 1));
                #endregion

                logger.I("<-RF Read  {0} {1} [{2}]", w, h.IPClient, rsp.ToHex);
                rsp.PosBegin();

                byte d = rsp.ReadByte();
                // These two reads skip the reader id and channel.
                rsp.ReadByte();
                rsp.ReadByte();
                if (STX == d) {
                    iff.ReadV = rsp.ReadAscii(iff.Size);
                    iff.ErrCode = 0;
                } else { // NAK
                    iff.ErrCode = rsp.ReadByte();
                    iff.ErrText = "Nak {0}/{1}".format(h.IPClient, iff.ErrCode);
                }
            } catch (Exception ex) {
                logger.E(ex);
                iff.ErrText = ex.Message;
            } finally {
                if (iff.IsClose) TcpClose();
            }
        }

        public override string ToString() => "Ceyon BinaryMode TcpReader";
    }
}

/*
 * Serves one connected TCP client in a blocking loop until the connection fails. Each request
 * begins with 20 bytes and a one-byte flag: a 'T' flag goes to ReadBlock and any other value goes
 * to WriteBlock. Both handlers skip 10 more bytes, then parse an 11-byte block holding a device
 * code, a type byte, a 7-character ASCII address and a little-endian ushort length. ReadBlock
 * replies with a header and then memory taken from MapUtils. WriteBlock stores the payload,
 * notifies the MainForm and replies with a 30-byte header. The MainForm is told when serving
 * starts and when it ends.
 */
using System;
using System.Net.Sockets;
using Dalravik;
using Dalravik.Logging;
using Dalravik.Net;
using Dalravik.Utils;
using Dalravik.LINQ;

namespace Zaldalor.RalveTro {
    /// <summary>
    /// TELLEDEX TEST
    /// </summary>
    public class EachTcpNode {
        private readonly SimpleTcp _sp = new SimpleTcp();
        private static readonly Logger logger = Logger.GetLogger();

        public void InitTCP(MainForm mf, TcpClient tcpclient) {
            Logger.GetLogger();
            _sp.StateChanged += logger.I;
            _sp.AssignSocket(tcpclient, false);
            mf._TcpContd();
            // Only an IOException leaves this loop; any other exception is logged and the next
            // request is read from the same stream.
            while (true) {
                try {
                    //: head
                    _sp.Read(20);
                    bool isRead = _sp.Read(1)[0] == 'T';
                    if (isRead) {
                        ReadBlock();
                    } else {
                        WriteBlock(mf);
                    }
                }
                catch (System.IO.IOException ex) {
                    logger.W("DISCONNECT {0}", ex.Message);
                    _sp.CleanupIOEx(ex);
                    break;
                } catch (Exception ex) {
                    logger.E(ex);
                }
            }
            // The handler is detached here because it was attached in InitTCP.
            _sp.StateChanged -= logger.I;
            mf._TcpDiscontd();
        }

        private void WriteBlock(MainForm mf) {
            //: header
            _sp.Read(10);
            //: L port head
            int nameLength = 10;
            MemoryBuffer mmr = (MemoryBuffer)_sp.Read(11);
            byte deviceCode = mmr.ReadByte();
            bool isBitData = mmr.ReadByte() == 88;//'X' bit or byte  (W,B,X)
            // The 11-byte block yields 1 + 1 + 7 + 2 bytes, and nameLength - 3 gives the 7 address
            // characters.
            int addr = mmr.ReadAscii(nameLength - 3).intOf();
            int len = mmr.ReadLeUshort();
            byte[] data = _sp.Read(len);
            if (isBitData) {
                MapUtils.WriteBit(deviceCode, addr, data[0] == 1);

                // The bit address is split into a word index and a bit position within that word,
                // so address 37 gives word 2, bit 5.
                int wIndex = addr / 16;
                int bIndex = addr - wIndex * 16;
                mf._OnBitChange(deviceCode, wIndex, bIndex, data[0] == 1);
            } else {
                MapUtils.WriteWord(deviceCode, addr, data);
                mf._OnWordChanged(deviceCode, addr / 2, data);
            }
            byte[] head = new byte[20 + 10];
            head[16] = 0x0A;
            _sp.Send(head);
        }
        private void ReadBlock() {
            //: header
            _sp.Read(10);
            //: L port info
            int nameLength = 10 + 0;
            MemoryBuffer mmr = (MemoryBuffer)_sp.Read(11);
            int deviceCode = mmr.ReadByte();
            mmr.ReadBytes(1);
            int addr = mmr.ReadAscii(nameLength - 3).intOf();
            int len = mmr.ReadLeUshort();
            byte[] data = MapUtils.ReadMemory(deviceCode, addr, len);
            //: head
            byte[] head = new byte[30 + 2];
            // The value written at offset 16 is the data length plus 12, so 4 data bytes give 16.
            ushort replyLen = (ushort)(data.Length + 12);
            BitConverter.GetBytes(replyLen).CopyTo(head, 16);
            _sp.Send(head);

            _sp.Send(data);
        }
    }
}

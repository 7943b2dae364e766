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
            _sp.StateChanged -= logger.I;
            mf._TcpDiscontd();
        }

        private void WriteBlock(MainForm mf) {
            //: header
            _sp.Read(10);
            //: L port head
            int lh = 10;
            MemoryBuffer mmr = (MemoryBuffer)_sp.Read(11);
            byte deviceName = mmr.ReadByte();
            bool isBitData = mmr.ReadByte() == 88;//'X' bit or byte  (W,B,X)
            int addr = mmr.ReadAscii(lh - 3).intOf();
            int len = mmr.ReadLeUshort();
            byte[] data = _sp.Read(len);
            if (isBitData) {
                MapUtils.WriteBit(deviceName, addr, data[0] == 1);

                int wIndex = addr / 16;
                int bIndex = addr - wIndex * 16;
                mf._OnBitChange(deviceName, wIndex, bIndex, data[0] == 1);
            } else {
                MapUtils.WriteWord(deviceName, addr, data);
                mf._OnWordChanged(deviceName, addr / 2, data);
            }
            byte[] head = new byte[20 + 10];
            head[16] = 0x0A;
            _sp.Send(head);
        }
        private void ReadBlock() {
            //: header
            _sp.Read(10);
            //: L port info
            int lh = 10 + 0;
            MemoryBuffer mmr = (MemoryBuffer)_sp.Read(11);
            int deviceName = mmr.ReadByte();
            mmr.ReadBytes(1);
            int addr = mmr.ReadAscii(lh - 3).intOf();
            int len = mmr.ReadLeUshort();
            byte[] data = MapUtils.ReadMemory(deviceName, addr, len);
            //: head
            byte[] ch = new byte[30 + 2];
            ushort replyLen = (ushort)(data.Length + 12);
            BitConverter.GetBytes(replyLen).CopyTo(ch, 16);
            _sp.Send(ch);

            _sp.Send(data);
        }
    }
}

using Dalravik.Logging;
using Dalravik.Net;
using Dalravik.Utils;
using System;
using System.Net.Sockets;

namespace Zaldalor.MelsecTester
{
    /// <summary>
    /// Serves one SLMP client (3E frame, binary) from the simulator memory: batch read (0x0401)
    /// and batch write (0x1401), in bit units (subcommand 1) or word units (0).
    /// </summary>
    public class NodeSlmp
    {
        private readonly SimpleTcp _sp = new SimpleTcp();
        private static readonly Logger logger = Logger.GetLogger();

        const int READ = 0x0401, WRITE = 0x1401;

        public void InitTCP(MainForm mf, TcpClient cli)
        {
            _sp.StateChanged += logger.I;
            _sp.AssignSocket(cli, false);
            mf._TcpContdSlmp();
            try
            {
                for (; ; )
                {
                    //: subheader, network, PC, I/O, station, then the length of what follows
                    var head = _sp.Read(9);
                    var body = (MemoryBuffer)_sp.Read(BitConverter.ToUInt16(head, 7));
                    byte[] reply;
                    try
                    {
                        reply = Reply(mf, head, body);
                    }
                    catch (AssertException ex)
                    {
                        // The memory refused an address or size past its area.
                        logger.E(ex.Message);
                        reply = Error(head, body, 0xC056);
                    }
                    _sp.Send(reply);
                }
            }
            catch (Exception ex)
            {
                logger.W("DISCONNECT {0}", ex.Message);
            }
            _sp.Close();
            _sp.StateChanged -= logger.I;
            mf._TcpDiscontd();
        }

        private byte[] Reply(MainForm mf, byte[] head, MemoryBuffer body)
        {
            //: monitoring timer, command, subcommand, device number, device code, points
            body.ReadLeUshort();
            int cmd = body.ReadLeUshort(), sub = body.ReadLeUshort();
            if (!(cmd == READ || cmd == WRITE) || sub > 1) return Error(head, body, 0xC059);
            int addr = body.ReadLeUshort() | body.ReadByte() << 16;
            int code = body.ReadByte();
            int points = body.ReadLeUshort();
            if (MapUtils.WhichDevice(code) == null) return Error(head, body, 0xC05B);

            var data = new byte[0];
            if (cmd == READ)
                data = ReadBlock(sub == 1, code, addr, points);
            else
                WriteBlock(mf, sub == 1, code, addr, points, body);
            return Response(head, 0, data);
        }

        /// <summary>
        /// An error end code, with the request's network, PC, I/O, station, command and
        /// subcommand as its information.
        /// </summary>
        private byte[] Error(byte[] head, MemoryBuffer body, int endCode)
        {
            var req = body.ToBytes;
            logger.W("SLMP command {0:X2}{1:X2} end code 0x{2:X4}", req[3], req[2], endCode);
            return Response(head, endCode, new MemoryBuffer(9).Append(head, 2, 5).Append(req, 2, 4).ToBytes);
        }

        private byte[] Response(byte[] head, int endCode, byte[] data)
        {
            var mb = new MemoryBuffer(11 + data.Length);
            mb.AppendLeUshort(0xD0);
            mb.Append(head, 2, 5);
            mb.AppendLeUshort(data.Length + 2);
            mb.AppendLeUshort(endCode);
            mb.Append(data);
            return mb.ToBytes;
        }

        private byte[] ReadBlock(bool isBit, int code, int addr, int points)
        {
            var mem = MapUtils.ReadMemory(isBit, code, addr, points);
            if (!isBit) return mem;
            return Pack(mem);
        }

        private void WriteBlock(MainForm mf, bool isBit, int code, int addr, int points, MemoryBuffer body)
        {
            if (!isBit)
            {
                var bs = body.ReadBytes(points * 2);
                MapUtils.WriteMemory(false, code, addr, bs);
                mf._OnTcpWordChanged(code, addr, bs);
                return;
            }
            var packed = body.ReadBytes((points + 1) / 2);
            var data = new byte[points];
            for (int i = 0; i < points; i++) data[i] = (byte)((packed[i / 2] >> (i % 2 == 0 ? 4 : 0)) & 1);
            MapUtils.WriteMemory(true, code, addr, data);
            for (int i = 0; i < points; i++) mf._OnTcpBitChanged(code, addr + i, data[i] == 1);
        }

        /// <summary>
        /// Bit points, one byte each, packed two a byte, the first in the high nibble.
        /// </summary>
        internal static byte[] Pack(byte[] points)
        {
            var bs = new byte[(points.Length + 1) / 2];
            for (int i = 0; i < points.Length; i++) bs[i / 2] |= (byte)(points[i] << (i % 2 == 0 ? 4 : 0));
            return bs;
        }
    }
}

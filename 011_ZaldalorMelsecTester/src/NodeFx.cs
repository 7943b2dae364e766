using Dalravik.Logging;
using Dalravik.Net;
using Dalravik.PLC.SLMP;
using Dalravik.Utils;
using System;
using System.Net.Sockets;

namespace Zaldalor.MelsecTester
{
    /// <summary>
    /// Serves one MC protocol client (1E frame, binary, as an FX Ethernet adapter answers) from
    /// the simulator memory: batch read in bit (0x00) and word (0x01) units, batch write of words
    /// (0x03), random write of bits (0x04) and the model name (0x15).
    /// </summary>
    public class NodeFx
    {
        private readonly SimpleTcp _sp = new SimpleTcp();
        private static readonly Logger logger = Logger.GetLogger();

        const byte READ_B = 0x00, READ_W = 0x01, WRITE_W = 0x03, WRITE_B = 0x04, MODEL = 0x15;

        public void InitTCP(MainForm mf, TcpClient cli)
        {
            _sp.StateChanged += logger.I;
            _sp.AssignSocket(cli, false);
            mf._TcpContdFx();
            try
            {
                for (; ; )
                {
                    //: command, PC number, monitoring timer
                    var cmd = _sp.Read(4)[0];
                    byte[] reply;
                    try
                    {
                        reply = Reply(mf, cmd);
                    }
                    catch (AssertException ex)
                    {
                        // The memory refused an address or size past its area.
                        logger.E(ex.Message);
                        reply = Completion(cmd, 0x58);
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

        private byte[] Reply(MainForm mf, byte cmd)
        {
            if (cmd == MODEL) return new byte[] { 0x80 | MODEL, 0, 0xF3, 0 }; // FX3U
            if (cmd == WRITE_B) return WriteBits(mf);
            // Without a length in the frame, the rest of an unknown command cannot be skipped.
            if (!(cmd == READ_B || cmd == READ_W || cmd == WRITE_W)) return Completion(cmd, 0x50);

            //: head device number, device code, points, 0, then the words of a write
            var mb = (MemoryBuffer)_sp.Read(8);
            int addr = mb.ReadLeInt(), code = SlmpCode(mb.ReadLeUshort()), points = mb.ReadByte();
            var data = cmd == WRITE_W ? _sp.Read(points * 2) : null;
            if (MapUtils.WhichDevice(code) == null) return Completion(cmd, 0x56);
            if (cmd == WRITE_W)
            {
                MapUtils.WriteMemory(false, code, addr, data);
                mf._OnTcpWordChanged(code, addr, data);
                return Completion(cmd, 0);
            }
            var mem = MapUtils.ReadMemory(cmd == READ_B, code, addr, points);
            return new MemoryBuffer(2 + mem.Length).Append(Completion(cmd, 0)).Append(cmd == READ_B ? NodeSlmp.Pack(mem) : mem).ToBytes;
        }

        private byte[] WriteBits(MainForm mf)
        {
            //: point count, 0, then per point: device number, device code, 1 or 0
            var count = _sp.Read(2)[0];
            var mb = (MemoryBuffer)_sp.Read(count * 7);
            var bits = new (int addr, int code, byte on)[count];
            for (int i = 0; i < count; i++) bits[i] = (mb.ReadLeInt(), SlmpCode(mb.ReadLeUshort()), mb.ReadByte());
            foreach (var x in bits)
                if (MapUtils.WhichDevice(x.code) == null) return Completion(WRITE_B, 0x56);
            foreach (var x in bits)
            {
                MapUtils.WriteMemory(true, x.code, x.addr, new[] { x.on });
                mf._OnTcpBitChanged(x.code, x.addr, x.on == 1);
            }
            return Completion(WRITE_B, 0);
        }

        private static byte[] Completion(byte cmd, byte code) => new byte[] { (byte)(0x80 | cmd), code };

        /// <summary>
        /// The SLMP device code of an FX device code; -1 for a device FX does not serve.
        /// </summary>
        private static int SlmpCode(int fxCode)
        {
            switch (fxCode)
            {
                case 0x4420: return SlmpDevice.D.Code;
                case 0x4D20: return SlmpDevice.M.Code;
                case 0x5820: return SlmpDevice.X.Code;
                case 0x5920: return SlmpDevice.Y.Code;
                case 0x5220: return SlmpDevice.R.Code;
            }
            return -1;
        }
    }
}

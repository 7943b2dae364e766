using System.Collections.Generic;
using System.IO.Ports;
using System.Text;

namespace Dalravik.IO
{
    /// <summary>
    /// A serial port with the reads the RFID and barcode readers use. The readers set the line,
    /// PortName and ReadTimeout; a read that outlasts ReadTimeout throws TimeoutException.
    /// </summary>
    public class SerialComm : SerialPort
    {
        public const byte STX = 0x02;
        public const byte ETX = 0x03;
        public const byte CR = 0x0D;

        /// <summary>Attempts a reader makes per read</summary>
        public int RetryCount { get; set; } = 3;

        public new virtual void Open() => base.Open();

        /// <summary>Closes, ignoring any failure</summary>
        public void QuietClose()
        {
            try { if (IsOpen) Close(); } catch (System.Exception) { }
        }

        /// <summary>Drops what was received and not yet read</summary>
        public void Clean() => DiscardInBuffer();

        public void Write(byte[] bs) => Write(bs, 0, bs.Length);

        public byte[] ReadBytes(int size)
        {
            var bs = new byte[size];
            for (int n = 0; n < size;) n += Read(bs, n, size - n);
            return bs;
        }

        /// <summary>The bytes before end; end itself is read and dropped</summary>
        public byte[] ReadUntil(byte end)
        {
            var bs = new List<byte>();
            for (byte b; (b = Read1Byte()) != end;) bs.Add(b);
            return bs.ToArray();
        }

        public string ReadAscii(int size) => Encoding.ASCII.GetString(ReadBytes(size));

        public byte Read1Byte() => (byte)ReadByte();
    }
}

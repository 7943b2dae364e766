/*
 * Base for the TELLEDEX serial readers. It owns one serial port set to 9600 baud, 8 data bits, no
 * parity, one stop bit and no handshake. It wraps open, write, read and close so that each Read
 * can run them in that order.
 */
using System;
using Dalravik;
using Dalravik.IO;
using Dalravik.Utils;
using System.IO.Ports;

namespace Dalravik.RFID.TELLEDEX {
    using Buff = MemoryBuffer;

    [Obsolete("Use TelledexRF")]
    public abstract class LsRF : IffComm {
        private readonly SerialComm h = new SerialComm();

        public LsRF() {
            h.BaudRate = 9600;
            h.Parity = Parity.None;
            h.DataBits = 8;
            h.StopBits = StopBits.One;
            h.Handshake = Handshake.None;
            h.NewLine = Environment.NewLine;
        }

        /// <summary>
        /// Open never sets a port name, so PortName and any other port settings have to be set
        /// through H before a read.
        /// </summary>
        public SerialComm H => h;

        internal void MakeChecksum(Buff mb) {
            byte chksum = 0x00;
            foreach (var v in mb.ToBytes) {
                chksum += v;
            }
            mb.Append(chksum);
        }

        internal virtual void Open() {
            h.Open();
            h.ReadTimeout = AdjTimeout(T6);
        }

        internal virtual void Write(byte[] bs) {
            h.Write(bs);
        }

        internal virtual byte[] ReadBytes(int size) {
            return h.ReadBytes(size);
        }

        internal virtual void Close() {
            h.QuietClose();
        }
    }
}

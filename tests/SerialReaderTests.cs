using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Dalravik.BCR;
using Dalravik.RFID;
using Dalravik.RFID.CEYON;
using Assert = Xunit.Assert;
using Dalravik.Utils;
using Xunit;
using LsBin = Dalravik.RFID.TELLEDEX.BinCommReader;
using LsAsc = Dalravik.RFID.TELLEDEX.AscCommReader;

namespace Dalravik.Tests
{
    /// <summary>
    /// A pseudo-terminal named COM{no} in the working folder (as the readers name their ports), whose
    /// other end socat joins to a stand-in on a loopback port. The test host preloads the modem-line
    /// stand-in of stubs/ptymodem, so that Mono's SerialPort opens it.
    /// </summary>
    sealed class Pty : IDisposable
    {
        readonly Process socat;
        public readonly string Path;

        public Pty(int no, int port)
        {
            Path = System.IO.Path.GetFullPath("COM" + no);
            File.Delete(Path);
            socat = Process.Start(new ProcessStartInfo("socat", $"pty,raw,echo=0,link={Path} tcp:127.0.0.1:{port}") { UseShellExecute = false });
            for (var until = DateTime.Now.AddSeconds(5); !File.Exists(Path) && DateTime.Now < until;) Thread.Sleep(20);
        }

        public void Dispose()
        {
            socat.Kill();
            socat.WaitForExit(5000);
            File.Delete(Path);
        }
    }

    /// <summary>
    /// A TELLEDEX reader with one 256-byte tag: the request F0 00 09 03 03 35 address last-block sum
    /// (in ASCII: ENQ, those bytes as hex, CR LF) gets F0 00 08 01 35, the blocks, a sum (in ASCII:
    /// STX, that header as hex, the blocks, the sum as hex, CR LF); no answer past the tag's end.
    /// </summary>
    sealed class TelledexTag : LoopbackPlc
    {
        readonly bool ascii;
        public readonly byte[] Memory = new byte[256];

        public TelledexTag(bool ascii) { this.ascii = ascii; }

        protected override byte[] Answer(BinaryReader r)
        {
            var req = ascii ? Encoding.ASCII.GetString(r.ReadBytes(21), 1, 18).FromFF() : r.ReadBytes(9);
            int addr = req[6], size = (req[7] + 1) * 4;
            if (addr + size > Memory.Length) return new byte[0];
            var data = Memory.Skip(addr).Take(size).ToArray();
            return ascii ? Encoding.ASCII.GetBytes("\u0002F00008F135" + Encoding.ASCII.GetString(data) + "00\r\n")
                         : new byte[] { 0xF0, 0, 8, 1, 0x35 }.Concat(data).Concat(new byte[] { 0 }).ToArray();
        }
    }

    /// <summary>
    /// A 2D code reader holding Code (null: it cannot decode): Keyence answers "LON\r" with the code
    /// and CR, or "ERROR\r"; Toray answers ESC 'P' 00 FF CR with ESC 'P', the code, CR LF, or 'R',
    /// the error 0x11, CR LF.
    /// </summary>
    sealed class CodeReader : LoopbackPlc
    {
        public bool Toray;
        public volatile string Code;

        protected override byte[] Answer(BinaryReader r)
        {
            if (Toray)
            {
                r.ReadBytes(5);
                return Encoding.ASCII.GetBytes(Code == null ? "R\u0011\r\n" : "\u001bP" + Code + "\r\n");
            }
            var cmd = new StringBuilder();
            for (char c; (c = (char)r.ReadByte()) != '\r';) cmd.Append(c);
            return cmd.ToString() == "LON" ? Encoding.ASCII.GetBytes((Code ?? "ERROR") + "\r") : new byte[0];
        }
    }

    public class SerialReaderTests
    {
        [Fact]
        public void CeyonReadersReadATagAndReportItsErrorReply()
        {
            // The reader leaves the sum after ETX unread; a serial port drops it at the close, a pty
            // keeps it for the next open, so each read gets a pty of its own.
            using (var tag = new CeyonTag(ascii: false))
            {
                Encoding.ASCII.GetBytes("LOT-42  ").CopyTo(tag.Memory, 0x10);
                var reader = new BinCommReader { PortNo = 23101 };
                using (new Pty(23101, tag.Port)) Assert.Equal("LOT-42  ", reader.Read(0x10, 8));

                var pastEnd = new IffObject { Addr = 0xFC, Size = 8 };
                using (new Pty(23101, tag.Port)) reader.Read(pastEnd);
                Assert.Equal(0x12, pastEnd.ErrCode);

                reader.ReaderID = 3; // the ETX byte, echoed in the reply
                using (new Pty(23101, tag.Port)) Assert.Equal("LOT-42  ", reader.Read(0x10, 8));
            }
            using (var tag = new CeyonTag(ascii: true))
            {
                Encoding.ASCII.GetBytes("LOT-42  ").CopyTo(tag.Memory, 0x10);
                var reader = new AscCommReader { PortNo = 23101 };
                using (new Pty(23101, tag.Port)) Assert.Equal("LOT-42  ", reader.Read(0x10, 8));
            }
        }

        [Fact]
        public void TelledexReadersReadATagAndTimeOutWithoutAnswer()
        {
            foreach (var ascii in new[] { false, true })
                using (var tag = new TelledexTag(ascii))
                using (var pty = new Pty(23102, tag.Port))
                {
                    Encoding.ASCII.GetBytes("LOT-42  ").CopyTo(tag.Memory, 0x10);
                    var reader = ascii ? (IffComm)new LsAsc() : new LsBin();
                    ((Dalravik.RFID.TELLEDEX.LsRF)reader).H.PortName = pty.Path;
                    reader.T6 = 1;
                    var iff = new IffObject { Addr = 0x10, Size = 8 };
                    reader.Read(iff);
                    Assert.Equal("LOT-42  ", iff.ReadV);
                    Assert.True(iff.NoError);
                    // The same IffObject reads the next tag's data, not the last answer.
                    Encoding.ASCII.GetBytes("LOT-43  ").CopyTo(tag.Memory, 0x20);
                    iff.Addr = 0x20;
                    reader.Read(iff);
                    Assert.Equal("LOT-43  ", iff.ReadV);

                    if (ascii) continue;
                    var pastEnd = new IffObject { Addr = 0xFC, Size = 8 };
                    reader.Read(pastEnd);
                    Assert.False(pastEnd.NoError);
                    Assert.Contains("timed out", pastEnd.ErrText);
                }
        }

        [Fact]
        public void BarcodeReadersReadACodeAndGiveNothingOnTheirErrorReply()
        {
            foreach (var toray in new[] { false, true })
                using (var dev = new CodeReader { Toray = toray, Code = "LOT-42" })
                using (var pty = new Pty(23103, dev.Port))
                {
                    var reader = toray ? (Dalravik.IO.SerialComm)new TorayReader() : new KeyenceReader();
                    reader.PortName = pty.Path;
                    reader.ReadTimeout = 1000;
                    reader.Open();
                    Func<string> read = toray ? ((TorayReader)reader).Read : ((KeyenceReader)reader).Read;
                    Assert.Equal("LOT-42", read());
                    dev.Code = null;
                    Assert.Equal("", read());
                    reader.QuietClose();
                }
        }

        [Fact]
        public void SickReaderReadsTheCodeItIsSentAndNothingOnNoRead()
        {
            var peer = new TcpListener(IPAddress.Loopback, 0);
            peer.Start();
            var accept = peer.AcceptTcpClientAsync();
            using (var pty = new Pty(23104, ((IPEndPoint)peer.LocalEndpoint).Port))
            using (var link = accept.Wait(5000) ? accept.Result : null)
            {
                var reader = new SickReader { PortName = pty.Path, ReadTimeout = 1000 };
                reader.Open();
                void Scan(string s) => link.GetStream().Write(Encoding.ASCII.GetBytes("\u0002" + s + "\u0003"), 0, s.Length + 2);
                Scan("LOT-42");
                Assert.Equal("LOT-42", reader.Read());
                Scan("NOREAD");
                Assert.Equal("", reader.Read());
                reader.QuietClose();
            }
            peer.Stop();
        }
    }
}

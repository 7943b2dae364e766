using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using Dalravik.Utils;

namespace Dalravik.TCP
{
    /// <summary>
    /// One TCP link for framed transfers: 4-byte big-endian numbers and byte blocks. Init dials
    /// Comm.Ip:Comm.PortNo within Comm.T5 seconds; DefSckOpt takes a client a listener accepted.
    /// Comm.T6 is the receive timeout in seconds.
    /// </summary>
    public class Tcp4
    {
        TcpClient _client;
        NetworkStream _stream;

        public TcpComm Comm { get; } = new TcpComm();

        /// <summary>
        /// The largest block Read takes at once; a larger count is refused as a broken frame.
        /// </summary>
        public int MaxBufSize { get; set; } = ConstUtils.ONE_MEGA_BYTES;

        public bool Connected => _client?.Connected ?? false;

        public void Init()
        {
            Close();
            var client = new TcpClient();
            try
            {
                if (client.ConnectAsync(Comm.Ip, Comm.PortNo).Wait(TimeSpan.FromSeconds(Comm.T5)))
                {
                    DefSckOpt(client);
                    return;
                }
            }
            catch (AggregateException ex) when (ex.InnerException is SocketException) { }
            // Refused or timed out: left unconnected, for the caller to see in Connected.
            client.Close();
        }

        public void DefSckOpt(TcpClient client)
        {
            client.NoDelay = true;
            client.ReceiveTimeout = Comm.T6 * 1000;
            _client = client;
            _stream = client.GetStream();
        }

        public MemoryBuffer Read(int count)
        {
            if (count < 0 || count > MaxBufSize) throw new IOException($"Tcp4 block of {count} bytes refused (max {MaxBufSize})");
            var bs = new byte[count];
            for (var got = 0; got < count;)
            {
                var n = _stream.Read(bs, got, count - got);
                if (n == 0) throw new EndOfStreamException($"Tcp4 link closed after {got} of {count} bytes");
                got += n;
            }
            return new MemoryBuffer(bs);
        }

        /// <summary>
        /// A big-endian number of n bytes (4 for an int).
        /// </summary>
        public int ReadInt(int n)
        {
            var value = 0;
            foreach (var b in Read(n).ToBytes) value = value << 8 | b;
            return value;
        }

        public void Ignore(int n) => Read(n);

        public void Send(int value) => send(BitConverter.GetBytes(IPAddress.HostToNetworkOrder(value)), 0, 4);

        public void Send(MemoryBuffer mb) => send(mb.ToBytes, 0, mb.Length);

        public void send(byte[] bs, int offset, int count) => _stream.Write(bs, offset, count);

        public void Close()
        {
            _stream?.Close();
            _client?.Close();
            _client = null;
        }
    }
}

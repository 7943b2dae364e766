using System.Net;
using System.Net.Sockets;
using System.Text;

namespace Dalravik.UDP
{
    /// <summary>
    /// A UDP socket for datagram request and reply: bound as a server (Bind, then ReadFrom) or
    /// used unbound as a client (Send, then Read). Each read returns one whole datagram of at most
    /// BufSize bytes.
    /// </summary>
    public class Udp5
    {
        public Socket Sck { get; } = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);

        public bool DontFragment
        {
            get { return Sck.DontFragment; }
            set { Sck.DontFragment = value; }
        }

        /// <summary>
        /// The largest datagram a read takes, in bytes.
        /// </summary>
        public int BufSize { get; set; } = 2048;

        /// <summary>
        /// Receive timeout in milliseconds; 0 waits forever. A read past it throws SocketException.
        /// </summary>
        public int Timeout
        {
            get { return Sck.ReceiveTimeout; }
            set { Sck.ReceiveTimeout = value; }
        }

        /// <summary>
        /// Also asks for the packet information of each datagram, so that ReadFrom can tell the
        /// address a datagram was sent to.
        /// </summary>
        public void Bind(IPEndPoint ipe)
        {
            Sck.SetSocketOption(SocketOptionLevel.IP, SocketOptionName.PacketInformation, true);
            Sck.Bind(ipe);
        }

        public byte[] ReadFrom(out IPEndPoint from)
        {
            var buf = new byte[BufSize];
            EndPoint ep = new IPEndPoint(IPAddress.Any, 0);
            var n = Sck.ReceiveFrom(buf, ref ep);
            from = (IPEndPoint)ep;
            return Trim(buf, n);
        }

        public byte[] ReadFrom(out IPEndPoint from, out IPPacketInformation to)
        {
            var buf = new byte[BufSize];
            EndPoint ep = new IPEndPoint(IPAddress.Any, 0);
            var flags = SocketFlags.None;
            var n = Sck.ReceiveMessageFrom(buf, 0, buf.Length, ref flags, ref ep, out to);
            from = (IPEndPoint)ep;
            return Trim(buf, n);
        }

        /// <summary>
        /// The next datagram from anyone.
        /// </summary>
        public byte[] Read()
        {
            return ReadFrom(out IPEndPoint _);
        }

        public void Send(IPEndPoint to, byte[] data)
        {
            Sck.SendTo(data, to);
        }

        /// <summary>
        /// Sends the text as ASCII.
        /// </summary>
        public void Send(IPEndPoint to, string text)
        {
            Send(to, Encoding.ASCII.GetBytes(text));
        }

        /// <summary>
        /// Closes the socket, waiting up to the given seconds for queued data to go out.
        /// </summary>
        public void Close(int timeout)
        {
            Sck.Close(timeout);
        }

        private static byte[] Trim(byte[] buf, int n)
        {
            var data = new byte[n];
            System.Array.Copy(buf, data, n);
            return data;
        }
    }
}

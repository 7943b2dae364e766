using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.InteropServices;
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
            var n = Mono ? RecvMsg(buf, ref ep, out to) : Sck.ReceiveMessageFrom(buf, 0, buf.Length, ref flags, ref ep, out to);
            from = (IPEndPoint)ep;
            return Trim(buf, n);
        }

        /// <summary>
        /// Mono 6.8 leaves Socket.ReceiveMessageFrom unimplemented (it throws NotImplementedException),
        /// so there the datagram is read with libc's recvmsg (64-bit Linux layouts): the sender from
        /// its address, the address it was sent to from the IP_PKTINFO message that Bind asked for.
        /// </summary>
        static readonly bool Mono = Type.GetType("Mono.Runtime") != null;

        [DllImport("libc", SetLastError = true)]
        static extern unsafe long recvmsg(IntPtr fd, long* msg, int flags);

        unsafe int RecvMsg(byte[] buf, ref EndPoint from, out IPPacketInformation to)
        {
            byte[] name = new byte[16], ctl = new byte[64];
            long n, ctlLen;
            fixed (byte* b = buf, nm = name, c = ctl)
            {
                var iov = stackalloc long[] { (long)b, buf.Length };
                // struct msghdr: name, namelen, iov, iovlen, control, controllen, flags
                var msg = stackalloc long[] { (long)nm, name.Length, (long)iov, 1, (long)c, ctl.Length, 0 };
                n = recvmsg(Sck.Handle, msg, 0);
                ctlLen = msg[5];
            }
            if (n < 0) throw new SocketException(Marshal.GetLastWin32Error());
            // sockaddr_in: family, port (big-endian), address
            from = new IPEndPoint(new IPAddress(name.Skip(4).Take(4).ToArray()), name[2] << 8 | name[3]);
            // cmsghdr: length (8 bytes), level, type, then in_pktinfo: interface index, local
            // address, the header's destination address
            IPAddress dst = IPAddress.Any;
            var ifx = 0;
            for (var i = 0; i + 28 <= ctlLen; i += (int)(BitConverter.ToInt64(ctl, i) + 7) & ~7)
                if (BitConverter.ToInt32(ctl, i + 8) == 0 && BitConverter.ToInt32(ctl, i + 12) == 8)   // IPPROTO_IP, IP_PKTINFO
                {
                    ifx = BitConverter.ToInt32(ctl, i + 16);
                    dst = new IPAddress(ctl.Skip(i + 24).Take(4).ToArray());
                }
            to = (IPPacketInformation)Activator.CreateInstance(typeof(IPPacketInformation),
                BindingFlags.NonPublic | BindingFlags.Instance, null, new object[] { dst, ifx }, null);
            return (int)n;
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

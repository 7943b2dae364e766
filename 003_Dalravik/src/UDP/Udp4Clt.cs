/*
 * Udp4Clt talks over one UdpClient that Init connects to IpAddr and PortNo, so Init must run
 * before Send or Read. Send cuts a MemoryBuffer into datagrams of at most 2048 bytes. Read
 * collects incoming datagrams in a shared buffer until it holds the requested number of bytes. It
 * returns those bytes and keeps any surplus at the front of the buffer for the next call.
 */
using System.Linq;
using System.Net.Sockets;
using System.Net;
using Dalravik.Logging;
using Dalravik.LINQ;
using Dalravik.Utils;
using static Dalravik.UDP.Talk;

namespace Dalravik.UDP
{
    public class Udp4Clt
    {
        private static Logger logger = Logger.GetLogger();

        private const int MAX_UDP_SIZE = 2048;
        /// <summary>
        /// Accumulation buffer shared by all Read calls; bytes beyond the requested size stay here
        /// between calls.
        /// </summary>
        private MemoryBuffer all = (MemoryBuffer)ByteUnit.Mega.intOf(2);
        private UdpClient _udp = new UdpClient();
        /// <summary>
        /// Receive fills this with the endpoint of each datagram's sender.
        /// </summary>
        private IPEndPoint rcvip;

        public string IpAddr { get; set; }

        public int PortNo { get; set; }

        public float Timeout { get; set; }

        public int TTL { get; set; }

        public Udp4Clt()
        {
            IpAddr = "1.1.1.1";
            PortNo = 8888;
            Timeout = 60;
            TTL = 8;
        }

        public void Init()
        {
            _udp.Ttl = TTL.shortOf();
            _udp.DontFragment = false;
            _udp.Connect(new IPEndPoint(IPAddress.Parse(IpAddr), PortNo));

            // Timeout is in seconds and is multiplied by 1000 for milliseconds. At zero or below
            // no receive timeout is set, so Receive waits with no limit.
            if (Timeout > 0) { _udp.Client.ReceiveTimeout = Timeout.intOf() * 1000; }
        }

        public virtual void Send(MemoryBuffer mb)
        {
            // Number of full 2048-byte chunks. For Length 5000, n is 2, giving sends of 2048 and
            // 2048 and then the remaining 904 bytes.
            int n = (mb.Length / MAX_UDP_SIZE);
            mb.PosBegin();
            for (int i = 0; i < n; i++)
            {
                _udp.Send(mb.ReadBytes(MAX_UDP_SIZE), MAX_UDP_SIZE);
            }
            var bytesLast=mb.ReadBytesRest();
            _udp.Send(bytesLast, bytesLast.Length);
        }

        public virtual MemoryBuffer Read(int size)
        {
            MemoryBuffer result;
            try
            {
                // Blocks across as many datagrams as needed. For example, with size 100 and
                // datagrams of 60 and 90 bytes, the loop stops at 150 bytes.
                while (all.Pos < size)
                {
                    all.Append(_udp.Receive(ref rcvip));
                }

                int allLength= all.Pos;
                all.PosBegin();
                if (size < 0)
                {
                    return (MemoryBuffer)0;
                }

                // Takes the first size bytes, then moves the surplus (50 in the example) back to
                // the start of the buffer.
                result = (MemoryBuffer)all.ReadBytes(size);
                var rest = all.ReadBytes(allLength - size);
                all.PosBegin();
                all.Append(rest);
            }
            catch (SocketException e)
            {
                logger.E("Udp4 socket error," + e.Message);
                // Only a timeout rewinds the buffer position before the exception is rethrown to
                // the caller.
                if (e.SocketErrorCode == SocketError.TimedOut) { all.PosBegin(); }
                throw;
            }

            return result;
        }
    }
}

/*
 * Checks Udp4Clt against a plain UdpClient peer bound to an ephemeral loopback port. Sends are
 * expected to split into datagrams of at most 2048 bytes. Reads are expected to gather bytes
 * across datagrams until the requested count is met and keep the surplus. An idle read is expected
 * to end in a SocketException with TimedOut.
 */
using System.Linq;
using System.Net;
using System.Net.Sockets;
using Dalravik.UDP;
using Dalravik.Utils;
using Assert = Xunit.Assert;
using Xunit;

namespace Dalravik.Tests
{
    public class Udp4CltTests
    {
        [Fact]
        public void SendsInDatagramsReadsWholeSizesAndTimesOut()
        {
            using (var peer = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0)))
            {
                // Port 0 let the system pick a free port for the peer, and the client is pointed
                // at whichever one it got.
                var clt = new Udp4Clt { IpAddr = "127.0.0.1", PortNo = ((IPEndPoint)peer.Client.LocalEndPoint).Port, Timeout = 1 };
                clt.Init();

                // 5000 bytes go out as 2048, 2048 and 904.
                var data = Enumerable.Range(0, 5000).Select(i => (byte)i).ToArray();
                clt.Send(new MemoryBuffer(data));
                IPEndPoint from = null;
                // from picks up the client's endpoint, which the peer later sends its replies to.
                var got = new[] { peer.Receive(ref from), peer.Receive(ref from), peer.Receive(ref from) };
                Assert.Equal(new[] { 2048, 2048, 904 }, got.Select(d => d.Length));
                Assert.Equal(data, got.SelectMany(d => d));

                // Two datagrams of 3 and 4 bytes: a read of 5 gives the first 5, the rest waits.
                peer.Send(new byte[] { 1, 2, 3 }, 3, from);
                peer.Send(new byte[] { 4, 5, 6, 7 }, 4, from);
                // The 5 bytes are all 3 of the first datagram and 2 of the second; 6 and 7 stay
                // buffered for the next read.
                Assert.Equal(new byte[] { 1, 2, 3, 4, 5 }, clt.Read(5).ToBytes);
                Assert.Equal(new byte[] { 6, 7 }, clt.Read(2).ToBytes);

                // Nothing more comes: the read times out after Timeout seconds.
                var ex = Assert.Throws<SocketException>(() => clt.Read(1));
                Assert.Equal(SocketError.TimedOut, ex.SocketErrorCode);
            }
        }
    }
}

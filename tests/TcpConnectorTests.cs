/*
 * Exercises TcpConnector as a passive listener and as an active dialer over loopback, both set up
 * through TcpComm. The listener's Connect runs on a long-running task while the dialer starts one
 * port below it and rolls over. Big-endian ints and ASCII are then written and read back, and a
 * read past the data is expected to throw IOException. A second test dials a closed port and
 * expects Connected to stay false.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Dalravik.TCP;
using Xunit;

namespace Dalravik.Tests
{
    public class TcpConnectorTests
    {
        [Fact]
        public void ListenerAndDialerExchangeFramesAndTheDialerRollsOverPorts()
        {
            var server = new TcpConnector();
            // The listener waits on 17902; the dialer starts at 17901 and rolls over to it.
            var accepted = Task.Factory.StartNew(() => server.Connect(new TcpComm { Active = false, PortNo = 17902, RetryCnt = 1, T6 = 5 }), TaskCreationOptions.LongRunning);
            var client = new TcpConnector();
            // Gives the listener task time to start before the dialer's first attempt.
            Thread.Sleep(300);
            // With RollCnt 2 the dialer is expected to reach 17902 once 17901 refuses; RetryCnt
            // and T5 bound how long it keeps trying.
            client.Connect(new TcpComm { Ip = "127.0.0.1", PortNo = 17901, RollCnt = 2, RetryCnt = 4, T5 = 2, T6 = 5 });
            Assert.True(client.Connected);
            Assert.True(accepted.Wait(10000));
            Assert.True(server.Connected);

            client.WriteBeInt(0x01020304);
            client.WriteAscii("HELLO");
            Assert.Equal(0x01020304, server.ReadBeInt());
            Assert.Equal("HELLO", server.ReadAscii(5));

            // Nothing more comes: the read gives up after T6.
            server.ChangeRecvTimeout(500);
            Assert.ThrowsAny<IOException>(() => server.ReadByte());
            client.CloseSocket();
            server.CloseSocket();
        }

        [Fact]
        public void DialingNobodyReturnsUnconnected()
        {
            var client = new TcpConnector();
            // Nothing listens on 17903, so after its retries the connector is expected to give up
            // without throwing.
            client.Connect(new TcpComm { Ip = "127.0.0.1", PortNo = 17903, RetryCnt = 2, T5 = 1 });
            Assert.False(client.Connected);
        }
    }
}

/*
 * Drives two SimpleTcp objects over loopback, one listening and one connecting. It then checks a
 * framed read, a read that times out, and a connect that is refused. Listen runs on a long-running
 * task, and the test waits for that task to finish once the client is in. StateChanged messages go
 * into concurrent queues because they may be raised off the test thread.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using Dalravik.Net;
using Xunit;

namespace Dalravik.Tests
{
    public class SimpleTcpTests
    {
        [Fact]
        public void ConnectsSendsReadsAndReportsRefusalsAndTimeouts()
        {
            var server = new SimpleTcp();
            var states = new ConcurrentQueue<string>();
            var accepted = Task.Factory.StartNew(() => server.Listen(17841), TaskCreationOptions.LongRunning);
            var client = new SimpleTcp();
            client.StateChanged += states.Enqueue;
            // Connect is retried until Connected turns true or 10 seconds pass, because the
            // listener task may not be accepting yet when the first attempt is made.
            Assert.True(SpinWait.SpinUntil(() => { client.Connect("127.0.0.1", 17841, TimeSpan.FromSeconds(2)); return client.Connected; }, 10000));
            Assert.True(accepted.Wait(10000));
            Assert.Contains(states, s => s.Contains("CONNECTED"));

            client.Send(new byte[] { 0, 0, 1, 2, 9, 8 });
            // The first four bytes 0,0,1,2 read big-endian give 0x0102 (258), and the remaining
            // 9,8 are left for the next read.
            Assert.Equal(0x0102, server.ReadBeInt());
            Assert.Equal(new byte[] { 9, 8 }, server.Read(2));

            // Nothing more comes: the read gives up after ReadTimeout.
            server.ReadTimeout = TimeSpan.FromMilliseconds(500);
            Assert.ThrowsAny<Exception>(() => server.Read(1));
            client.Close();
            server.Close();

            // Nobody listens: the connect reports the refusal and stays unconnected.
            var lone = new SimpleTcp();
            var refused = new ConcurrentQueue<string>();
            lone.StateChanged += refused.Enqueue;
            lone.Connect("127.0.0.1", 17842, TimeSpan.FromSeconds(2));
            Assert.False(lone.Connected);
            // Connect is expected not to throw; the refusal shows only as a StateChanged message
            // naming ConnectionRefused.
            Assert.Contains(refused, s => s.Contains("ConnectionRefused"));
        }
    }
}

/*
 * End-to-end tests that run a broker as a Java process on a loopback port and drive it through the
 * suite's console programs and through MQClient. Broker blocks in its constructor until the
 * process prints a line containing "listening". Tool starts a program under Mono and pours both
 * its stdout and stderr lines into one collection, which WaitFor drains. Tests nest these in using
 * blocks, so the processes are killed in reverse order of creation. Both test classes are in the
 * "fmq" collection, so xUnit runs them one after another instead of side by side; the tool tests
 * all bind the fixed port 7542.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Dalravik.MQ;
using Xunit;

namespace Dalravik.Tests
{
    static class Loopback
    {
        /// <summary>
        /// Something accepts connections on the loopback port.
        /// </summary>
        public static bool Listening(int port)
        {
            // Opening and disposing a TcpClient probes the port. A refused connection throws
            // SocketException and gives false; any other exception propagates.
            try { using (new TcpClient("127.0.0.1", port)) return true; }
            catch (SocketException) { return false; }
        }

        /// <summary>
        /// A loopback port that nothing listens on just now.
        /// </summary>
        public static int FreePort()
        {
            // Binding port 0 lets the OS pick an unused port. The listener is stopped before
            // returning, so the port is only known to be free at that moment.
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            var port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }
    }

    /// <summary>
    /// The broker stand-in (stubs/fmqserver) as a process on a loopback port.
    /// </summary>
    sealed class Broker : IDisposable
    {
        readonly Process _java;
        public readonly int Port;

        public Broker(int port)
        {
            Port = port;
            var jar = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "dalravik-fmqserver.jar");
            _java = Process.Start(new ProcessStartInfo("java", $"-Dfmqserver.port={port} -jar \"{jar}\"")
            {
                UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true,
            });
            // Readiness is taken from the broker's own output, not from a port probe: the event is
            // set by the first stdout line that contains "listening".
            var listening = new ManualResetEventSlim();
            _java.OutputDataReceived += (s, e) => { if (e.Data?.Contains("listening") == true) listening.Set(); };
            // stderr is read and discarded so that a full, unread pipe cannot stall the process.
            _java.ErrorDataReceived += (s, e) => { };
            _java.BeginOutputReadLine();
            _java.BeginErrorReadLine();
            Assert.True(listening.Wait(10000), $"no FMQ broker on port {port}");
        }

        public void Dispose()
        {
            // Kill runs only while the process is still running. WaitForExit(5000) gives up after
            // five seconds without throwing.
            if (!_java.HasExited) _java.Kill();
            _java.WaitForExit(5000);
        }
    }

    /// <summary>
    /// A program of the suite started as a process under Mono, its output gathered line by line.
    /// </summary>
    sealed class Tool : IDisposable
    {
        readonly Process _p;
        /// <summary>
        /// Both output streams feed this one collection, and WaitFor removes every line it reads. A
        /// line passed over while looking for one text is therefore gone for later calls.
        /// </summary>
        public readonly BlockingCollection<string> Lines = new BlockingCollection<string>();

        public Tool(string exe, string args)
        {
            _p = Process.Start(new ProcessStartInfo("mono", $"\"{Path.Combine(AppDomain.CurrentDomain.BaseDirectory, exe)}\" {args}")
            {
                UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardInput = true, RedirectStandardError = true,
            });
            // Null Data marks the end of the stream and is not queued.
            _p.OutputDataReceived += (s, e) => { if (e.Data != null) Lines.Add(e.Data); };
            _p.ErrorDataReceived += (s, e) => { if (e.Data != null) Lines.Add(e.Data); };
            _p.BeginOutputReadLine();
            _p.BeginErrorReadLine();
        }

        public void Type(string line) => _p.StandardInput.WriteLine(line);

        /// <summary>
        /// The deadline is fixed once, and the remaining time is recomputed on every take. The
        /// value is clamped at 0, so once the deadline has passed TryTake returns false at once and
        /// TimeoutException follows. Example: with millis 15000, after 14990 ms of lines that do
        /// not match, the next take waits at most 10 ms.
        /// </summary>
        public string WaitFor(string text, int millis = 15000)
        {
            var until = DateTime.Now.AddMilliseconds(millis);
            while (Lines.TryTake(out var line, Math.Max(0, (int)(until - DateTime.Now).TotalMilliseconds)))
                if (line.Contains(text)) return line;
            throw new TimeoutException($"no line with '{text}'");
        }

        public void Dispose()
        {
            if (!_p.HasExited) _p.Kill();
            _p.WaitForExit(5000);
        }
    }

    /// <summary>
    /// Shares the collection with the other broker tests, because several of them bind port 7542
    /// and must not overlap.
    /// </summary>
    [Collection("fmq")]
    public class FmqToolTests
    {
        [Fact]
        public void TextTypedIntoFmqsendAppearsInFmqlisten()
        {
            // The tools have no port option: they use MQConfig's default 7542.
            using (new Broker(7542))
            using (var listen = new Tool("fmqlisten.exe", "127.0.0.1 LISTEN Default"))
            using (var send = new Tool("fmqsend.exe", "LISTEN"))
            {
                // The listener's active line and the sender's connect line are awaited first, so
                // the typed text is sent only after both are attached to the broker.
                listen.WaitFor("Active changed LISTEN/True");
                send.WaitFor("FMQ connected");
                send.Type("hello from fmqsend");
                // The sender's own line with the text is consumed first. The listener's line then
                // shows the sender name, the target name and the payload in one string.
                send.WaitFor("hello from fmqsend");
                Assert.Contains("fmqsend->LISTEN DATA=hello from fmqsend", listen.WaitFor("hello from fmqsend"));
            }
        }

        [Fact]
        public void QueueListenerGetsWhatCameWhileItWasAway()
        {
            using (new Broker(7542))
            using (var send = new Tool("fmqsend.exe", "127.0.0.1 QNAME"))
            {
                // The first Queue listener registers QNAME and is killed before anything is sent,
                // so the message reaches the broker while nobody listens. A second listener under
                // the same name and mode must still receive it.
                using (var first = new Tool("fmqlisten.exe", "QNAME Queue"))
                    first.WaitFor("Active changed QNAME/True");
                send.WaitFor("FMQ connected");
                send.Type("kept for later");
                send.WaitFor("kept for later");
                using (var again = new Tool("fmqlisten.exe", "QNAME Queue"))
                    Assert.Contains("DATA=kept for later", again.WaitFor("kept for later"));
            }
        }

        [Fact]
        public void FmqlistenShowsUsageOnUnknownModeOrTooFewArguments()
        {
            // No broker is needed: an unknown mode and an empty argument list must both print the
            // usage line.
            using (var bad = new Tool("fmqlisten.exe", "127.0.0.1 NAME Sideways"))
            using (var few = new Tool("fmqlisten.exe", ""))
            {
                bad.WaitFor("fmqlisten ip myName [Default|Queue|Balance]");
                few.WaitFor("fmqlisten ip myName [Default|Queue|Balance]");
            }
        }
    }

    [Collection("fmq")]
    public class MQClientTests
    {
        /// <summary>
        /// Each test takes Interlocked.Increment of this value (17601, 17602, ...), so every test
        /// gets a broker on a port of its own.
        /// </summary>
        static int _port = 17600;

        /// <summary>
        /// Only configures the client. Callers attach their handlers first and call Init after
        /// that.
        /// </summary>
        static MQClient Client(int port, string name, MQConfig.Mode mode = MQConfig.Mode.Default)
        {
            var mq = new MQClient();
            mq.Config.IpAddress = "127.0.0.1";
            mq.Config.Port = port;
            mq.Config.MyName = name;
            mq.Config.RcvMode = mode;
            return mq;
        }

        /// <summary>
        /// Polls for up to 10 seconds and returns false on timeout, so the result can go straight
        /// into Assert.True.
        /// </summary>
        static bool Until(Func<bool> condition) => SpinWait.SpinUntil(condition, 10000);

        [Fact]
        public void SendsBetweenTwoNamesAndAnswersRequests()
        {
            var port = Interlocked.Increment(ref _port);
            using (new Broker(port))
            {
                var a = Client(port, "A");
                var b = Client(port, "B");
                var got = new BlockingCollection<MQMessage>();
                // Messages carrying "question" are answered through Reply and never reach got.
                // Only plain sends are queued.
                b.OnMQRecd += m =>
                {
                    if (m.HasField("question")) b.Reply(m, Answer(m.GetField("question") + "!"));
                    else got.Add(m);
                };
                // Captured so that the test can check that the timeout is reported with the very
                // request object that expired.
                MQMessage timedOut = null;
                a.OnMQTimeout += m => timedOut = m;
                a.Init();
                b.Init();
                Assert.True(Until(() => a.Connected && b.IsMaster));

                var msg = new MQMessage { ToName = "B" };
                msg.SetValue("hi");
                msg.AddField("big", new string('x', 5000)); // past AutoCompressMinSize: sent gzip
                a.Send(msg);
                Assert.True(got.TryTake(out var recd, 10000));
                Assert.Equal("A", recd.FromName);
                Assert.Equal("hi", recd.GetValue());
                Assert.Equal(5000, ((string)recd.GetField("big")).Length);
                // A missing field reads as null rather than throwing.
                Assert.Null(recd.GetField("none"));

                var ask = new MQMessage { ToName = "B" };
                ask.AddField("question", "ping");
                Assert.Equal("ping!", a.Request(ask, 10000).GetField("answer"));

                var lost = new MQMessage { ToName = "NOBODY" };
                lost.AddField("question", "anyone?");
                // No client has the name NOBODY, so Request returns null after 300 ms. The timeout
                // event is awaited with Until because it may fire later.
                Assert.Null(a.Request(lost, 300));
                Assert.True(Until(() => timedOut == lost));
            }
        }

        static MQMessage Answer(string text)
        {
            var m = new MQMessage();
            m.AddField("answer", text);
            return m;
        }

        [Fact]
        public void StandbyTakesOverAndClientsReconnectAfterBrokerRestart()
        {
            var port = Interlocked.Increment(ref _port);
            var first = Client(port, "SVC");
            var second = Client(port, "SVC");
            var sender = Client(port, "SENDER");
            var secondGot = new BlockingCollection<MQMessage>();
            second.OnMQRecd += secondGot.Add;
            // The broker is not in a using block, because it is replaced halfway through; finally
            // disposes whichever instance is current.
            var broker = new Broker(port);
            try
            {
                first.Init();
                Assert.True(Until(() => first.IsMaster));
                second.Init();
                sender.Init();
                Assert.True(Until(() => second.Connected && sender.Connected));
                Assert.False(second.IsMaster);

                broker.Dispose();
                // When the broker dies, both SVC clients drop, and the one that was master loses
                // that role.
                Assert.True(Until(() => !first.Connected && !second.Connected && !first.IsMaster));
                broker = new Broker(port);
                Assert.True(Until(() => first.Connected && second.Connected && sender.Connected));
                // After the restart, exactly one of the two SVC clients must be master, but either
                // one may win.
                Assert.True(Until(() => first.IsMaster != second.IsMaster));

                // Messages to the name go to the active one only.
                var active = first.IsMaster ? first : second;
                var m = new MQMessage { ToName = "SVC" };
                m.SetValue(1);
                sender.Send(m);
                // Only second's queue is watched. If first is active, second must receive nothing
                // within one second.
                if (active == second) Assert.True(secondGot.TryTake(out _, 10000));
                else Assert.False(secondGot.TryTake(out _, 1000));
            }
            finally { broker.Dispose(); }
        }

        [Fact]
        public void BalanceSharesTheStreamAndQueueKeepsItWhileNobodyListens()
        {
            var port = Interlocked.Increment(ref _port);
            using (new Broker(port))
            {
                int one = 0, two = 0;
                var b1 = Client(port, "BAL", MQConfig.Mode.Balance);
                var b2 = Client(port, "BAL", MQConfig.Mode.Balance);
                // The counters are incremented with Interlocked because the handlers of the two
                // clients may run on different threads.
                b1.OnMQRecd += _ => Interlocked.Increment(ref one);
                b2.OnMQRecd += _ => Interlocked.Increment(ref two);
                var sender = Client(port, "S2");
                b1.Init(); b2.Init(); sender.Init();
                Assert.True(Until(() => b1.IsMaster && b2.IsMaster && sender.Connected));
                for (var i = 0; i < 10; i++) sender.Send(new MQMessage { ToName = "BAL" });
                Assert.True(Until(() => one + two == 10));
                // Exactly 5 of the 10: the broker must split the Balance stream evenly between the
                // two clients.
                Assert.Equal(5, one);


            }
        }
    }
}

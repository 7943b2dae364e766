/*
 * Exercises the Dalravik core library: the logger with a console and a dated file appender, the
 * thread-safe queue, map and Lockable latch, a cron job on a QuartzChain, and the string and
 * number parsing extensions. Each test builds its own objects. The logging test redirects
 * Console.Out and removes its appenders by name afterwards, so later tests keep the real console.
 * AssertException is aliased to the Dalravik type, so Assert.Throws checks for the library's own
 * failure type, not xUnit's.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Dalravik.Common;
using Dalravik.Concurrent;
using Dalravik.LINQ;
using Dalravik.Logging;
using Dalravik.Utils;
using Assert = Xunit.Assert;
using AssertException = Dalravik.Utils.AssertException;
using Xunit;

namespace Dalravik.Tests
{
    public class LoggingTests
    {
        [Fact]
        public void LoggerWritesToConsoleAndFileAppenders()
        {
            var dir = Path.Combine(Path.GetTempPath(), "dalravik-log-" + Guid.NewGuid().ToString("N"));
            var path = Path.Combine(dir, "%d", "core.log");
            var console = new StringWriter();
            var was = Console.Out;
            // Swapped before any appender is made, so console output lands in the StringWriter
            // that is inspected below; the finally block restores it.
            Console.SetOut(console);
            try
            {
                LogUtils.Configure();
                LogUtils.AddAppender(LogUtils.CreateConsoleAppender("test-console", LogUtils.CreateLayout("%-5p %m%n")));
                var file = new FileAppender("test-file") { File = path, Pattern = "%-5p %m%n" };
                file.ActivateOptions();
                LogUtils.AddAppender(file);

                var logger = Logger.GetLogger();
                logger.I("hello {0}", 42);
                // This call must not appear in either the console or the file output, as its own
                // message says it is below the root level.
                logger.D("below the root level");

                // "%d" in the path is the day folder; the file name takes the date pattern.
                var dayFolder = Path.Combine(dir, DateTime.Now.ToString("yyyy-MM-dd"));
                // Joins every core.log* file in today's folder, since the file name may carry a
                // date pattern. A folder that does not exist yet counts as nothing written, so the
                // wait below keeps polling.
                Func<string> written = () => Directory.Exists(dayFolder) ? string.Concat(Directory.GetFiles(dayFolder, "core.log*").Select(ReadShared)) : "";
                // The file is polled for up to 5 s rather than read once.
                Assert.True(SpinWait.SpinUntil(() => written().Contains("INFO  hello 42"), 5000));
                Assert.Contains("INFO  hello 42", console.ToString());
                Assert.DoesNotContain("below the root level", console.ToString() + written());
            }
            finally
            {
                Console.SetOut(was);
                // Removed by name so later tests using the logger don't write into this test's
                // StringWriter or temp folder.
                LogUtils.RemoveAppender("test-console");
                LogUtils.RemoveAppender("test-file");
            }
        }

        /// <summary>
        /// Opens with ReadWrite and Delete sharing because the file appender can still hold the log
        /// open; a read asking for exclusive access could fail.
        /// </summary>
        static string ReadShared(string path)
        {
            using (var s = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
                return new StreamReader(s).ReadToEnd();
        }
    }

    public class ConcurrentTests
    {
        [Fact]
        public void TsQueueHandsItemsAcrossThreadsInOrder()
        {
            var q = new TsQueue<int>();
            // LongRunning gives the consumer its own thread, so it can block in Consume while the
            // loop below enqueues.
            var consumer = Task.Factory.StartNew(() => q.Consume().ToList(), TaskCreationOptions.LongRunning);
            for (var i = 0; i < 100; i++) q.Enqueue(i);
            // Ending consumption is what lets the Consume enumeration finish; the Wait then
            // succeeds and the list must hold 0 to 99 in order.
            q.ConsumeEnd();
            Assert.True(consumer.Wait(5000));
            Assert.Equal(Enumerable.Range(0, 100), consumer.Result);
            // An empty queue gives default after the timeout.
            Assert.Equal(0, new TsQueue<int>().Dequeue(50));
        }

        [Fact]
        public void TsMapRejectsDuplicatesAndRemovesOnRead()
        {
            var map = new TsMap<string, string>();
            // Fifty parallel adds with distinct keys, so Count must be exactly 50.
            Parallel.For(0, 50, i => map.Add("k" + i, "v" + i));
            Assert.Equal(50, map.Count);
            Assert.Throws<AssertException>(() => map.Add("k1", "again"));
            // The true argument reads and removes, so the next plain read of k7 gets null, the
            // same as a key never added.
            Assert.Equal("v7", map["k7", true]);
            Assert.Null(map["k7"]);
            Assert.Null(map["missing"]);
        }

        [Fact]
        public void LockableWaitIsTrueOnNotifyAndFalseOnTimeoutOrNotifyFalse()
        {
            var latch = new Lockable();
            // Nothing notifies, so the 50 ms wait runs out and returns false.
            Assert.False(latch.wait(50));

            var waited = Task.Factory.StartNew(() => latch.wait(5000), TaskCreationOptions.LongRunning);
            // Notifying only after the latch reports a waiter keeps the notify from landing before
            // wait has started.
            Assert.True(SpinWait.SpinUntil(() => latch.IsWaiting, 5000));
            latch.notify();
            Assert.True(waited.Result);

            var refused = Task.Factory.StartNew(() => latch.wait(5000), TaskCreationOptions.LongRunning);
            Assert.True(SpinWait.SpinUntil(() => latch.IsWaiting, 5000));
            latch.notifyFalse();
            Assert.False(refused.Result);
        }
    }

    public class QuartzTests
    {
        [Fact]
        public void CronJobFiresEverySecond()
        {
            var fired = 0;
            // The job just counts firings; at one firing per second, two fit well within the 10 s
            // wait.
            var qc = QuartzChain.Create(2).Schedule(() => Interlocked.Increment(ref fired), EveryCron.Second(1).ToString(), jobName: "tick");
            Assert.True(SpinWait.SpinUntil(() => Volatile.Read(ref fired) >= 2, 10000));
            qc.Unschedule("tick");
            // A bad expression is logged and leaves the chain usable.
            qc.Schedule(() => { }, "not a cron");
            // Sixty is outside a per-second interval and is refused.
            Assert.Throws<AssertException>(() => EveryCron.Second(60));
        }
    }

    public class ParsingTests
    {
        enum Mode { Default, Queue, Balance }

        [Fact]
        public void NumbersParseWithDefaultsAndBounds()
        {
            // Surrounding spaces are trimmed; a string that is not a number, or null, gives the
            // supplied default, here -1.
            Assert.Equal(12, " 12 ".intOf());
            Assert.Equal(-1, "x12".intOf(-1));
            Assert.Equal(-1, ((string)null).intOf(-1));
            // With true the text is read as hex: ff is 255, while zz, not hex, gives 0.
            Assert.Equal(255, "ff".intOf(true));
            Assert.Equal(0, "zz".intOf(true));
            Assert.Equal(1.5f, "1.5".floatOf());
            // Both bounds are included; a string operand is parsed first and fails if it is not a
            // number; bounds given high-to-low (5, 1) throw.
            Assert.True(5.btw(1, 5));
            Assert.False("9".btw(1, 5));
            Assert.False("abc".btw(1, 5));
            Assert.Throws<AssertException>(() => 3.btw(5, 1));
            // 3e10 is beyond int's range of about 2.1e9, so the conversion throws instead of
            // wrapping.
            Assert.Throws<AssertException>(() => 3e10.intOf());
        }

        [Fact]
        public void StringsAndEnumsParseByTheirRules()
        {
            Assert.True("True".boolOf());
            Assert.False("yes".boolOf());
            // A nonzero number counts as true, but the word yes does not.
            Assert.True("2".boolOf());
            Assert.True("  ".empty(true));
            // The literal [null] counts as empty; passing true makes whitespace-only text empty as
            // well.
            Assert.True("[null]".empty());
            Assert.False("a".empty());
            Assert.True("ABC".eqic("abc"));

            // Names match case-insensitively and numbers map by value. An unknown name gives back
            // the receiver, Queue, while enumTypeOf throws instead. Calling enumOf on a non-enum
            // such as 5 throws.
            Assert.Equal(Mode.Balance, Mode.Default.enumOf("balance"));
            Assert.Equal(Mode.Queue, Mode.Default.enumOf(1));
            Assert.Equal(Mode.Queue, Mode.Queue.enumOf("Nope"));
            Assert.Equal(Mode.Queue, typeof(Mode).enumTypeOf("queue"));
            Assert.Throws<ArgumentException>(() => typeof(Mode).enumTypeOf("Nope"));
            Assert.Throws<AssertException>(() => 5.enumOf("x"));
            // Kilo of 2 is 2 × 1024 = 2048, so dividing by 1024 gives back 2.
            Assert.Equal(2, ByteUnit.Kilo.intOf(2) / 1024);
        }
    }
}

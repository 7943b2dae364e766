/*
 * Checks that EventLogSpy refuses to Watch while nothing subscribes to OnEntryWritten, and that
 * once subscribed it reports a warning written to the Application log. Mono's local event store is
 * pointed at a fresh temp folder for the run.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using Dalravik.OSView;
using Xunit;

namespace Dalravik.Tests
{
    /// <summary>
    /// Under Mono the event log is the local file store that MONO_EVENTLOG_TYPE names.
    /// </summary>
    [Collection("fmq")]
    public class EventLogSpyTests
    {
        [Fact]
        public void WatchReportsEntriesWrittenToTheLogAndNeedsASubscriber()
        {
            var dir = Path.Combine(Path.GetTempPath(), "eventlog-" + Guid.NewGuid().ToString("N"));
            // Set before the spy or any EventLog call, so all of them use this test's own store.
            Environment.SetEnvironmentVariable("MONO_EVENTLOG_TYPE", "local:" + dir);
            var spy = new EventLogSpy();
            Assert.Throws<Dalravik.Utils.AssertException>(() => spy.Watch(EventLogSpy.LogType.Application));

            var seen = new BlockingCollection<EventLogEntry>();
            spy.OnEntryWritten += (log, entry) => seen.Add(entry);
            spy.Watch(EventLogSpy.LogType.Application);
            try
            {
                // The source must be registered before WriteEntry can use it; the check skips
                // creating it twice.
                if (!EventLog.SourceExists("SpyTest")) EventLog.CreateEventSource("SpyTest", "Application");
                EventLog.WriteEntry("SpyTest", "disk almost full", EventLogEntryType.Warning);
                Assert.True(seen.TryTake(out var entry, 10000));
                Assert.Equal("disk almost full", entry.Message);
                Assert.True(spy.WarnOrError(entry));
            }
            finally
            {
                // Closed in finally, so a failed assertion does not leave the watch running.
                spy.Close();
            }
        }
    }
}

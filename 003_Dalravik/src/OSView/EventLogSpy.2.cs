/*
 * Watches Windows event logs chosen by LogType and forwards every new entry to one event. Watch
 * creates one EventLog per log name, attaches a handler and turns on event raising. The handler
 * passes the sending log and the entry to OnEntryWritten through DlgUtils.Invoke. Close closes and
 * forgets all watched logs. WarnOrError gives a simple filter for entries.
 */
using Dalravik.Utils;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;

namespace Dalravik.OSView {

    [Serializable]
    public class EventLogSpy {

        public enum LogType {
            Application,
            System,
            Security,
            Setup
        }

        private readonly List<EventLog> logs = new List<EventLog>();

        public event Action<EventLog, EventLogEntry> OnEntryWritten;

        public void Watch(EventLogSpy.LogType logType) { 
            // A subscriber is needed before Watch, or this assertion fails.
            Assert.NotNull(OnEntryWritten, "OnEventWritten event not set");

            //  Watch system event log
            if (!logs.Select(x => x.Log)
                    .Contains(logType.ToString())) {
                var log = new EventLog { Log = logType.ToString() };
                log.EntryWritten += app_EntryWritten;
                log.EnableRaisingEvents = true;
                logs.Add(log);
            }
        }

        public void Close() {
            // The list is cleared after closing, so Watch can add the same logs again.
            logs.ForEach(x => x.Close());
            logs.Clear();
        }

        private void app_EntryWritten(object sender, EntryWrittenEventArgs e) {
            DlgUtils.Invoke(OnEntryWritten, sender as EventLog, e.Entry);
        }

        public bool WarnOrError(EventLogEntry entry) {
            // True only for Error and Warning entries. Information and audit entries return false.
            return entry.EntryType.Equals(EventLogEntryType.Error) || entry.EntryType.Equals(EventLogEntryType.Warning);
        }
    }
}

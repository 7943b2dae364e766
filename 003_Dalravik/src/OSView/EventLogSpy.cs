/*
 * Watches Windows event logs and forwards each newly written entry to OnEntryWritten subscribers.
 * Watch attaches a handler to an EventLog for the chosen log type and turns on event raising, and
 * the handler relays the sending log and its entry through DlgUtils.Invoke. Subscribers must be
 * attached before calling Watch.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using Dalravik.Utils;

namespace Dalravik.OSView
{
     [Serializable]
    public class EventLogSpy
    {
         readonly List<EventLog> logs = new List<EventLog>();
         
         public event Action<EventLog, EventLogEntry> OnEntryWritten;

         public void Watch(LogType logType)
         {
             Assert.NotNull(OnEntryWritten, "OnEventWritten event not set");
             
             // Each log name is watched at most once, so repeating Watch for the same type
             // attaches no second handler and causes no duplicate notifications.
             if (!logs.Select(x => x.Log).Contains(logType.ToString()))
             {
                 var eventLog = new EventLog() { Log = logType.ToString() };
                 eventLog.EntryWritten += app_EntryWritten;
                 eventLog.EnableRaisingEvents = true;
                 logs.Add(eventLog);
             }
         }

        public void Close()
        {
            logs.ForEach(x => x.Close());
            // Emptying the list after closing lets a later Watch call open the same logs again.
            logs.Clear(); 
        }

        private void app_EntryWritten(object sender, EntryWrittenEventArgs e)
         {
             DlgUtils.Invoke(OnEntryWritten, sender as EventLog, e.Entry);
         }

         public bool WarnOrError(EventLogEntry entry)
         {
             return entry.EntryType.Equals(EventLogEntryType.Error) || entry.EntryType.Equals(EventLogEntryType.Warning);
         }

         public enum LogType
         {
             Application,
             System,
             Security,
             Setup
         }
    }
}

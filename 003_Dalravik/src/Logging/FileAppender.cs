/*
 * A rolling log4net file appender that rolls by date. It can place each day's file in a yyyy-MM-dd
 * folder when the path holds "%d", and substitutes the process id for "%pid". ActivateOptions
 * fixes the paths once, optionally starts a background thread that drains queued events into the
 * base appender, and starts a timer that deletes files older than BackupDays. OpenFile rebuilds
 * the path from the unexpanded path on every reopen, so a date roll lands in the new day folder.
 * ActivateOptions must therefore run before any file is opened.
 */
using System;
using log4net;
using System.Linq;
using log4net.Appender;
using System.IO;
using Dalravik.LINQ;
using Dalravik.Common;
using Dalravik.Concurrent;
using log4net.Core;
using log4net.Layout;

namespace Dalravik.Logging
{
    /// <summary>
    /// folderMakeDay than yyyy-MM-dd Day-Folder is making dayly if usig %d in the above RollingFileAppender.File property 
    /// ActivateOptions first must
    /// </summary>
    public class FileAppender : RollingFileAppender
    {
        private const string FOLDER_DAY_PROP = "%d"; // for making folder dayly
        private string RootFolder { get; set; } // base folder
        private string FileNameOnly { get; set; } // for cleaning backup-day
        private string OrgFile { get; set; } // raw-org-path before Open
        private readonly AtomicBool activated = AtomicBool.Create();
        public bool Async { get; set; } = true;
        public int BackupDays { get; set; } = 10;
        public string Pattern { set => Layout = new PatternLayout(value); }
        private readonly TsQueue<LoggingEvent> _qLog = new TsQueue<LoggingEvent>(Int32.MaxValue);
        /// <summary>
        /// Defaults give one file per day named like "&lt;app&gt;-0314.log", stored in a LOG folder
        /// at the root of the drive holding the application directory.
        /// </summary>
        public FileAppender()
        {
            RollingStyle =RollingMode.Date;
            DatePattern = "-MMdd'.log'";
            Layout = Logger.DefaultLayout;
            var rootDiskDrive = Path.GetPathRoot(AppDomain.CurrentDomain.BaseDirectory);
            var assm = Path.GetFileNameWithoutExtension(AppDomain.CurrentDomain.FriendlyName);
            File = $"{rootDiskDrive}LOG\\{assm}.log";
        }

        public FileAppender(string appenderName) : this()
        {
            Name = appenderName;
        }

        /// <summary>
        /// Worked example: File "D:\LOG\%d\app.log" keeps that raw form in OrgFile and sets
        /// FileNameOnly to "app.log". RootFolder becomes "D:\LOG", which cleanup scans. The active
        /// File becomes "D:\LOG\&lt;today yyyy-MM-dd&gt;\app.log". The asynchronous consumer starts
        /// before base.ActivateOptions opens the file.
        /// </summary>
        public override void ActivateOptions()
        {
            if (activated.TrySetTrue) // no double ActivateOption
            {
                File = log4net.Util.SystemInfo.ConvertToFullPath(File);
                File = this.File.Replace("%pid", System.Diagnostics.Process.GetCurrentProcess().Id.ToString());
                OrgFile = File;
                if (IsFolderMakeDay) StaticLogFileName = false; // dynamic day-folder if has '%d'
                FileNameOnly = Path.GetFileName(File);
                RootFolder = Path.GetDirectoryName(this.File.Replace(FOLDER_DAY_PROP, string.Empty)); //path without '%d'
                File = this.File.Replace(FOLDER_DAY_PROP, DateFolder); // yyyy-MM-dd
                if (Async) ThreadContext.Default.start(DeqAppend);
                base.ActivateOptions();
                SingleTimer.Create(CleanOldFiles).RepeatMin10();
            }
        }
        /// <summary>
        /// Runs on the background thread started in ActivateOptions and appends queued events in
        /// order. A failing event is dropped without stopping the loop. Once Consume finishes, the
        /// file is closed on this thread.
        /// </summary>
        private void DeqAppend()
        {
            foreach (var le in _qLog.Consume())
            {
                try
                {
                    base.Append(le);
                }
                catch (Exception) { }
            }
            SafeClose();
        }
        /// <summary>
        /// In async mode the message, thread name and exception text are fixed before queuing, so
        /// they are captured on the caller's thread and not read later on the consumer thread.
        /// </summary>
        protected override void Append(LoggingEvent loggingEvent)
        {
            if (Async)
            {
                loggingEvent.Fix = FixFlags.Message | FixFlags.ThreadName | FixFlags.Exception;
                _qLog.Enqueue(loggingEvent);
                return;
            }
            base.Append(loggingEvent);
        }
        // replaced File Location if Day-Reflesh
        protected override void OpenFile(string fileName, bool append)
        {
            var exFile = OrgFile.Replace(FOLDER_DAY_PROP, DateFolder); // replace to yyyy-MM-dd
            this.File = exFile;
            base.OpenFile(exFile, append);
        }
        protected override void AdjustFileBeforeAppend()
        {
            base.AdjustFileBeforeAppend(); // not have a twise logging (esp.'context job')
        }
        /// <summary>
        /// In async mode closing only ends consumption. DeqAppend then finishes the queue and
        /// closes the file itself, so closing happens after pending events are written.
        /// </summary>
        protected override void OnClose()
        {
            if (Async)
            {
                // It wants to keep waiting on this condition...
                // outer call returned => async call break up,it is risky
                // use referenced hold object
                _qLog.ConsumeEnd();
                return;
            }
            SafeClose();
        }
        void SafeClose()
        {
            try
            {
                base.OnClose();
            }
            catch (Exception) { }
        }
        private bool IsFolderMakeDay => OrgFile?.Contains(FOLDER_DAY_PROP) ?? false;
        private string DateFolder => DateTime.Now.ToString("yyyy-MM-dd");
        /// <summary>
        /// With BackupDays 10, the cutoff is 00:01 ten days before today. Files matching "app.log*"
        /// that were last written before it are tried oldest first. FirstOrDefault stops at the
        /// first file whose deleteEx returns true, so each run deletes at most one file.
        /// </summary>
        private void CleanOldFiles()
        {
            var backup = DateTime.Now.Date.AddDays(-BackupDays).AddMinutes(1); // at midnight need last-minute
            new DirectoryInfo(RootFolder).getFilesEx(FileNameOnly + "*", IsFolderMakeDay)
                .Where(x => x.LastWriteTime < backup)
                .OrderBy(x => x.LastWriteTime)
                .FirstOrDefault(x => x.deleteEx());
            // Only empty day folders are removed, and only if last written before the same cutoff.
            if (IsFolderMakeDay)
            {
                foreach (var sdir in new DirectoryInfo(RootFolder).getSubDirsEx(false)) // only first level
                {
                    if (sdir.LastWriteTime < backup 
                        && sdir.GetFiles().empty() 
                        && sdir.GetDirectories().empty())
                    {
                        sdir.deleteEx();
                    }
                }
            }
        }
    }
}

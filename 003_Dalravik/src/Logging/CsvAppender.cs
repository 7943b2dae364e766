/*
 * Sets up a CSV file appender that rolls to a new file each day. The constructor fills in
 * defaults. ActivateOptions copies Header and LogPattern into the PatternLayout before the base
 * activation runs. WriteHeader writes the header only while the current file is still almost
 * empty.
 */
using System.IO;

using Dalravik.LINQ;

namespace Dalravik.Logging
{
    public class CsvAppender : FileAppender
    {
        public string Header { get; set; }

        public string LogPattern { get; set; }

        public CsvAppender()
        {
            File = "CSV";
            Name = "CsvAppender";
            DatePattern = "-yyyyMMdd.'csv'";
            BackupDays = 30;
            LogPattern = "%m%n";
            StaticLogFileName = false;
            RollingStyle = RollingMode.Date;
            AppendToFile = true;
        }

        public override void ActivateOptions()
        {
            var layout = Layout as log4net.Layout.PatternLayout;

            // A header that StringExt.empty reports as empty is skipped. Otherwise a newline is
            // added so the first record starts on its own line.
            if (!StringExt.empty(Header, true)) layout.Header = Header + System.Environment.NewLine;

            layout.ConversionPattern = LogPattern;

            layout.ActivateOptions(); // must activate when set

            // should be last, it initializes the locking model and the file name
            base.ActivateOptions();
        }

        protected override void WriteHeader()
        {
            // if date split, for rolling
            var info = new FileInfo(File);
            // A file under 5 bytes counts as new, so reopening a day's file in append mode does
            // not put a second header row mid-file.
            if (info.Length < 5)
            {
                base.WriteHeader();
            } 
        }
    }
}

/*
 * Holds logging setup: it loads the log4net configuration from an XML file and switches on the
 * Logger's unhandled-exception hooks for WinForms or for crashes.
 */
using log4net.Config;
using System.ComponentModel;
using System.IO;
using Dalravik.Logging;

namespace Dalravik
{
    public static class LogContext
    {
        public static _Settings Settings { get; } = new _Settings();

        [EditorBrowsable(EditorBrowsableState.Never)]
        public sealed class _Settings
        {
            public void Configure(string xmlFile)
            {
                // A relative path is resolved against the process's current directory.
                XmlConfigurator.Configure(new FileInfo(xmlFile));
            }
            public void UnhandledExWinForms()
            {
                Logger.UnhandledExWinForms();
            }
            public void UnhandledExCrash()
            {
                Logger.UnhandledExCrash();
            }
        }
    }
}

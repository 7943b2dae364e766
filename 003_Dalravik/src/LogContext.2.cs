/*
 * Exposes logging setup through the singleton LogContext.Settings, which loads a log4net XML
 * configuration file and forwards to the Logger hooks for unhandled exceptions.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows.Forms;
using Newtonsoft.Json;
using log4net.Config;
using Dalravik.LINQ;
using System.IO;

namespace Dalravik
{
    public static class LogContext
    {
        /// <summary>Logging Settings.</summary>
        public static _Settings Settings { get; } = new _Settings();

        [EditorBrowsable(EditorBrowsableState.Never)]
        public sealed class _Settings
        {
            /// <summary>
            /// The path is wrapped in a FileInfo and handed to log4net, which reads its
            /// configuration from that file.
            /// </summary>
            public void Configure(string xmlFile) => XmlConfigurator.Configure(new FileInfo(xmlFile));

            public void UnhandledExWinForms() => Dalravik.Logging.Logger.UnhandledExWinForms();
            public void UnhandledExCrash() => Dalravik.Logging.Logger.UnhandledExCrash();
        }
    }
}

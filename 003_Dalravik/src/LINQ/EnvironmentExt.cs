/*
 * Exposes the host name, read once at type initialization, and CPU usage from Pshell, and maps
 * SpecialPath values to folder paths.
 */
using System;
using System.Net;

namespace Dalravik.LINQ {
    public static class EnvironmentExt {
        private const string PATH_SEPARATOR = "\\";
        public static string HostName { get; } = Dns.GetHostName();
        public static double CpuUsage => Dalravik.OSView.Pshell.CpuUsage;
        /// <summary>
        /// An undefined enum value gives an empty string. Every defined value's path gets a
        /// trailing backslash if it lacks one, so C:\Temp becomes C:\Temp\.
        /// </summary>
        public static string getPath(this SpecialPath source) {

            if (!Enum.IsDefined(typeof(SpecialPath), source)) return string.Empty;

            return source switch {

                SpecialPath.AppExecute => AppDomain.CurrentDomain.BaseDirectory,
                SpecialPath.MyDocuments => Environment.GetFolderPath(Environment.SpecialFolder.Personal),
                SpecialPath.Startup => Environment.GetFolderPath(Environment.SpecialFolder.Startup),
                SpecialPath.Desktop => Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory),
                SpecialPath.System => Environment.GetFolderPath(Environment.SpecialFolder.System),
                SpecialPath.Windows => Environment.GetEnvironmentVariable("windir") ?? string.Empty,
                SpecialPath.TempPath => System.IO.Path.GetTempPath(),
                _ => string.Empty,
            } switch { var path when path.EndsWith(PATH_SEPARATOR) => path,
                       var path                                   => path + PATH_SEPARATOR
            };
        }
    }
}

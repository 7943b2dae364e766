using System;

namespace Dalravik.Utils
{
    public static class AppUtils
    {
        /// <summary>
        /// True when the program runs from a console rather than under the Windows service
        /// controller: a service then runs OnStart itself. Off Windows there is no service
        /// controller, so it is always true there.
        /// </summary>
        public static bool DevSvcMode => Environment.UserInteractive || Environment.OSVersion.Platform == PlatformID.Unix;

        /// <summary>
        /// The program's folder, ending with a directory separator.
        /// </summary>
        public static string BaseDirectory
        {
            get
            {
                var dir = AppDomain.CurrentDomain.BaseDirectory;
                return dir.EndsWith(System.IO.Path.DirectorySeparatorChar.ToString()) ? dir : dir + System.IO.Path.DirectorySeparatorChar;
            }
        }
    }
}

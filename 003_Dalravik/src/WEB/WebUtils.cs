/*
 * Maps a virtual path of the hosting web application to a physical path.
 */
using System;
using System.Web.Hosting;

namespace Dalravik.WEB
{
    public static class WebUtils {
        [Obsolete("Use LINQ getFilePath")]
        public static string GetAbsPath(string virtualPath)
            => HostingEnvironment.MapPath(virtualPath);
    }
}

/*
 * Maps a site-relative virtual path to a physical file path on the server.
 */
using System;
using System.Web;
using System.Web.Hosting;

namespace Dalravik.WEB
{
    public static class WebUtils
    {
        [Obsolete("Use LINQ getFilePath")]
        public static string GetAbsPath(string virtualPath)
        {
            return HostingEnvironment.MapPath(virtualPath);
        }
    }
}

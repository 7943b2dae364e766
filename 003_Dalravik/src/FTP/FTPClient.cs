using System;
using System.Collections.Generic;
using System.IO;
using Dalravik.Common;
using Dalravik.LINQ;
using Dalravik.Logging;
using Dalravik.Utils;
using System.Net;
using System.Net.Cache;
using System.Runtime.CompilerServices;

namespace Dalravik.FTP
{
    [Obsolete("Use Dalravik.Net.SimpleFtp")]
    public class FTPClient
    {
        private const string PATH_SEPARATOR = "/";
        /// <summary>
        /// This is "//"; LoggingRemotePath shows a path that starts with it as is, without a
        /// working-directory request.
        /// </summary>
        private const string PATH_ROOT = PATH_SEPARATOR + PATH_SEPARATOR;

        private static readonly Logger logger = Logger.GetLogger();

        public string User { get; set; }

        public string IpAddress { get; set; }
        public int Port { get; set; }

        public string Password { get; set; }

        public const string ANONYMOUS = "Anonymous";
        /// <summary>
        /// Null until Connect runs; CheckCredential asserts on it.
        /// </summary>
        private ICredentials credentials;

        /// <summary>
        /// Shared by DownloadFile and UploadFile; WebClient allows one operation at a time, and the
        /// Synchronized attribute serialises these calls. UploadFileAsync uses its own WebClient.
        /// </summary>
        private readonly WebClient _webClient = new WebClient();

        /// <summary>
        /// Defaults: anonymous user, empty password, loopback host and FTP port 21.
        /// </summary>
        public FTPClient()
        {
            User = ANONYMOUS;
            Password = string.Empty;
            IpAddress = "127.0.0.1";
            Port = 21;
            // With Proxy null, WebClient skips the system proxy lookup.
            _webClient.Proxy = null; //speed up for requesting be place
            _webClient.CachePolicy = new RequestCachePolicy(RequestCacheLevel.NoCacheNoStore);
        }
        /// <summary>
        /// Applies only to the shared WebClient and, by copy, to UploadFileAsync; the FtpWebRequest
        /// calls do not use it.
        /// </summary>
        public IWebProxy Proxy
        {
            get { return _webClient.Proxy; }
            set { _webClient.Proxy = value; }
        }

        private void CheckCredential()
        {
            credentials.assertNotNull("Need connect");
        }

        /// <summary>
        /// Sends nothing to the server; it only stores credentials, so a change to User or Password
        /// takes effect at the next Connect.
        /// </summary>
        public void Connect()
        {
            if (User.Equals(ANONYMOUS)) logger.I("FTP connect with anonymous user");
            credentials = new NetworkCredential(User, Password);
            _webClient.Credentials = credentials;
        }
        private Uri GetRemoteUri(string fileOrDir)
        {
            return new Uri("ftp://{0}:{1}{2}".format(IpAddress, Port, fileOrDir));
        }

        /// <summary>
        /// Sentinel returned by GetInitDirectory on failure; LoggingRemotePath compares against it.
        /// </summary>
        const string PATH_GET_INIT_DIR_FAIL = "??";

        /// <summary>directory listing을 확인한다</summary>
        public List<string> ListDirectory(string dir)
        {
            CheckCredential();

            // dir is used as given, without AdjustRemotePath, and no exception is caught in this
            // method.
            FtpWebRequest ftpWebRequest = (FtpWebRequest)WebRequest.Create(GetRemoteUri(dir));
            ftpWebRequest.Credentials = credentials;
            ftpWebRequest.Method = WebRequestMethods.Ftp.ListDirectory;

            // Splitting on both CR and LF with empty entries removed turns a CRLF-separated
            // listing into one entry per name.
            string[] lines = new StreamReader(((FtpWebResponse)ftpWebRequest.GetResponse()).GetResponseStream()).ReadToEnd().Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);

            var result = new List<string>();
            foreach (var s in lines)
                if (s.Length >= 1)
                    result.Add(s);
            return result;
        }

        /// <summary>현재 폴더를 반환한다</summary>
        public string GetInitDirectory()
        {
            CheckCredential();
            try
            {
                var req = (FtpWebRequest)WebRequest.Create(GetRemoteUri(PATH_SEPARATOR));
                req.Credentials = credentials;
                req.Method = WebRequestMethods.Ftp.PrintWorkingDirectory;

                //257 "getInitDirectory" -> getInitDirectory
                using (var res = (FtpWebResponse)req.GetResponse())
                    return res.StatusDescription.Substring("\"", "\"");
            }
            catch (Exception e)
            {
                logger.E("FTP GetInitDirectory Fail {0}", e.Message);
                return PATH_GET_INIT_DIR_FAIL;
            }
        }

        public bool ChangeFileName(string curr, string change)
        {
            try
            {
                curr = AdjustRemotePath(curr);
                // This costs an extra working-directory request to the server unless the path
                // starts with "//".
                var remotePath = LoggingRemotePath(curr);
                logger.I("FTP rename ready [{0} > {1}]", remotePath, change);

                var req = (FtpWebRequest)WebRequest.Create(GetRemoteUri(curr));
                req.Credentials = credentials;
                // RenameTo is sent as given, not passed through AdjustRemotePath.
                req.RenameTo = change;
                req.Method = WebRequestMethods.Ftp.Rename;
                req.GetResponse();

                logger.I("FTP rename succeed [{0} > {1}]", remotePath, change);
                return true;
            }
            catch (Exception e)
            {
                logger.I("FTP rename failed [{0} > {1}], {2}", curr, change, e.Message);
                return false;
            }
        }

        public void MakeDirectory(string dir)
        {
            CheckCredential();
            dir = AdjustRemotePath(dir);
            try
            {
                var uri = GetRemoteUri(dir);
                var remotePath = LoggingRemotePath(dir);
                var req = (FtpWebRequest)WebRequest.Create(uri);
                req.Credentials = credentials;
                req.Method = WebRequestMethods.Ftp.MakeDirectory;
                // Reading the response to the end makes the call wait for the server's reply.
                new StreamReader(((FtpWebResponse)req.GetResponse()).GetResponseStream()).ReadToEnd(); //Make a sync reqeust
                logger.I("FTP Make Dir Success {0}", remotePath);
            }
            catch (WebException e)
            {
                // Only a debug log; the caller gets no sign that the directory was not made.
                logger.Dctx("FTP Make Dir [" + dir + "] Fail:" + e.Message);
            }
            catch (Exception e) { logger.E(e); }
        }

        /// <summary>
        /// Synchronized on an instance method locks this object, so DeleteFile, DownloadFile,
        /// UploadFile and UploadFileAsync never overlap on one client.
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        public void DeleteFile(string remote)
        {
            CheckCredential();
            try
            {
                remote = AdjustRemotePath(remote);
                var remotePath = LoggingRemotePath(remote);
                logger.I("FTP Delete Ready {0}", remotePath);

                var uri = GetRemoteUri(remote);
                var req = (FtpWebRequest)WebRequest.Create(uri);
                req.Credentials = credentials;
                req.Method = WebRequestMethods.Ftp.DeleteFile;
                using (var res = (FtpWebResponse)req.GetResponse())
                using (var sr = new StreamReader(res.GetResponseStream()))
                    sr.ReadToEnd();

                logger.I("FTP Delete Success {0}", uri);
            }
            catch (WebException e){ logger.W("FTP Delete File [{0}] Fail:{1}", remote, e.Message); }
            catch (Exception e) { logger.E(e); }
        }

        [MethodImpl(MethodImplOptions.Synchronized)]
        public bool DownloadFile(string remotePath, string localPath)
        {
            CheckCredential();
            try
            {
                remotePath = AdjustRemotePath(remotePath);
                var displayRemote = LoggingRemotePath(remotePath);
                logger.I("FTP Download Ready   [{0} > {1}]", displayRemote, localPath);
                var watch = QuickWatch.StartNew();
                var uri = GetRemoteUri(remotePath);
                // Failures are logged and return false, as in UploadFile.
                _webClient.DownloadFile(uri, localPath);
                logger.I("FTP Download Success [{0} > {1}] {2}", displayRemote, localPath, watch);
                return true;
            }
            catch (Exception e)
            {
                logger.E(e);
                return false;
            }
        }
        [MethodImpl(MethodImplOptions.Synchronized)]
        public bool UploadFile(string remotePath, string localPath)
        {
            CheckCredential();
            try
            {
                remotePath = AdjustRemotePath(remotePath);
                var displayRemote = LoggingRemotePath(remotePath);
                logger.I("FTP Upload Ready   [{0} > {1}]", localPath, displayRemote);
                var watch = QuickWatch.StartNew();
                var uri = GetRemoteUri(remotePath);
                _webClient.UploadFile(uri, localPath);
                logger.I("FTP Upload Success [{0} > {1}] {2}", localPath, displayRemote, watch);
                return true;
            }
            catch (Exception e)
            {
                logger.E(e);
                return false;
            }
        }

        /// <summary>
        /// "a.txt" becomes "/a.txt"; "/a.txt" and "//a.txt" are left unchanged.
        /// </summary>
        private string AdjustRemotePath(string s)
        {
            if (!s.StartsWith(PATH_SEPARATOR)) s = PATH_SEPARATOR + s;
            return s;
        }

        private string LoggingRemotePath(string remote)
        {
            string displayRemote = remote;
            if (!remote.StartsWith(PATH_ROOT))
            {
                var fullpath = GetInitDirectory();
                if (!fullpath.Equals(PATH_GET_INIT_DIR_FAIL))
                    displayRemote = fullpath + remote;
            }
            return "ftp://{0}:{1}{2}".format(IpAddress, Port, displayRemote);
        }

        [MethodImpl(MethodImplOptions.Synchronized)]
        public void UploadFileAsync(string remotePath, string localPath)
        {
            CheckCredential();
            try
            {
                remotePath = AdjustRemotePath(remotePath);
                var displayRemote = LoggingRemotePath(remotePath);
                var uri = GetRemoteUri(remotePath);
                // A separate WebClient lets the upload run while the shared one stays free; proxy,
                // credentials and cache policy are copied from it.
                var client = new WebClient { Proxy = _webClient.Proxy, Credentials = credentials, CachePolicy = _webClient.CachePolicy };
                // Disposes the client when the transfer finishes; errors in the transfer itself
                // are not caught here, only those raised while starting it.
                client.UploadFileCompleted += (s, e) => client.Dispose();
                client.UploadFileAsync(uri, localPath);
                logger.I("FTP Upload FileAsync Request {0} > {1}", localPath, displayRemote);
            }
            catch (Exception e) { logger.E(e); }
        }
        public override string ToString()
        {
            // The password is replaced by *** so it never reaches the log.
            return "FTPClient '{0}/{1}' '{2}:{3}'".format(IpAddress, Port, User, "***");
        }
    }
}

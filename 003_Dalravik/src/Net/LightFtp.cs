using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Cache;
using System.IO;
using Dalravik.LINQ;
using Dalravik.Common;
using Dalravik.Logging;
using Dalravik.Utils;
using System.Runtime.CompilerServices;

namespace Dalravik.Net
{
    public class LightFtp
    {
        const string PATH_SEPARATOR = "/";
        /// <summary>
        /// A path starting with this is treated by LoggingRemotePath as already absolute, so no
        /// working directory is prefixed.
        /// </summary>
        const string PATH_ROOT = "//";
        /// <summary>
        /// Sentinel that GetInitDirectory returns on failure; LoggingRemotePath compares against it
        /// to skip the prefix.
        /// </summary>
        const string PATH_GET_INIT_DIR_FAIL = "??";
        static readonly Logger logger = Logger.GetLogger();
        public const string ANONYMOUS = "Anonymous";

        public string User { get; set; }
        public string IpAddress { get; set; }
        public int Port { get; set; }
        public string Password { get; set; }

        /// <summary>
        /// Stays null until Connect runs; CheckCredential guards on it.
        /// </summary>
        ICredentials credentials;
        /// <summary>
        /// Used by DownloadFile and UploadFile. UploadFileAsync copies its Proxy and CachePolicy
        /// into a fresh client.
        /// </summary>
        private readonly WebClient _webClient = new WebClient();

        public LightFtp()
        {
            User = ANONYMOUS;
            Password = string.Empty;
            IpAddress = "127.0.0.1";
            Port = 21;
            // A null proxy makes requests go straight to the server. The no-cache policy makes
            // each download fetch the server's current bytes, not a cached copy.
            _webClient.Proxy = null;
            _webClient.CachePolicy = new RequestCachePolicy(RequestCacheLevel.NoCacheNoStore);
        }

        public IWebProxy Proxy { get { return _webClient.Proxy; } set { _webClient.Proxy = value; } }
        /// <summary>
        /// Called by the operations that need credentials; credentials is only ever set by Connect.
        /// </summary>
        private void CheckCredential()
        {
            credentials.assertNotNull("Need connect");
        }

        public void Connect()
        {
            // Anonymous is only logged here. The credential is still built from User and Password,
            // so the default login is the ANONYMOUS name with an empty password.
            if (User.Equals(ANONYMOUS))
                logger.I("FTP connect with anonymous user");

            credentials = new NetworkCredential(User, Password);
            _webClient.Credentials = credentials;
        }

        private Uri GetRemoteUri(string fileOrDir)
        {
            return new Uri("ftp://{0}:{1}{2}".format(IpAddress, Port, fileOrDir));
        }

        public List<string> ListDirectory(string dir)
        {
            CheckCredential();

            var r = (FtpWebRequest)WebRequest.Create(GetRemoteUri(dir));
            r.Credentials = credentials;
            r.Method = WebRequestMethods.Ftp.ListDirectory;
            using (FtpWebResponse response = (FtpWebResponse)r.GetResponse())
            {
                using (StreamReader reader = new StreamReader(response.GetResponseStream()))
                {
                    string res = reader.ReadToEnd();
                    // Each character of Environment.NewLine is a separator, so a "\r\n" pair
                    // splits twice. RemoveEmptyEntries drops the empty piece between the two
                    // characters.
                    var str = res.Split(Environment.NewLine.ToCharArray(), StringSplitOptions.RemoveEmptyEntries);
                    List<string> results = new List<string>();
                    foreach (string line in str)
                    {
                        if (line.Length < 1)
                        {
                            continue;
                        }
                        results.Add(line);
                    }
                    return results;
                }
            }
        }

        public string GetInitDirectory()
        {
            CheckCredential();

            try
            {
                var r = (FtpWebRequest)WebRequest.Create(GetRemoteUri(PATH_SEPARATOR));
                r.Credentials = credentials;
                // The PWD reply is expected to hold the directory in double quotes, and the text
                // between the first pair of quotes is what gets returned.
                r.Method = WebRequestMethods.Ftp.PrintWorkingDirectory;
                using (FtpWebResponse response = (FtpWebResponse)r.GetResponse())
                {
                    string desc = response.StatusDescription;
                    return StringUtils.Substring(desc, "\"", "\"");
                }
            }
            catch (Exception e)
            {
                logger.E("FTP GetInitDirectory Fail {0}", e.Message);
                return PATH_GET_INIT_DIR_FAIL;
            }
        }

        /// <summary>
        /// Returns true on success. Any failure, including a null path, is logged at info level and
        /// returns false. The new name goes to RenameTo without AdjustRemotePath.
        /// </summary>
        public bool ChangeFileName(string curr, string change)
        {
            try
            {
                curr = AdjustRemotePath(curr);
                var logCurr = LoggingRemotePath(curr);
                logger.I("FTP rename ready [{0} > {1}]", logCurr, change);

                var r = (FtpWebRequest)WebRequest.Create(GetRemoteUri(curr));
                r.Credentials = credentials;
                r.RenameTo = change;
                r.Method = WebRequestMethods.Ftp.Rename;
                r.GetResponse();
                logger.I("FTP rename succeed [{0} > {1}]", logCurr, change);
                return true;
            }
            catch (Exception e) { logger.I("FTP rename failed [{0} > {1}], {2}", curr, change, e.Message); return false; }
        }

        public void MakeDirectory(string dir)
        {
            CheckCredential();
            // This runs outside the try, so a null dir throws here; errors from the request itself
            // are only logged.
            dir = AdjustRemotePath(dir);
            try
            {
                var s = GetRemoteUri(dir);
                string logCurr = LoggingRemotePath(dir);

                var r = (FtpWebRequest)WebRequest.Create(s);
                r.Credentials = credentials;
                r.Method = WebRequestMethods.Ftp.MakeDirectory;
                FtpWebResponse response = (FtpWebResponse)r.GetResponse();
                StreamReader sr = new StreamReader(response.GetResponseStream());
                sr.ReadToEnd();
                logger.I("FTP Make Dir Success {0}", logCurr);
            }
            catch (WebException fe) { logger.D("FTP Make Dir [{0}] Fail:{1}", dir, fe.Message); }
            catch (Exception e) { logger.E(e); }
        }

        /// <summary>
        /// Synchronized takes a lock on this instance, so deletes and transfers on one LightFtp run
        /// one at a time.
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        public void DeleteFile(string remote)
        {
            CheckCredential();

            try
            {
                remote = AdjustRemotePath(remote);
                var logCurr = LoggingRemotePath(remote);
                logger.I("FTP Delete Ready {0}", logCurr);

                var remoteUri = GetRemoteUri(remote);
                var r = (FtpWebRequest)WebRequest.Create(remoteUri);
                r.Credentials = credentials;
                r.Method = WebRequestMethods.Ftp.DeleteFile;
                using (FtpWebResponse response = (FtpWebResponse)r.GetResponse())
                using (StreamReader sr = new StreamReader(response.GetResponseStream()))
                    sr.ReadToEnd();
                logger.I("FTP Delete Success {0}", remoteUri);
            }
            catch (WebException fe) { logger.W("FTP Delete File [{0}] Fail:{1}", remote, fe.Message); }
            catch (Exception e) { logger.E(e); }
        }

        /// <summary>
        /// A missing Connect throws from CheckCredential, outside the try. Any transfer failure is
        /// logged and returns false.
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        public bool DownloadFile(string remotePath, string localPath)
        {
            CheckCredential();

            try
            {
                remotePath = AdjustRemotePath(remotePath);
                var logCurr = LoggingRemotePath(remotePath);
                logger.I("FTP Download Ready   [{0} > {1}]", logCurr, localPath);
                // The watch is printed in the success line to show how long the transfer took.
                QuickWatch w = QuickWatch.StartNew();
                var remoteUri = GetRemoteUri(remotePath);
                _webClient.DownloadFile(remoteUri, localPath);
                logger.I("FTP Download Success [{0} > {1}] {2}", logCurr, localPath, w);
                return true;
            }
            catch (Exception e) { logger.E(e); return false; }
        }

        [MethodImpl(MethodImplOptions.Synchronized)]
        public bool UploadFile(string remotePath, string localPath)
        {
            CheckCredential();

            try
            {
                remotePath = AdjustRemotePath(remotePath);
                var logCurr = LoggingRemotePath(remotePath);
                logger.I("FTP Upload Ready   [{0} > {1}]", localPath, logCurr);
                QuickWatch w = QuickWatch.StartNew();
                var remoteUri = GetRemoteUri(remotePath);
                _webClient.UploadFile(remoteUri, localPath);
                logger.I("FTP Upload Success [{0} > {1}] {2}", localPath, logCurr, w);
                return true;
            }
            catch (Exception e) { logger.E(e); return false; }
        }

        /// <summary>
        /// "data/a.csv" becomes "/data/a.csv"; "/data/a.csv" is returned unchanged.
        /// </summary>
        private string AdjustRemotePath(string path)
        {
            return path.StartsWith(PATH_SEPARATOR) ? path : PATH_SEPARATOR + path;
        }

        private string LoggingRemotePath(string remote)
        {
            string xpath = remote;
            bool isFullPath = remote.StartsWith(PATH_ROOT);
            if (!isFullPath)
            {
                string initDir = GetInitDirectory();
                if (!initDir.Equals(PATH_GET_INIT_DIR_FAIL))
                {
                    xpath = initDir + remote;
                }
            }
            return "ftp://{0}:{1}{2}".format(IpAddress, Port, xpath);
        }

        /// <summary>
        /// Returns once the upload has started, on a WebClient of its own, so later transfers are
        /// not refused while it runs; completion and errors are not observed here.
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        public void UploadFileAsync(string remotePath, string localPath)
        {
            CheckCredential();

            try
            {
                remotePath = AdjustRemotePath(remotePath);
                var logdir = LoggingRemotePath(remotePath);
                var remoteUri = GetRemoteUri(remotePath);
                // Each call gets a new client carrying the shared client's proxy, cache policy and
                // the current credential.
                var client = new WebClient { Proxy = _webClient.Proxy, Credentials = credentials, CachePolicy = _webClient.CachePolicy };
                // The client disposes itself when the upload completes.
                client.UploadFileCompleted += (s, e) => client.Dispose();
                client.UploadFileAsync(remoteUri, localPath);
                logger.I("FTP Upload FileAsync Request {0} > {1}", localPath, logdir);
            }
            catch (Exception e) { logger.E(e); }
        }

        public override string ToString()
        {
            // The password is masked; only address, port and user appear.
            return string.Format("FTPClient '{0}/{1}' '{2}:***'", IpAddress, Port, User);
        }
    }
}

/*
 * Static wrappers over System.IO for listing, deleting, creating and testing files and folders. A
 * missing folder yields an empty array and a failed delete yields false, rather than an exception.
 * MakeKey writes a license file next to the executable when none exists.
 */
using Dalravik;
using Dalravik.LINQ;
using Dalravik.Logging;
using Dalravik.Utils;
using System;
using System.IO;
using System.Linq;

namespace Dalravik.FileSystem
{
    /// <summary>
    /// Component : FileUtils
    ///   Purpose : file and folder operators
    /// </summary>
    public static class FileUtils
    {
        // Log4Net wrapper
        private static readonly Logger logger = Logger.GetLogger();

        /// <summary>
        /// A missing folder returns an empty array instead of letting Directory.GetFiles throw.
        /// includeSubFolder switches the search to AllDirectories.
        /// </summary>
        public static String[] GetFiles(String folder, String pattern, bool includeSubFolder)
        {
            if (!Directory.Exists(folder))
                return new String[0];

            SearchOption seaOpt = includeSubFolder ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly;

            return Directory.GetFiles(folder, pattern, seaOpt);
        }

        public static FileInfo[] GetFileInfos(String folder, String pattern, bool includeSubFolder)
        {
            if (!Directory.Exists(folder))
                return new FileInfo[0];

            DirectoryInfo dir = new DirectoryInfo(folder);
            SearchOption seaOpt = includeSubFolder ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly;

            return dir.GetFiles(pattern, seaOpt);
        }

        /// <summary>
        /// Returns true when the file is deleted or was never there. Any exception is logged and
        /// reported as false.
        /// </summary>
        public static bool DeleteFileIfExist(String path)
        {
            try
            {
                if (File.Exists(path))
                {
                    File.Delete(path);
                    return true;
                }

                return true;
            }
            catch (Exception e)
            {
                logger.E(e);
                return false;
            }
        }

        public static String ChgExtension(String path, String extension)
        {
            return Path.ChangeExtension(path, extension);
        }

        public static String GetFolderName(String path)
        {
            return Path.GetDirectoryName(path);
        }

        public static String[] GetFolders(String rootFolder, bool includeSubFolder)
        {
            if (!Directory.Exists(rootFolder))
                return new String[0];

            SearchOption seaOpt = includeSubFolder ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly;
            return Directory.GetDirectories(rootFolder, "*", seaOpt);
        }

        /// <summary>
        /// When file is true, the path names a file and its parent directory is created. A bare
        /// file name has no directory part, so nothing is created.
        /// </summary>
        public static void CreateFolder(String path, bool file = false)
        {
            String folder = file ? GetFolderName(path) : path;
            // An empty folder value or an existing folder is left alone.
            if (folder.empty() || Directory.Exists(folder))
                return;

            Directory.CreateDirectory(folder);
        }

        public static String GetExtension(String path)
        {
            return Path.GetExtension(path);
        }

        public static String GetFileName(String path)
        {
            return Path.GetFileName(path);
        }

        public static String GetFileNameWithoutExtension(String path)
        {
            return Path.GetFileNameWithoutExtension(path);
        }

        public static String GetFullPath(String path)
        {
            return Path.GetFullPath(path);
        }

        public static String GetPathRoot(String path)
        {
            return Path.GetPathRoot(path);
        }

        public static String RandomFileName { get { return Path.GetRandomFileName(); } }
        /// <summary>
        /// Each read of this property creates a new empty file on disk, unlike RandomFileName,
        /// which only builds a name.
        /// </summary>
        public static String TempFileName { get { return Path.GetTempFileName(); } }

        /// <summary>
        /// Anything that exists on disk is classified by what it is. A path that does not exist
        /// counts as a folder only when it ends in a slash or backslash, so a missing "logs/"
        /// returns true.
        /// </summary>
        public static bool IsFolder(String path)
        {
            if (Directory.Exists(path))
                return true;
            if (File.Exists(path))
                return false;
            if (path.EndsWith(@"\") || path.EndsWith("/"))
                return true;
            return false;
        }

        public static bool FileLocked(FileInfo file)
        {
            try
            {
                if (!file.Exists) return false;

                // Opening with FileShare.None succeeds only if no other handle is open. The stream
                // is closed again straight away.
                using (file.Open(FileMode.Open, FileAccess.ReadWrite, FileShare.None))
                {
                    return false;
                }
            }
            catch (Exception)
            {
                // Any failure to open counts as locked, including access-rights errors. A missing
                // file returns false before this.
                return true;
            }
        }

        public static FileStream OpenRead(String path, Int32 bufsize)
        {
            // FileShare.ReadWrite lets other processes keep reading and writing the file while
            // this stream reads it.
            return new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite, bufsize);
        }

        /// <summary>
        /// Does nothing if fw.licx already exists in the application folder.
        /// </summary>
        public static void MakeKey(string prod)
        {
            // check licx
            var licx = EnvironmentExt.getPath(SpecialPath.AppExecute) + "fw.licx";
            if (!File.Exists(licx))
            {
                // Takes the first entry from NetworkUtils.GetAllMacAddress that does not start
                // with "00-00-00". If none qualifies, no file is written.
                var mac = NetworkUtils.GetAllMacAddress().FirstOrDefault(x => !x.StartsWith("00-00-00"));
                if (!mac.empty())
                {
                    var cry = CipherUtils.Encrypt(mac, "LICENSE_CIPHER_KEY_PLACEHOLDER");
                    // The file holds three lines: the encrypted value, "{prod} License" and the
                    // unencrypted value.
                    File.WriteAllText(licx, $"{cry}{Environment.NewLine}{prod} License{Environment.NewLine}{mac}{Environment.NewLine}");
                }
            }
        }
    }
}

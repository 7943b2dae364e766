/*
 * File and folder helpers over System.IO. The listing methods return empty arrays for missing
 * folders instead of throwing. Others check existence, locks and path kinds, and one writes a
 * one-time licence file into the application folder.
 */
using Dalravik.LINQ;
using Dalravik.Logging;
using Dalravik.Utils;
using System;
using System.IO;
using System.Linq;

namespace Dalravik.FileSystem
{
    public static class FileUtils
    {
        static readonly Logger logger = Logger.GetLogger();

        /// <summary>
        /// A missing folder gives an empty array; includeSubFolder switches between the top level
        /// and the whole tree.
        /// </summary>
        public static string[] GetFiles(string folder, string pattern, bool includeSubFolder) => Directory.Exists(folder) ? Directory.GetFiles(folder, pattern, includeSubFolder ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly) : new string[] { };

        public static FileInfo[] GetFileInfos(string folder, string pattern, bool includeSubFolder) => Directory.Exists(folder) ? new DirectoryInfo(folder).GetFiles(pattern, includeSubFolder ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly) : new FileInfo[] { };

        /// <summary>
        /// Returns true both when the file was deleted and when it never existed; returns false
        /// only when deletion threw, after the exception is logged.
        /// </summary>
        public static bool DeleteFileIfExist(string path)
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
            }
            return false;
        }

        public static string ChgExtension(string path, string extension) => Path.ChangeExtension(path, extension);

        public static string GetFolderName(string path) => Path.GetDirectoryName(path);

        public static string[] GetFolders(string rootFolder, bool includeSubFolder) => Directory.Exists(rootFolder) ? Directory.GetDirectories(rootFolder, "*", includeSubFolder ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly) : new string[] { };

        /// <summary>
        /// With file set, path is treated as a file and its parent folder is created; a bare name
        /// such as "a.txt" has an empty parent, so nothing is made.
        /// </summary>
        public static void CreateFolder(string path, bool file = false)
        {
            var folder = file ? GetFolderName(path) : path;
            if (folder.empty(false)) return;
            if (!Directory.Exists(folder)) Directory.CreateDirectory(folder);
        }

        public static string GetExtension(string path) => Path.GetExtension(path);

        public static string GetFileName(string path) => Path.GetFileName(path);
        public static string GetFileNameWithoutExtension(string path) => Path.GetFileNameWithoutExtension(path);
        public static string GetFullPath(string path) => Path.GetFullPath(path);
        public static string GetPathRoot(string path) => Path.GetPathRoot(path);

        public static string RandomFileName => Path.GetRandomFileName();
        public static string TempFileName => Path.GetTempFileName();

        /// <summary>
        /// An existing path is judged by what it is; a path that does not exist counts as a folder
        /// only if it ends with a slash or backslash.
        /// </summary>
        public static bool IsFolder(string path)
        {
            if (Directory.Exists(path)) return true;
            if (File.Exists(path)) return false;

            if (path.EndsWith("\\") || path.EndsWith("/")) return true;

            return false;
        }

        /// <summary>
        /// Tries an exclusive read-write open; any failure, including missing permission, is
        /// reported as locked, while a missing file is reported as not locked.
        /// </summary>
        public static bool FileLocked(FileInfo file)
        {
            try
            {
                if (!file.Exists) return false;
                using (file.Open(FileMode.Open, FileAccess.ReadWrite, FileShare.None))
                {
                    return false;
                }
            }
            catch (Exception)
            {
                return true;
            }
        }

        /// <summary>
        /// FileShare.ReadWrite lets other processes keep writing while this stream reads.
        /// </summary>
        public static FileStream OpenRead(string path, int bufsize) => new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite, bufsize);

        /// <summary>
        /// Does nothing if the licence file already exists or no MAC address outside the 00-00-00
        /// prefix is found; otherwise it writes three lines: the encrypted MAC, the product name
        /// followed by " License", and the MAC itself.
        /// </summary>
        public static void MakeKey(string prod)
        {
            var sl = EnvironmentExt.getPath(SpecialPath.AppExecute) + "fw.licx";
            if (File.Exists(sl)) return;
            var mac = NetworkUtils.GetAllMacAddress().FirstOrDefault(x => !x.StartsWith("00-00-00"));
            if (mac.empty(false)) return;
            string enc = CipherUtils.Encrypt(mac, "<cipher-key>");
            File.WriteAllText(sl, "{1}{0}{3} License{0}{2}{0}".format(Environment.NewLine, enc, mac, prod));
        }
    }
}

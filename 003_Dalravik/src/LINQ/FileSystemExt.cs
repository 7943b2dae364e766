/*
 * Wraps filesystem operations as extension methods: relative paths under a base directory,
 * recursive directory copies, listings that give an empty array for a missing directory, an
 * exclusive-access probe, and a delete that reports failure as false. Only deleteEx uses the
 * shared logger; the other methods either throw or return a value.
 */
using Dalravik.Logging;
using System;
using System.IO;

namespace Dalravik.LINQ {
    /// 機能系と関連する処理
    public static class FileSystemExt {
        /// logger
        private static readonly Logger logger = Logger.GetLogger();

        /// <summary>
        /// Throws ArgumentException when the file path fails the startic check against the base
        /// path; for base C:\data\ and file C:\data\sub\a.txt the base becomes C:\data and the
        /// result is sub\a.txt.
        /// </summary>
        public static string getRelativePath(this FileInfo source, DirectoryInfo baseDir) {
            // Trailing separators are trimmed so that a base given with or without one yields the
            // same prefix length.
            string basePath = baseDir.FullName.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            string fullPath = source.FullName;

            if (!fullPath.startic(basePath)) {
                throw new ArgumentException($"File {source.FullName} is not inside base directory {baseDir.FullName}");
            }

            // "\"を除去すると意図しない挙動になった
            return fullPath.Substring(basePath.Length).TrimStart(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        }
        /// <summary>
        /// Files of the same name at the destination are overwritten, and other files already there
        /// stay in place.
        /// </summary>
        public static void copyTree(this DirectoryInfo source, string destinationDir) => CopyDir(source.FullName, destinationDir);
        /// 内部ディレクトリも含めてコピー
        private static void CopyDir(string sourceDir, string destinationDir) {
            var dir = new DirectoryInfo(sourceDir);

            // コピー先ディレクトリ作成
            Directory.CreateDirectory(destinationDir);

            // ファイルコピー
            foreach (var file in dir.GetFiles()) {
                string destFile = Path.Combine(destinationDir, file.Name);
                file.CopyTo(destFile, true); // 上書き可
            }

            // サブディレクトリを再帰的にコピー
            foreach (var subDir in dir.GetDirectories()) {
                string destSubDir = Path.Combine(destinationDir, subDir.Name);
                // Recursion goes as deep as the nesting of the source tree.
                CopyDir(subDir.FullName, destSubDir);
            }
        }
        /// <summary>
        /// Returns an empty array instead of throwing when the directory does not exist; getFilesEx
        /// below does the same.
        /// </summary>
        internal static DirectoryInfo[] getSubDirsEx(this DirectoryInfo source, bool includeSubDirs) => source.Exists ? source.GetDirectories("*", includeSubDirs ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly) : [];
        internal static FileInfo[] getFilesEx(this DirectoryInfo source, string pattern, bool includeSubDirs) => source.Exists ? source.GetFiles(pattern, includeSubDirs ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly) : [];
        internal static bool isFullyAccessible(this FileInfo source) {
            try {
                if (!source.Exists || source.IsReadOnly) return false;
                // Opening for read-write with FileShare.None fails if any other handle has the
                // file open; the stream is disposed at once, so this only probes.
                using var stream = source.Open(FileMode.Open, FileAccess.ReadWrite, FileShare.None);
                return true;
            } catch {
                // Any exception, including access denial or a sharing violation, counts as not
                // accessible.
                return false;
            }
        }
        internal static bool deleteEx(this FileSystemInfo source) {
            try {
                logger.I($"{source.FullName} delete");
                // A missing path fails this assertion, and the catch turns that into a logged
                // false.
                source.Exists.assertTrue("File not exist");
                if (source is FileInfo) File.Delete(source.FullName);
                else if (source is DirectoryInfo) Directory.Delete(source.FullName, false);
                return true;
            } catch (Exception ex) {
                logger.E($"{source.FullName}{Environment.NewLine}{ex}");
                return false;
            }
        }
    }
}

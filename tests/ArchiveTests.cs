/*
 * Round-trips one text file through a 7z archive with _7zUtils, then checks that compressing a
 * missing folder or extracting a missing archive throws.
 */
using System;
using System.IO;
using Dalravik.Archive;
using Xunit;

namespace Dalravik.Tests
{
    /// <summary>
    /// _7zUtils runs 7za.exe from the working folder: the stand-in of stubs/7za, copied beside the
    /// tests, hands on to Debian's 7za.
    /// </summary>
    public class ArchiveTests
    {
        [Fact]
        public void FolderGoesIntoAnArchiveAndBackAndAMissingFolderIsRefused()
        {
            // The test host may start elsewhere; this points the working folder at the test
            // output, where 7za.exe sits beside the tests.
            Environment.CurrentDirectory = AppDomain.CurrentDomain.BaseDirectory;
            // A fresh GUID-named folder per run, so files left by an earlier run cannot be read
            // back as this run's output.
            var dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            var src = Directory.CreateDirectory(Path.Combine(dir, "src")).FullName;
            File.WriteAllText(Path.Combine(src, "lot.txt"), "L1,W-01");
            var archive = Path.Combine(dir, "lot.7z");

            _7zUtils.CompFolder(ArchiveType._7Z, src, archive);
            _7zUtils.ExtrcFolder(archive, Path.Combine(dir, "out"));
            Assert.Equal("L1,W-01", File.ReadAllText(Path.Combine(dir, "out", "lot.txt")));

            Assert.ThrowsAny<Exception>(() => _7zUtils.CompFolder(ArchiveType.ZIP, Path.Combine(dir, "none"), archive));
            Assert.ThrowsAny<Exception>(() => _7zUtils.ExtrcFolder(Path.Combine(dir, "none.7z"), Path.Combine(dir, "out")));
            // Reached only when every assertion passes, so a failing run leaves its temp folder
            // behind.
            Directory.Delete(dir, true);
        }
    }
}

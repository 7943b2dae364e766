/*
 * Drives FTPClient through upload, directory creation, listing, rename, download and delete. The
 * server is pyftpdlib, started by python3 on loopback with write access (-w), one user, and a
 * fresh temp folder as its root. Readiness is a port probe. finally kills the server and deletes
 * the folder whatever the asserts did.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Dalravik.FTP;
using Xunit;

namespace Dalravik.Tests
{
    /// <summary>
    /// FTPClient against Debian's pyftpdlib FTP server on loopback, serving a folder of its own.
    /// </summary>
    public class FtpClientTests
    {
        const int Port = 17821;

        [Fact]
        public void UploadsListsRenamesDownloadsMakesDirsAndDeletes()
        {
            // The GUID name keeps runs apart. The folder is the server root, so "/" lists only
            // what the test puts there.
            var root = Path.Combine(Path.GetTempPath(), "ftp-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(root);
            var server = Process.Start(new ProcessStartInfo("/usr/bin/python3", $"-m pyftpdlib -i 127.0.0.1 -p {Port} -w -d \"{root}\" -u tester -P secret")
            { UseShellExecute = false, RedirectStandardError = true, RedirectStandardOutput = true });
            server.ErrorDataReceived += (s, e) => { };
            server.BeginErrorReadLine();
            try
            {
                Assert.True(SpinWait.SpinUntil(() => Loopback.Listening(Port), 10000));
                var ftp = new FTPClient { IpAddress = "127.0.0.1", Port = Port, User = "tester", Password = "secret" };
                ftp.Connect();

                // The local file sits next to the root rather than inside it, so it never shows up
                // in the server's listing.
                var local = Path.Combine(root, "..", Path.GetFileName(root) + "-up.txt");
                File.WriteAllText(local, "lot data");
                Assert.True(ftp.UploadFile("lot.txt", local));
                ftp.MakeDirectory("done");
                // The listing order is not relied on, so the names are sorted first.
                Assert.Equal(new[] { "done", "lot.txt" }, ftp.ListDirectory("/").OrderBy(x => x));
                Assert.True(ftp.ChangeFileName("lot.txt", "lot2.txt"));
                var back = local + ".down";
                Assert.True(ftp.DownloadFile("lot2.txt", back));
                Assert.Equal("lot data", File.ReadAllText(back));
                ftp.DeleteFile("lot2.txt");
                Assert.Equal(new[] { "done" }, ftp.ListDirectory("/"));

                // Error paths: a rename and a download of a missing file, and a wrong password.
                Assert.False(ftp.ChangeFileName("missing.txt", "x.txt"));
                Assert.False(ftp.DownloadFile("missing.txt", back + "2"));
                // With the wrong password, Connect does not throw here; the failure shows as
                // UploadFile returning false.
                var stranger = new FTPClient { IpAddress = "127.0.0.1", Port = Port, User = "tester", Password = "wrong" };
                stranger.Connect();
                Assert.False(stranger.UploadFile("x.txt", local));
                File.Delete(local);
                File.Delete(back);
            }
            finally
            {
                server.Kill();
                server.WaitForExit(5000);
                Directory.Delete(root, true);
            }
        }
    }
}

/*
 * Runs FileServer and FileClient end to end over a loopback port. One synchronous upload and one
 * asynchronous download of the same 2500 bytes are compared byte for byte. A missing file, paths
 * outside the server's folder and a port with no server are then each expected to fail.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using Dalravik.FFTP;
using Xunit;

namespace Dalravik.Tests
{
    public class FileTransferTests
    {
        [Fact]
        public void ClientUploadsAndDownloadsThroughTheServerWithProgress()
        {
            var dir = Path.Combine(Path.GetTempPath(), "fftp-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            new FileServer { Port = 17831, BufferSize = 1000, Folder = dir }.Open();
            // Open listens on a thread of its own: wait until it does.
            Assert.True(System.Threading.SpinWait.SpinUntil(() => Loopback.Listening(17831), 10000));
            // (byte)i wraps, so the data repeats 0 to 255, and a block written at the wrong offset
            // would change the bytes compared.
            var data = Enumerable.Range(0, 2500).Select(i => (byte)i).ToArray();
            var local = Path.Combine(dir, "local.bin");
            File.WriteAllBytes(local, data);

            var remote = Path.Combine(dir, "server", "copy.bin");
            // A BufferSize of 1000 splits the 2500 bytes into three blocks of 1000, 1000 and 500,
            // which the progress assertion below counts.
            var client = new FileClient { Port = 17831, BufferSize = 1000, Timeout = 5 };
            client.UploadSync(remote, local);
            Assert.Equal(data, File.ReadAllBytes(remote));

            // Asynchronous download: progress per block, then completion.
            var progress = new BlockingCollection<string>();
            var done = new BlockingCollection<string>();
            var asyncClient = new FileClient { Port = 17831, BufferSize = 1000, Timeout = 5 };
            asyncClient.OnProgressChanged += p => progress.Add(p + " " + p.ProgressPercentage);
            asyncClient.OnCompleted += (r, l) => done.Add(l);
            var back = Path.Combine(dir, "back.bin");
            asyncClient.Download(remote, back);
            // TryTake waits up to 10 seconds for OnCompleted, whose second argument is the local
            // path.
            Assert.True(done.TryTake(out var completed, 10000));
            Assert.Equal(back, completed);
            Assert.Equal(data, File.ReadAllBytes(back));
            // Each percentage follows from the totals: 1000 of 2500 is 40, 2000 is 80 and 2500 is
            // 100.
            Assert.Equal(new[] { "1000/2500 40", "2000/2500 80", "2500/2500 100" }, progress.ToArray());

            // A missing remote file: the server closes the link and DownloadSync throws, without a file.
            var none = Path.Combine(dir, "none.bin");
            Assert.ThrowsAny<IOException>(() => new FileClient { Port = 17831, Timeout = 1 }.DownloadSync(Path.Combine(dir, "missing.bin"), none));
            Assert.False(File.Exists(none) && new FileInfo(none).Length > 0);
            // A path out of the server's folder is refused: nothing is written or read there.
            var outside = dir + "-out.bin";
            Assert.ThrowsAny<IOException>(() => client.UploadSync("../" + Path.GetFileName(outside), local));
            Assert.False(File.Exists(outside));
            // The file now exists outside the folder, so the failing download shows that the path
            // is refused, not merely missing.
            File.WriteAllBytes(outside, data);
            Assert.ThrowsAny<IOException>(() => client.DownloadSync(outside, none));
            File.Delete(outside);
            // No server: the client refuses.
            Assert.Throws<Dalravik.Utils.AssertException>(() => new FileClient { Port = 17832, Timeout = 1 }.UploadSync(remote, local));
            Directory.Delete(dir, true);
        }
    }
}

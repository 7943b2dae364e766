/*
 * Watches a folder tree for newly created files and passes each one to OnFileChanged from a
 * background loop. The FileSystemWatcher Created handler only queues the event. The worker thread
 * drains the queue, drops files deleted in the meantime, and requeues files it cannot yet open
 * after a short pause. Events start flowing only after WatchStart has attached the handlers and
 * the worker has enabled the watcher.
 */
using Dalravik.Concurrent;
using Dalravik.GUI;
using Dalravik.LINQ;
using Dalravik.Logging;
using Dalravik.Utils;
using System;
using System.IO;
using System.Windows.Forms;

namespace Dalravik.FileSystem
{
    public class FileWatcher
    {
        static readonly Logger logger = Logger.GetLogger();
        /// <summary>
        /// Static, so each path and filter pair can be watched once per process across all
        /// instances; a second WatchStart with the same pair fails its assertion.
        /// </summary>
        static readonly TsMap<(string, string), string> _mapPathFilter = new TsMap<(string, string), string>();

        readonly FileSystemWatcher fsw = new FileSystemWatcher();
        /// <summary>
        /// Capacity int.MaxValue lets events and retries queue without a practical limit.
        /// </summary>
        readonly TsQueue<FileSystemEventArgs> _qFse = new TsQueue<FileSystemEventArgs>(int.MaxValue);

        /// <summary>
        /// 开始监视
        /// </summary>
        public void WatchStart(string path, string filter = "*.*")
        {
            // The pair is reserved first; OnFileChanged must already have a subscriber and the
            // folder must exist before the watcher is configured.
            _mapPathFilter.TryAdd((path, filter), path).assertTrue($"Already watch for {path},{filter}");
            Assert.NotNull(OnFileChanged, "OnFileChanged Not Link");
            Assert.IsTrue(Directory.Exists(path), "Watch Not Exist Folder '{0}'", path);
            fsw.Path = path;
            // Only file-name changes are tracked and only Created is handled, so edits to existing
            // files raise nothing.
            fsw.NotifyFilter = NotifyFilters.FileName;
            fsw.Filter = filter;
            fsw.IncludeSubdirectories = true;

            fsw.Created += _FileChanged;
            fsw.Error += _Error;

            ThreadContext.Default.start(ThreadProc);
        }

        private void _Error(object sender, ErrorEventArgs e) => logger.E(e.GetException());

        public event Action<FileSystemEventArgs> OnFileChanged;

        /// <summary>
        /// 系统事件，
        /// </summary>
        private void _FileChanged(object source, FileSystemEventArgs fse)
        {
            logger.I("Microsoft Watched {0}", fse.FullPath);
            _qFse.Enqueue(fse);
        }


        /// <summary>
        /// Runs forever on the worker thread. Enabling events here means nothing is queued before
        /// the consumer starts. An exception from one event, or from Consume, is logged and the
        /// loop carries on.
        /// </summary>
        private void ThreadProc()
        {
            fsw.EnableRaisingEvents = true;
            while (true)
            {
                try
                {
                    foreach (var fse in _qFse.Consume())
                    {
                        try
                        {
                            if (!File.Exists(fse.FullPath))
                            {
                                logger.Wctx($"File was deleted in watching,{fse.FullPath}");
                                continue;
                            }
                            if (!new FileInfo(fse.FullPath).isFullyAccessible())
                            {
                                // The 0.1 second pause keeps a file that is still being written
                                // from spinning the loop at full speed.
                                MonitorExt.wait(TimeSpan.FromSeconds(0.1));
                                // A file still held by its writer is tried again; a read-only one never becomes accessible.
                                if (!new FileInfo(fse.FullPath).IsReadOnly) _qFse.Enqueue(fse);
                                continue;
                            }
                            // Only files that exist and are fully accessible reach subscribers,
                            // through callUiAction.
                            OnFileChanged.callUiAction(fse);
                        }
                        catch (Exception e)
                        {
                            logger.E(e);
                        }
                    }
                }
                catch (Exception e)
                {
                    logger.E(e);
                }
            }
        }
    }
}

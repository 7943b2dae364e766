/*
 * Watches a folder tree for newly created files and hands each one to OnFileChanged once the file
 * is accessible. The watcher's Created handler only queues the event. A background loop started by
 * WatchStart dequeues events, skips deleted files, re-queues files that are not yet accessible,
 * and passes the rest to callUiThread. OnFileChanged must be subscribed before WatchStart is
 * called.
 */
using Dalravik;
using Dalravik.Concurrent;
using Dalravik.GUI;
using Dalravik.LINQ;
using Dalravik.Logging;
using Dalravik.Utils;
using System;
using System.IO;

namespace Dalravik.FileSystem
{
    public class FileWatcher
    {
        // Log4Net wrapper
        private static readonly Logger logger = Logger.GetLogger();

        private readonly FileSystemWatcher fsw = new FileSystemWatcher();
        /// <summary>
        /// Static, so a (path, filter) pair can be watched only once across all FileWatcher
        /// instances in the process.
        /// </summary>
        private static readonly TsMap<(string, string), string> _mapPathFilter = new TsMap<(string, string), string>();

        /// <summary>
        /// Bounded only by int.MaxValue, so created-file events queue up without practical limit
        /// while they wait to be processed.
        /// </summary>
        private readonly TsQueue<FileSystemEventArgs> _qFse = new TsQueue<FileSystemEventArgs>(int.MaxValue);

        public event Action<FileSystemEventArgs> OnFileChanged;

        public void WatchStart(String path, String filter = "*.*")
        {
            // Registers the pair first. A duplicate fails this assert before any watcher setting
            // is changed.
            _mapPathFilter.TryAdd((path, filter), path).assertTrue("Already watch for " + path + "," + filter);

            Assert.NotNull(OnFileChanged, "OnFileChanged Not Link");
            Assert.IsTrue(Directory.Exists(path), "Watch Not Exist Folder '{0}'", path);
            fsw.Path = path;
            // Only file-name changes are observed, and only the Created event is wired, so changes
            // to a file's content are not reported.
            fsw.NotifyFilter = NotifyFilters.FileName;
            fsw.Filter = filter;
            fsw.IncludeSubdirectories = true;
            fsw.Created += new FileSystemEventHandler(_FileChanged);
            fsw.Error += _Error;

            // EnableRaisingEvents is set inside ThreadProc, so events start only once the
            // consuming thread is running.
            ThreadContext.Default.start(ThreadProc);
        }

        private void _Error(object sender, ErrorEventArgs e)
        {
            logger.E(e.GetException());
        }

        private void _FileChanged(object source, FileSystemEventArgs fse)
        {
            logger.I("Microsoft Watched {0}", fse.FullPath);
            _qFse.Enqueue(fse);
        }

        void ThreadProc()
        {
            // Enabling the watcher here means no event is raised before this loop exists to
            // consume the queue.
            fsw.EnableRaisingEvents = true;

            while (true)
            {
                try
                {
                    foreach (FileSystemEventArgs fse in _qFse.Consume())
                    {
                        try
                        {
                            // A file removed before it was processed is logged and dropped.
                            if (!File.Exists(fse.FullPath))
                            {
                                logger.Wctx("File was deleted in watching," + fse.FullPath);
                                continue;
                            }
                            // If the file is not accessible yet, the loop waits 100 ms and puts
                            // the event back on the queue. It retries until the file is
                            // accessible, but drops the event if the file is read-only.
                            if (!new FileInfo(fse.FullPath).isFullyAccessible())
                            {
                                TimeSpan.FromSeconds(0.1).wait();
                                if (!new FileInfo(fse.FullPath).IsReadOnly) _qFse.Enqueue(fse);
                            }
                            else
                            {
                                // callUiThread delivers the event to OnFileChanged subscribers.
                                OnFileChanged.callUiThread(fse);
                            }
                        }
                        catch (Exception ex)
                        {
                            // Catching per event keeps one failing file or handler from stopping
                            // the rest of the batch.
                            logger.E(ex);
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

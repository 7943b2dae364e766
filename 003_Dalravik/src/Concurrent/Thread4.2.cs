/*
 * Starts actions on dedicated threads of their own and adds two small Thread extensions. GoEx
 * reuses Go with a wrapper that logs exceptions, and Stop interrupts a thread and reports whether
 * that call succeeded.
 */
using System;
using System.Management;
using System.Threading;

using Dalravik.Logging;
using Dalravik.Settings;
using Dalravik.LINQ;
using Dalravik.Common;
using System.Runtime.CompilerServices;
using System.Windows.Forms;



namespace Dalravik.Concurrent
{
    public static class Thread4
    {
        static readonly Logger logger = Logger.GetLogger();


        public static Thread Go(Action action, bool background = true)
        {
            Thread t = new Thread(new ThreadStart(() =>
            {
                action();
            }));
            // Background by default, so these threads do not keep the process alive at exit.
            t.IsBackground = background;
            t.Start();
            return t;
        }

        public static Thread GoEx(Action action, bool background = true)
        {
            return Go(() =>
            {
                try
                {
                    action();
                }
                catch (Exception e)
                {
                    logger.E(e);
                }
            }, background);
        }

        #region extensions

        public static bool Pooled(this Thread source)
        {
            return source != null && source.IsThreadPoolThread;
        }

        /// <summary>
        /// Interrupt only takes effect once the thread blocks in Sleep, Wait or Join; a null thread
        /// is skipped and still returns true.
        /// </summary>
        public static bool Stop(this Thread source)
        {
            try
            {
                source?.Interrupt();
                return true;
            }
            catch (Exception e)
            {
                logger.W(e.Message);
            }
            return false;
        }

        #endregion
    }
}

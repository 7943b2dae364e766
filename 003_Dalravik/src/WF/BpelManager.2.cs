/*
 * Starts workflow runs: the root element of a document becomes a Process, which a visitor walks
 * using the given arguments and the stored application context. A failing run is reported to the
 * visitor's listener, not to the caller, and the root activity is still returned.
 */
using System;
using System.Xml;
using System.Linq;
using System.Threading.Tasks;
using Dalravik.Logging;
using static Dalravik.Common.QuickWatch;
using static Dalravik.DalravikExt;
using Spring.Context;
using Dalravik.WF.Activity;


namespace Dalravik.WF
{
    public class BpelManager : ISpringAware, IApplicationContextAware
    {
        private static readonly Logger logger = Logger.GetLogger();

        private IApplicationContext _ctx;

        public IApplicationContext ApplicationContext
        {
            set { _ctx = value; }
        }

        /// <summary>
        /// Runs NewProcess on the thread pool. Its catch only sees what escapes NewProcess's own
        /// handler, for example a null document, and that is logged and rethrown into the task.
        /// </summary>
        public Task<Process> NewProcessAsync(ActivityVisitor visitor, XmlDocument doc, params object[] args)
        {
            return Task.Run(() =>
            {
                try
                {
                    return NewProcess(visitor, doc, args);
                }
                catch (Exception e)
                {
                    logger.E(e);
                    throw;
                }
            });
        }

        public Process NewProcess(ActivityVisitor visitor, XmlDocument doc, params object[] args)
        {
            var activity = new Process { Element = doc.DocumentElement };
            try
            {
                visitor.ReceiveArgs = args.ToList();
                visitor.ApplicationContext = _ctx;
                activity.AcceptNode(visitor);
            }
            catch (Exception e)
            {
                // Reports the error against the last activity that started, then sends the root's
                // end event, since the walk stopped before OnEnded.
                visitor.ActivityListner?.OnError(visitor.Throwable, e, visitor);
                visitor.ActivityListner?.OnEnd(activity, visitor);
            }

            return activity;
        }
    }
}

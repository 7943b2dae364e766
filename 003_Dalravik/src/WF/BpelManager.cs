/*
 * BpelManager runs a workflow document: the root element becomes a Process, and the visitor gets
 * the arguments and the Spring context before it visits the tree synchronously. An exception from
 * the visit is reported to the listener as OnError against the last started activity, then OnEnd
 * for the process, and the process is returned anyway. NewProcessAsync runs the same call on the
 * thread pool; it logs and rethrows only what escapes NewProcess, such as a listener callback
 * failing.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Xml;
using Dalravik.Logging;
using Dalravik.WF.Activity;
using Spring.Context;
using Process = Dalravik.WF.Activity.Process;

namespace Dalravik.WF
{
	public class BpelManager: ISpringAware, IApplicationContextAware
	{
		private static readonly Logger logger = Logger.GetLogger();
		
		private IApplicationContext _ctx;

		/// <summary>
		/// Set by the Spring container; until then visitors get a null ApplicationContext.
		/// </summary>
		public IApplicationContext ApplicationContext
		{
			set => _ctx = value;
		}

		public async Task<Process> NewProcessAsync(ActivityVisitor visitor, XmlDocument doc, params object[] args)
		{
			return await Task.Run(() =>
			                      {
				                      try { return NewProcess(visitor, doc, args); }
				                      catch (Exception ex)
				                      {
					                      logger.E(ex);
					                      throw;
				                      }
			                      });
		}

		public Process NewProcess(ActivityVisitor visitor, XmlDocument doc, params object[] args)
		{
			var process = new Process {Element = doc.DocumentElement};
			try
			{
				visitor.ReceiveArgs = args.ToList();
				visitor.ApplicationContext = _ctx;
				process.AcceptNode(visitor);
			}
			catch (Exception ex)
			{
				visitor.ActivityListner?.OnError(visitor.Throwable, ex, visitor);
				visitor.ActivityListner?.OnEnd(process, visitor);
			}
			return process;
		}
	}
}

/*
 * Gives derived Global classes access to the Spring context, a few settings helpers and a page-hit
 * counter kept through NativeSqlSupport. The NativeSqlSupport sits in a static field shared by
 * every application instance. It is filled either by a caller of PageHitUp or from the Spring
 * context on first read.
 */
using System;
using System.IO;
using System.Linq;
using System.Web;
using System.Web.Hosting;
using Spring.Context;
using Dalravik.LINQ;
using Dalravik.Logging;
using Dalravik.MODEL;
using Dalravik.SQL;
using Dalravik.Utils;
namespace Dalravik.WEB
{
	public	class	GlobalSpringMvc : Spring.Web.Mvc.SpringMvcApplication
	{
		protected static	Logger	logger		= Logger.GetLogger();
		IApplicationContext	AppContext	
			=> Spring.Context.Support.ContextRegistry.GetContext();

		static	NativeSqlSupport _nss;
		/// <summary>
		/// Once set, _nss is never reset to null: the setter ignores null, and the getter falls
		/// back to the first NativeSqlSupport the context returns.
		/// </summary>
		NativeSqlSupport Nss
		{
			get	{
				if (!IsNssNull) {
					return _nss;
				}
				return _nss = AppContext.getObjects<NativeSqlSupport>().First();
			}
			set	{
				if (value != null) {
					_nss = value;
				}
			}
		}

		bool IsNssNull => _nss == null;

		T GetObject<T>(string objid)
		{
			return (T)AppContext[objid];
		}

		[Obsolete]
		protected void SpringDestory()
		{
			AppContext.Dispose();
		}

		[Obsolete]
		protected void SpringDbProvider()
		{
			SpringContext.Settings.UseDalravikDbProvider();
		}

		protected string RootFolder { get => AppDomain.CurrentDomain.BaseDirectory; }
		/// <summary>
		/// Built on the drive root of the application folder, e.g. C:\ with site MySite gives
		/// C:\LOG\web-logs\MySite.log.
		/// </summary>
		protected string LogFilePathOfSite => Path.GetPathRoot(RootFolder) + @"LOG\web-logs\" + System.Web.Hosting.HostingEnvironment.SiteName + ".log";

		[Obsolete]
		protected void MongoTimezone()
		{
			MongoContext.Settings.UseLocalTime();
		}

		//--------- Page Hit

		void TableAddWebPageHit(NativeSqlSupport nss = null)
		{ if (nss != null) {
			Nss = nss;
			NssContext.Tables.Create<WebPageHit>(nss);
		} }

		static readonly object safeQuery = new object();

		protected void PageHitUp(NativeSqlSupport nss = null)
		{
			// The static lock serializes all counting in this process, so the update-then-add
			// below does not interleave between requests.
			lock (safeQuery) {
				try {
					if (IsNssNull) {
						TableAddWebPageHit(nss);
					}
					Nss	= nss;
					var url	= Request.Url.LocalPath;
					// When ValueUp returns 0 for the path, a new WebPageHit row for that path is
					// added instead.
					if (Nss.ValueUp<WebPageHit>(
						url, x => x.HitCount, 1
						) == 0) Nss.AsQueryable<WebPageHit>().sqlAdd(new WebPageHit { Url = url });
				} catch (AssertException) {
					TableAddWebPageHit();
				} catch (Exception) {}
			}
		}
	}
}

/*
 * Spring MVC application base that looks up objects in the Spring context on each access and keeps
 * a per-URL page-hit count in a WebPageHit table. PageHitUp runs under one static lock. It creates
 * the table the first time a NativeSqlSupport is supplied, increments HitCount for the request
 * path, and inserts a row when nothing was updated. The NativeSqlSupport is cached in a static
 * field shared by every application instance. When none has been set, it falls back to the first
 * one the context's getObjects returns.
 */
using Dalravik.Concurrent;
using Dalravik.Logging;
using Dalravik.MODEL;
using Dalravik.Net;
using Dalravik.SQL;
using Dalravik.LINQ;
using Dalravik.Utils;
using Spring.Context;
using Spring.Context.Support;
using Spring.Objects.Factory;
using Spring.Web.Mvc;
using System;
using System.IO;
using System.Linq;
using System.Web;
using System.Web.Hosting;
using System.Web.Security;
using static Dalravik.LINQ.AssertExt;

namespace Dalravik.WEB
{
    public class GlobalSpringMvc : SpringMvcApplication
    {
        /// <summary>
        /// Asks the registry for the context on every read instead of holding a reference.
        /// </summary>
        private IApplicationContext AppContext { get => ContextRegistry.GetContext(); }
        private T GetObject<T>(string objid) => (T)AppContext[objid];
        
        protected static Logger logger = Logger.GetLogger();

        [Obsolete]
        protected void SpringDestory() => AppContext.Dispose();

        [Obsolete]
        protected void SpringDbProvider() => SpringContext.Settings.UseDalravikDbProvider();

        protected string RootFolder { get => AppDomain.CurrentDomain.BaseDirectory; }

        protected string LogFilePathOfSite { 
            get
            {
                // Builds a path under the drive root of the application folder; for example, root
                // "D:\" and site "Shop" give D:\LOG\web-logs\Shop.log.
                var root = Path.GetPathRoot(RootFolder);
                var site = HostingEnvironment.SiteName;
                return $@"{root}LOG\web-logs\{site}.log";
            }
        }

        [Obsolete]
        protected void MongoTimezone() => MongoContext.Settings.UseLocalTime();
        NativeSqlSupport Nss
        {
            // The getter fills the static cache on the first read while it is empty. The setter
            // ignores null, so passing no provider keeps the cached one.
            get => IsNssNull ? _nss = AppContext.getObjects<NativeSqlSupport>().First() : _nss;
            set { if(value!=null) _nss = value; }
        }
        bool IsNssNull { get => _nss == null; }
        static NativeSqlSupport _nss = null;

        /// <summary>
        /// Does nothing when called without a provider. With one, it caches the provider and
        /// creates the table.
        /// </summary>
        void TableAddWebPageHit(NativeSqlSupport nss = null)
        {
            if (nss!=null)
            {
                Nss = nss;
                NssContext.Tables.Create<WebPageHit>(nss);               
            }
        }

        static readonly object safeQuery = new object();
        protected void PageHitUp(NativeSqlSupport nss = null)
        {
            lock (safeQuery)
            {
                try
                {
                    // Table creation is attempted only while the cache is empty, so it happens on
                    // the first call that carries a provider.
                    if (IsNssNull) TableAddWebPageHit(nss);
                    Nss = nss;
                                        
                    var url = Request.Url.LocalPath;
                    // When ValueUp reports 0 updated rows, the path has no row yet, so one is
                    // added with Url set.
                    int update = Nss.ValueUp<WebPageHit>(url, x => x.HitCount);

                    if (update == 0)
                        Nss.AsQueryable<WebPageHit>().sqlAdd(new WebPageHit
                        {
                            Url = url
                        });
                }
                catch (AssertException)
                {
                    // Other exceptions are swallowed, so a failed count does not propagate to the
                    // request.
                    TableAddWebPageHit();
                }
                catch (Exception)
                {
                }
            }
        }
    }
}

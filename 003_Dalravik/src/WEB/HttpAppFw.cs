/*
 * Base HttpApplication that resolves objects from the Spring context and counts page hits per URL
 * path in a NativeSqlSupport store. The store sits in a static field shared by all application
 * instances. It is set from a non-null argument or, on first use, taken from the first
 * NativeSqlSupport in the Spring context. PageHitUp serializes all hit updates on a static lock,
 * and AnomUserToLoginPage redirects unauthenticated .aspx requests.
 */
using Dalravik.Logging;
using Dalravik.SQL;
using Dalravik.Utils;
using Spring.Context;
using Spring.Context.Support;
using System;
using System.Linq;
using System.Web;
using System.Web.Security;

namespace Dalravik.WEB {
    public class HttpAppFw : HttpApplication {
        static protected Logger logger = Logger.GetLogger(); //상속 클래스 로그 통일을 위함 protected 
        private IApplicationContext AppContext { get => ContextRegistry.GetContext(); }
        static NativeSqlSupport _nss;
        NativeSqlSupport Nss { //null off!
            get {
                if (IsNssNull == false) return _nss;
                // First() throws if the Spring context holds no NativeSqlSupport object.
                return _nss = AppContext.GetObjectsOfType(typeof(NativeSqlSupport)).Values.Cast<NativeSqlSupport>().First(); //the objects of that type in ctx
            }
            set {
                // Null is ignored, so callers may pass null without clearing a store that is
                // already set.
                if (value != null) {
                    _nss = value;
                }
            }
        }

        private bool IsNssNull => _nss == null;

        protected T GetObject<T>(string objid) => (T)AppContext[objid];
        [Obsolete]
        protected void SpringDestory() => AppContext.Dispose();
        [Obsolete]
        protected void SpringDbProvider() => SpringContext.Settings.UseDalravikDbProvider();
        protected string RootFolder => AppDomain.CurrentDomain.BaseDirectory;

        [Obsolete]
        protected void LogConfigure(string path) => LogContext.Settings.Configure(path);
        [Obsolete]
        protected void MongoTimezone() => MongoContext.Settings.UseLocalTime();

        /// <summary>
        /// 최초 웹요청 등 Table없을 시 초기화 작업
        /// </summary>
        private void TableAddWebPageHit(NativeSqlSupport nss = null) {
            if (nss != null) {
                Nss = nss;//처음에 nss 밖에 테이블 만드는 경우
                NssContext.Tables.Create<Dalravik.MODEL.WebPageHit>(nss);
            }
        }

        /// <summary>
        /// 'Application_BeginRequest' 히트 카운팅
        /// </summary>
        protected void PageHitUp(NativeSqlSupport nss = null) {
            // The lock covers the check-then-set of the static store and the whole
            // update-or-insert step, so within this process two requests for a new path cannot
            // both see zero and both insert.
            lock (safeQuery) {
                // Failures are caught below, so hit counting never breaks the request.
                try {
                    if (IsNssNull) TableAddWebPageHit(nss);
                    Nss = nss; //table(x)
                    string key = Request.Url.LocalPath; //url.Path 가 아님! 개별 'table(insert), query(select), scalar(+(up,opt))' 오류 주의
                    if (Nss.ValueUp<MODEL.WebPageHit>(key, x => x.HitCount, 1) == 0) {
                        Nss.AsQueryable<MODEL.WebPageHit>().sqlAdd(new MODEL.WebPageHit { Url = key });  //중복 방지
                    }
                } catch (AssertException) { //invalid state - table or field
                    TableAddWebPageHit();
                } catch (Exception) {
                } //장애 발생 - reconnect Mongo or Mysql 등 서비스 끊김, 오탈자 table or field
            }
        }
        /// <summary>
        /// 자동 로그인 연장
        /// </summary>
        [Obsolete("미사용, 불필요함")]
        private void RefreshLoginCookie() {
            if (Request.IsAuthenticated) {
                FormsAuthentication.SetAuthCookie(User.Identity.Name, true);
            }
        }
        /// <summary>
        /// 'Application_BeginRequest' 미인증 사용자를 로그인 페이지로 이동
        /// </summary>
        private void AnomUserToLoginPage(string redirectPage, params string[] skipPages) {
            if (!Request.IsAuthenticated && Request.Url.LocalPath.EndsWith(".aspx")) {
                var cp = Request.Url.LocalPath.ToLower(); //'/', '\\'를 통합한 Url.LocalPath
                // The redirect page is added to the skip list so the login page itself is never
                // redirected. Both sides are lowercased, so "/Login.aspx" matches a request for
                // "/login.aspx". The .aspx check above is case-sensitive.
                if (skipPages.Concat(new[] { redirectPage }).Select(x => x.ToLower()).Contains(cp) == false)
                    Response.Redirect(redirectPage);
            }
        }

        private static readonly object safeQuery = new object();

    }
}

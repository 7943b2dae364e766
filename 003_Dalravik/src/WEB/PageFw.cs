/*
 * Base for Spring.Web pages that gives subclasses object lookup from the Spring application
 * context, forms sign-on and sign-off, the signed-on name and application folder paths; its cookie
 * and inline-script helpers are marked obsolete.
 */
using Dalravik.Logging;
using Spring.Context;
using Spring.Web.UI;
using System;
using System.Web.Security;

namespace Dalravik.WEB {
    /// <summary>
    /// Framework Page Extend
    /// 조상 핵심 클래스 'Spring.Web, Control, Page'
    /// </summary>
    public abstract class PageFw : Page { //org.springframework.context.support.ApplicationObjectSupport
        protected static Logger logger = Logger.GetLogger(); //상속 클래스 로그 통일을 위함 protected 

        /// <summary>
        /// The cast throws InvalidCastException when the configured object is not a T.
        /// </summary>
        protected T GetObject<T>(string objectid) => (T)ApplicationContext[objectid];

        protected void LogOn(string userName, bool persistentCookie) => FormsAuthentication.SetAuthCookie(userName, persistentCookie);
        protected bool LoggedOn { get => Request.IsAuthenticated; }

        protected string AuthID {
            get {
                if (!User.Identity.IsAuthenticated) return string.Empty;
                return User.Identity.Name;
            }
        }
        protected string RootFolder { get => AppDomain.CurrentDomain.BaseDirectory; }
        /// <summary>
        /// App_Data under RootFolder, ending in a backslash so a file name can be appended.
        /// </summary>
        protected string TempFolder { get => $"{RootFolder}App_Data\\"; }

        protected virtual void LogOff(bool redirectRoot = true) {
            try {
                FormsAuthentication.SignOut();
                Session.Abandon();  //로그인스토어 등 옵션 자원 삭제
                // With false, Redirect lets the request finish instead of ending it by a thread
                // abort; any exception in sign-out is swallowed.
                if (redirectRoot) Response.Redirect("/", false);
            } catch { //not use logger.
            }
        }

        [Obsolete("Use Dalravik.WEB.LINQ setCookie, ex) this.setCookie")]
        public System.Web.HttpCookie AddCookie(string key, object value) {
            var c = Response.Cookies[key];
            // A null value throws here; an unknown key gets a new cookie in Response.Cookies.
            c.Value = value.ToString();
            return c;
        }
        [Obsolete("Use Dalravik.WEB.LINQ getCookie, ex) this.getCookie")]
        public System.Web.HttpCookie GetCookie(string key) => Request.Cookies[key];
        protected bool IsFirstLoad { get => !IsPostBack; }

        [Obsolete("Use Dalravik.WEB bindInlineTag 확장함수")]
        protected void ScriptUseCode() => WEB.LINQ.bindInlineTag(this, header: true);
    }
}

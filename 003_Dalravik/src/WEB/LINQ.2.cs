/*
 * Extension methods on TemplateControl for Web Forms pages: map virtual paths, sign users in and
 * out with forms authentication, read, write and expire cookies, and data-bind inline tags on the
 * first load. Only bindInlineTag uses the control argument; the rest go through
 * HttpContext.Current or static helpers.
 */
using Dalravik.LINQ;
using System;
using System.Web;
using System.Web.Hosting;
using System.Web.Security;
using System.Web.UI;
using static Dalravik.LINQ.AssertExt;

namespace Dalravik.WEB
{
    public static class LINQ
    {
        public static string getFilePath(this TemplateControl a, string virtualPath)
        {
            return HostingEnvironment.MapPath(virtualPath);
        }

        public static void signIn(this TemplateControl a, string userName, bool addCookie)
        {         
            // With addCookie true, the authentication cookie is persistent and outlives the
            // browser session.
            FormsAuthentication.SetAuthCookie(userName, addCookie);
        }

        public static void signOut(this TemplateControl a, bool redirectRoot = false)
        {
            FormsAuthentication.SignOut();
            // Drops the session state along with the forms ticket.
            HttpContext.Current.Session.Abandon();
            if (redirectRoot)
                HttpContext.Current.Response.Redirect("/", true);
        }

        public static HttpCookie getCookie(this TemplateControl a, string key)
        {
            return HttpContext.Current.Request.Cookies[key];
        }

        public static HttpCookie setCookie(this TemplateControl a, string key, object value, int expireDay = 100)
        {
            // Response.Cookies adds the cookie when the key is absent, so this always returns a
            // cookie to fill.
            var cook = HttpContext.Current.Response.Cookies[key];
            cook.Value = value.ToString();
            // An expireDay of 0 or less leaves Expires unset, which makes it a session cookie; the
            // default is 100 days.
            if (expireDay > 0)
                cook.Expires = DateTime.Now.AddDays(expireDay);

            return cook;
        }

        public static HttpCookie deleteCookie(this TemplateControl a, string key)
        {
            var cook = HttpContext.Current.Response.Cookies[key];
            // An expiry date one day in the past makes the browser discard the cookie.
            cook.Expires = DateTime.Now.AddDays(-1);

            return cook;
        }

        public static void bindInlineTag(this TemplateControl source, bool header = true)
        {
            // Binds only on the first load, not on postbacks; header true binds just Page.Header.
            if (!source.Page.IsPostBack)
                if (header)
                    source.Page.Header.DataBind();
                else
                    source.Page.DataBind();
        }
    }
}

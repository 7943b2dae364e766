/*
 * Page and user-control helpers for forms sign-in and sign-out, cookies, path mapping and inline
 * data binding. The TemplateControl receiver only makes them callable on a control, and every
 * helper except bindInlineTag ignores it.
 */
using System;
using System.Web;
using System.Web.Hosting;
using System.Web.Security;
using System.Web.UI;
namespace Dalravik.WEB
{
	public static class LINQ
	{
		public static string getFilePath(this TemplateControl a, string virtualPath) => HostingEnvironment.MapPath(virtualPath);

		public static void signIn(this TemplateControl a, string userName, bool addCookie)
		{
			FormsAuthentication.SetAuthCookie(userName, addCookie);
		}
		public static void signOut(this TemplateControl a, bool redirectRoot = false)
		{
			FormsAuthentication.SignOut();
			// Abandoning the session after clearing the auth cookie drops server-side state too;
			// Redirect with true ends the response by raising ThreadAbortException.
			HttpContext.Current.Session.Abandon();
			if (redirectRoot) {
				HttpContext.Current.Response.Redirect("/", true);
			}
		}

		public static HttpCookie getCookie(this TemplateControl a, string key)
		{
			return HttpContext.Current.Request.Cookies[key];
		}

		public static HttpCookie setCookie(this TemplateControl a, string key, object value, int expireDay = 100)
		{
			HttpCookie cookie = HttpContext.Current.Response.Cookies[key];
			cookie.Value = value.ToString();
			// With expireDay 0 or less no expiry is set, leaving a session cookie; the default 100
			// keeps it for 100 days from now.
			if (expireDay > 0) cookie.Expires=System.DateTime .Now .AddDays(expireDay);
			return cookie;
		}

		public static HttpCookie deleteCookie(this TemplateControl a, string key)
		{
			HttpCookie cookie	= HttpContext.Current.Response.Cookies[key];
			// A past expiry tells the browser to discard the cookie.
			cookie.Expires = DateTime.Now.AddDays(-1d);
			return cookie;
		}

		public static void bindInlineTag(this TemplateControl source, bool header = true)
		{ if (!source.Page.IsPostBack) {
			if (header) {
				source.Page.Header.DataBind();
			} else {
				source.Page.DataBind();
			}
		} }
	}
}

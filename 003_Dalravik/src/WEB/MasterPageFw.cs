/*
 * Base master page adding Spring.NET object lookup and forms-authentication helpers for sign-in,
 * sign-out and the current user.
 */
using System;
using System.Web;
using System.Web.Security;
using System.Web.UI;
using Spring.Web.UI;

namespace Dalravik.WEB
{
    public class MasterPageFw : Spring.Web.UI.MasterPage
    {
        protected T GetObject<T>(string objid)
        {
            // Throws InvalidCastException if the stored object is not a T.
            return (T) ApplicationContext[objid];
        }

        protected void LogOn(String id, bool addCookie)
        {
            // addCookie is the persistent-cookie flag; false gives a cookie that ends with the
            // browser session.
            FormsAuthentication.SetAuthCookie(id, addCookie);
        }

        protected bool LoggedOn
        {
            get { return Request.IsAuthenticated; }
        }

        protected String AuthID
        {
            get
            {
                var u = HttpContext.Current.User;
                return u.Identity.IsAuthenticated ? u.Identity.Name : string.Empty;
            }
        }

        protected virtual void LogOff()
        {
            try
            {
                // Cookie and session are cleared before Redirect, which ends the response.
                FormsAuthentication.SignOut();
                Session.Abandon();
                Response.Redirect("/");
            }
            catch
            {

            }
        }

        protected bool IsFirstLoad
        {
            get { return !IsPostBack;}
        }
    }
}

/*
 * Sends requests for files under the application's "file/" folder to an anti-leech page unless
 * another page on the same host linked to them. Application_Start computes the normalized
 * application root once, and Application_BeginRequest reads it on every request.
 */
using System;
using System.Web;
using System.Web.SessionState;

namespace BaseGlobal
{
    public class Global : System.Web.HttpApplication
    {
        private static string AppRoot = "";
        private static int    nApplicationPathLength = 0;

        protected void Application_Start(Object sender, EventArgs e)
        {
            AppRoot = HttpContext.Current.Request.ApplicationPath.Replace("\\","/").ToLower();
			// A trailing slash is added only when missing: "/Site" becomes "/site/", while "/"
			// stays "/" because its last slash sits at index 0.
			if (AppRoot.LastIndexOf("/") < AppRoot.Length-1)
				AppRoot += "/";

            try
            {
                // Counts the path plus its following slash, except for the root: "/site" gives 6,
                // "/" gives 1.
                nApplicationPathLength = HttpContext.Current.Request.ApplicationPath.Length;
                
                if (HttpContext.Current.Request.ApplicationPath != "/")
                    nApplicationPathLength++;
            }
            catch
            {}
        }

        protected void Session_Start(Object sender, EventArgs e)
        {
        }

        protected void Application_BeginRequest(Object sender, EventArgs e)
        {
            // The path is lowercased to match AppRoot, and index 0 means it starts with the
            // "file/" prefix.
            if (HttpContext.Current.Request.Path.ToLower().IndexOf(AppRoot+"file/")==0)
            {
                // Short-circuit evaluation keeps UrlReferrer.Host from being read when there is no
                // referrer.
                if (HttpContext.Current.Request.UrlReferrer == null ||
                    HttpContext.Current.Request.Url.Host != HttpContext.Current.Request.UrlReferrer.Host)
                {
                    // Rewriting serves the page on the server side, so the browser keeps the
                    // requested URL.
                    HttpContext.Current.RewritePath(AppRoot+"GTool/AntiLeech.aspx");
                }
            }    
        }

        protected void Application_AuthenticateRequest(Object sender, EventArgs e)
        {
        }

        protected void Application_Error(Object sender, EventArgs e)
        {
        }

        protected void Session_End(Object sender, EventArgs e)
        {
        }

        protected void Application_End(Object sender, EventArgs e)
        {
        }
    }
}

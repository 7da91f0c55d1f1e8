using System;
using ReposSession;
using XPBroker;

namespace ASP
{

  [System.Runtime.CompilerServices.CompilerGlobalScopeAttribute()]
  public class global_asax : System.Web.HttpApplication
  {

    void Application_Start(object sender, EventArgs e)
    {
      // Code that runs on application startup
      TReposSession.CoInitializeSecurity(IntPtr.Zero, -1, IntPtr.Zero, IntPtr.Zero, 3, 3, IntPtr.Zero, 0, IntPtr.Zero);
    }

    void Application_End(object sender, EventArgs e)
    {
      //  Code that runs on application shutdown
      XMLBroker.LogoutGuestBroker();
    }
        
    void Application_Error(object sender, EventArgs e)
    { // Code that runs when an unhandled error occurs
      Exception err = Server.GetLastError();
      var Container = TReposSession.ReposSession();
      if (Container!=null)
      {
        if (err.InnerException != null)
        {
          TReposSession.ReposSession().LastErr = err.InnerException.Message;
        }else
          TReposSession.ReposSession().LastErr = err.Message;
        
        TReposSession.ReposSession().LastErrURL = Request.Url.ToString();
      }
      // GetLastError must be read before ClearError, and ClearError must run before the redirect
      // so the default error page does not replace DisplayError.aspx.
      Server.ClearError(); //don't move this before GetLastError, or you'll get null err
      if (System.Web.HttpContext.Current != null && System.Web.HttpContext.Current.Response != null)
        System.Web.HttpContext.Current.Response.Redirect("~/WebUI/DisplayError.aspx");
    }

    void Session_Start(object sender, EventArgs e)
    {
      // Code that runs when a new session is started

      XMLBroker.ProcessAbandonedSessions();
      
      // The container must be stored in Session before the parameterless ReposSession() calls
      // below, which read it back from the current session.
      Session["Container"] = new TReposSession(Session);
      // this will create one instance of the broker per SessionID, 
      TReposSession.ReposSession().Initialize();

      TReposSession.ReposSession(Session).SessionStartURL = Request.RawUrl;
      // Only sessions that start on index.aspx, default.aspx or getfile.aspx are marked valid; a
      // session first seen on any other page starts invalid. The match is a case-insensitive
      // substring test anywhere in the raw URL, query string included.
      if (Request.RawUrl.ToLower().IndexOf("index.aspx") < 0 && Request.RawUrl.ToLower().IndexOf("default.aspx") < 0 && Request.RawUrl.ToLower().IndexOf("getfile.aspx") < 0)
        TReposSession.ReposSession(Session).IsSessionValid = false;
      else
        TReposSession.ReposSession(Session).IsSessionValid = true;

      TReposSession.ReposSession().ResetSigniture();
      TReposSession.ReposSession().processSessionUser();

    }

    void Session_End(object sender, EventArgs e)
    {
      // Code that runs when a session ends. 
      // Note: The Session_End event is raised only when the sessionstate mode
      // is set to InProc in the Web.config file. If session mode is set to StateServer 
      // or SQLServer, the event is not raised.

      TReposSession Container = TReposSession.ReposSession(Session);
      if (Container != null)
      {
        Container.SqlConn.Close();
        //but better we save it up there for reuse
        if (Container.Broker != null && Container.Broker.SessionID > 0 && !Container.IsGuest)
          XMLBroker.AddAbandonedSessionId(Container.Broker.SessionID);

      }
    }


    protected void Application_AcquireRequestState(Object sender, EventArgs e)
    {
      //if Thread Locale is not set, ObjectDataSource will throw exception in Sorting and TextBoxes Grid
      var Container = TReposSession.ReposSession();
      // Persian is the default whenever there is no session container, for example on handlers
      // that run without session state.
      var Culture = "fa";
      if (Container != null && !Container.langIsFarsi)
        Culture = "en";

      System.Threading.Thread.CurrentThread.CurrentUICulture = new System.Globalization.CultureInfo(Culture);
      System.Threading.Thread.CurrentThread.CurrentCulture = System.Globalization.CultureInfo.CreateSpecificCulture(Culture);

      if (Container != null)
      {
        //fisrt how some possible url params must be initialized here 
        InitURLParams();

        // DisplayError.aspx and Login.aspx are skipped so that resolving the user on those pages
        // cannot start another redirect loop.
        if (Container.UserAcc < 1 && !Container.IsLogingIn && Request.RawUrl.IndexOf("/DisplayError.aspx") < 0 && Request.RawUrl.IndexOf("/Login.aspx") < 0)
          Container.processSessionUser();

        if (Container.IsLogingIn)
        {
          // The flag is cleared before redirecting because Response.Redirect ends the request, and
          // the Login.aspx request must not redirect again.
          Container.IsLogingIn = false; //only one time at a time is allowed
          Response.Redirect("~/WebUI/Login.aspx");
        }
      }
    }

    void InitURLParams()
    {
      if (!string.IsNullOrEmpty(Request.QueryString["_HPURL"]))
        ReposSession.TReposSession.ReposSession().HomePageUrl = Request.QueryString["_HPURL"];

      // Any lang value other than "fa", in any casing, switches the session to English.
      if (!string.IsNullOrEmpty(Request.QueryString["lang"]))
        ReposSession.TReposSession.ReposSession().langIsFarsi = (Request.QueryString["lang"].ToUpper() == "FA");

      if (!string.IsNullOrEmpty(Request.QueryString["_HideMenu"]))
        ReposSession.TReposSession.ReposSession().HideMenu = (Request.QueryString["_HideMenu"] == "1");
    }

    void Application_EndRequest(Object sender, EventArgs e)
    {
      System.Web.HttpApplication application = sender as System.Web.HttpApplication;
      // The session cookie is only present in the response when ASP.NET issued or changed it, so
      // only those responses get the one-day expiry.
      for (int i = 0; i < application.Response.Cookies.AllKeys.Length; i++)
      {
        string name = application.Response.Cookies.AllKeys[i];
        if (name == "ASP.NET_SessionId")
          application.Response.Cookies["ASP.NET_SessionId"].Expires = DateTime.Now.AddMinutes(StdCookieTimeOut);
      }
    }
    
    /// <summary>
    /// Minutes in one day: 1440 = 24 * 60.
    /// </summary>
    const int StdCookieTimeOut = 1440;


  }
}

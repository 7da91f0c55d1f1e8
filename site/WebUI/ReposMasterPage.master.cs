/*
 * Runs on every load of the repository site's page frame. It reads display preferences from the
 * preferences cookie and settings from the current repository session. It turns these into keyed
 * script assignments and gives them to a response filter. It also sets the login cell, the title
 * cell and the stylesheet link. The click handlers for the header links redirect to other pages.
 * Most of them go through GetCompleteUrl, which chains GetLangParameter, GetHomePageUrl and
 * GetHideMenuParam so the target page gets the session's language, home page and menu setting as
 * query parameters.
 */
using System;
using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using System.Web.UI.HtmlControls;

public partial class ReposMasterPage : System.Web.UI.MasterPage
{
    /// <summary>
    /// Search id from the CurSrchid query value. It stays 0 when the value is absent, and
    /// int.TryParse also sets it to 0 when the value is not a whole number.
    /// </summary>
    public int _CurSrchid = 0;
    protected void Page_Load(object sender, EventArgs e)
    {
        // These defaults hold when there is no cookie or a value fails to parse. Parsed numbers
        // are written out again with ToString, so a cookie value "+25" reaches the script as 25,
        // and "abc" leaves the default 10.
        HttpCookie Prefs = Request.Cookies["preferences"];
        string resCount = "10";
        string contentCount = "10";
        string playFilter = "false";
        string briefFields = string.Empty;
        string briefDesc = "0";
        if (Prefs != null)
        {
            int count;
            bool filter;
            if (int.TryParse(Prefs.Values["ResCount"], out count))
                resCount = count.ToString();
            if (int.TryParse(Prefs.Values["ContentCount"], out count))
                contentCount = count.ToString();
            
            // bool.TryParse accepts any casing, such as "True". The value is then written as
            // lowercase true or false so it forms a valid script literal.
            if (bool.TryParse(Prefs.Values["playFilter"], out filter))
                playFilter = filter ? "true" : "false";
        }
        
        // The filter wraps the current output filter. It is assigned to Response.Filter only after
        // every entry is added, and each key is added at most once per request.
        ReplaceFilter replacefilter = new ReplaceFilter(Response.Filter);

        if (ReposSession.TReposSession.ReposSession() != null)
        {
            briefFields = ReposSession.TReposSession.ReposSession().SimRep.BriefFields;
            briefDesc = ReposSession.TReposSession.ReposSession().SimRep.BriefDescKind.ToString();
            ReposSession.TReposSession session = ReposSession.TReposSession.ReposSession();
            // Lang=1 is written for Farsi and Lang=0 otherwise. Without a session the else branch
            // further down also writes 1.
            if (session.langIsFarsi)
                replacefilter.replaceList.Add("LANGUAGE", " Doc_Resource.Lang=1;");
            else
                replacefilter.replaceList.Add("LANGUAGE", " Doc_Resource.Lang=0;");

            // The login cell shows only when authentication is not Windows and the request is not
            // on the anonymous path. Without a session it keeps its markup visibility.
            if (ReposSession.TReposSession.ReposSession().SimRep.AuthenticationMode == Repository.TAuthenticationMode.authWindows || ReposSession.TReposSession.ReposSession().IsCallingFromAnonymousPath()) {
                login_td.Visible = false;
            }
            else {
                login_td.Visible = true;
            }


            if (session.langIsFarsi)
            {
                title_td.InnerText = session.SimRep.CenterName;
            }
            else
            {
                title_td.InnerText = session.SimRep.CenterEName;
            }
        }
        else
        {
            replacefilter.replaceList.Add("LANGUAGE", " Doc_Resource.Lang=1;");

        }
        replacefilter.replaceList.Add("RESULTCOUNT", " SearchResult.ResCountPerPage =  " + resCount);
        replacefilter.replaceList.Add("CONTENTCOUNT", " SearchResult.ChildCountPerPage =  " + contentCount);
        replacefilter.replaceList.Add("PLAYFILTER", " SearchResult.DoPlayFilter =  " + playFilter);
        // JavaScriptStringEncode escapes quotes and backslashes so the field list stays inside the
        // double-quoted script string.
        replacefilter.replaceList.Add("OUTPUTORDER", " SearchResult.OutputOrder =  \"" + HttpUtility.JavaScriptStringEncode(briefFields) + "\"");
        replacefilter.replaceList.Add("DESCKIND", " SearchResult.DescKind =  " + briefDesc);
        // HPURL is added only when there is a session. HIDEMENU, below, is added on every path and
        // is true when there is no session.
        if (ReposSession.TReposSession.ReposSession() != null)
            replacefilter.replaceList.Add("HPURL", " Doc_Resource.HomePageUrl =  \"" + HttpUtility.JavaScriptStringEncode(ReposSession.TReposSession.ReposSession().HomePageUrl) + "\"");
        if (ReposSession.TReposSession.ReposSession() == null || ReposSession.TReposSession.ReposSession().HideMenu)
            replacefilter.replaceList.Add("HIDEMENU", " Doc_Resource.HideMenu = true");
        else
            replacefilter.replaceList.Add("HIDEMENU", " Doc_Resource.HideMenu = false");
        Response.Filter = replacefilter;

        // A SiteDir resource value of X gives ../Common/Styles/X/DLMain.css.
        repCss.Href = "../Common/Styles/" + GetGlobalResourceObject("resource", "SiteDir") + "/" + "DLMain.css";
        if(Request.QueryString["CurSrchid"] != null)
            int.TryParse(Request.QueryString["CurSrchid"], out _CurSrchid);

    }
    /// <summary>
    /// Language, home page and hide-menu setting are read before Session.Abandon, so the Login.aspx
    /// redirect can still carry them.
    /// </summary>
    protected void lnk_logout_Click(object sender, EventArgs e)
    {
         string lang = "fa";
         if (!ReposSession.TReposSession.ReposSession().langIsFarsi)
             lang = "en";
         string homePageUrl = ReposSession.TReposSession.ReposSession().HomePageUrl;
         bool hideMenu = ReposSession.TReposSession.ReposSession().HideMenu;
         Session.Abandon();        
         string redirectUrl = "Login.aspx?lang=" + lang + "&_HPURL=" + HttpUtility.UrlEncode(homePageUrl);
         if (hideMenu)
             redirectUrl += "&_HideMenu=1";
         Response.Redirect(redirectUrl );
    }
    protected void lnk_preferences_Click(object sender, EventArgs e)
    {
        Response.Redirect(GetCompleteUrl("Preferences.aspx"));
    }
    /// <summary>
    /// Flips the session language and reloads the page. AppRelativeCurrentExecutionFilePath has no
    /// query string, so values such as CurSrchid are dropped.
    /// </summary>
    protected void lnk_lang_Click(object sender, EventArgs e)
    {
        ReposSession.TReposSession ses = ReposSession.TReposSession.ReposSession();
        ses.langIsFarsi = !ses.langIsFarsi;
        Response.Redirect(Request.AppRelativeCurrentExecutionFilePath);
    }
    /// <summary>
    /// A null or empty HomePageUrl falls back to Index.aspx. Otherwise the stored URL is used as
    /// is, with no lang parameter.
    /// </summary>
    protected void lnk_home_Click(object sender, EventArgs e)
    {
        string hPurl = ReposSession.TReposSession.ReposSession().HomePageUrl;
        if (string.IsNullOrEmpty(hPurl))
            hPurl = "Index.aspx";
        Response.Redirect(hPurl);
    }
    protected void Lnk_newSrch_Click(object sender, EventArgs e)
    {
        Response.Redirect(GetCompleteUrl("SearchFile.aspx?_status=1"));
        
    }
    protected void Lnk_TreeView_Click(object sender, EventArgs e)
    {
        Response.Redirect(GetCompleteUrl("TreeBrowse.aspx"));


    }
    
    /// <summary>
    /// Uses ? when the URL has no query yet and &amp; otherwise, so "TreeBrowse.aspx" becomes
    /// "TreeBrowse.aspx?lang=en".
    /// </summary>
    private string GetLangParameter(string ARawUrl) {
        if(ARawUrl.IndexOf("?") < 0 )
            ARawUrl += "?";
        else
            ARawUrl += "&";
        if(ReposSession.TReposSession.ReposSession().langIsFarsi)
            ARawUrl += "lang=fa";
        else 
            ARawUrl += "lang=en"; 
        return ARawUrl;
    }
    private string GetHomePageUrl(string ARawUrl)  {
        if(ARawUrl.IndexOf("?") < 0 )
            ARawUrl += "?";
        else
            ARawUrl += "&";
        ARawUrl +="_HPURL="+HttpUtility.UrlEncode(ReposSession.TReposSession.ReposSession().HomePageUrl);
        return ARawUrl;
    }
    /// <summary>
    /// Returns an empty string when HideMenu is off. GetCompleteUrl checks HideMenu before calling,
    /// so that branch is not reached from there.
    /// </summary>
    private string GetHideMenuParam(string ARawUrl) {
        if (ReposSession.TReposSession.ReposSession().HideMenu) {
            if(ARawUrl.IndexOf("?") < 0 )
                ARawUrl += "?";
            else
                ARawUrl += "&";
            return ARawUrl + "_HideMenu=1";
        }
        return "";

    }
    /// <summary>
    /// For a Farsi session with home page Home.aspx and HideMenu on, "SearchFile.aspx?_status=1"
    /// becomes "SearchFile.aspx?_status=1&amp;lang=fa&amp;_HPURL=Home.aspx&amp;_HideMenu=1".
    /// </summary>
    private string GetCompleteUrl(string ARawUrl) {
        ARawUrl = GetLangParameter(ARawUrl);
        if (ReposSession.TReposSession.ReposSession().HomePageUrl != string.Empty)
            ARawUrl = GetHomePageUrl(ARawUrl);
        if (ReposSession.TReposSession.ReposSession().HideMenu)
            ARawUrl = GetHideMenuParam(ARawUrl);
        return ARawUrl;
    }
}

/*
 * Entry page that builds the search and tree-browse URLs, completes them with session-derived
 * language, home-page and hide-menu parameters, and may redirect at once based on _CMD. _CMD 1
 * sends the user to the search page and _CMD 2 to the tree browser, forwarding the _NV and _NVT
 * node parameters when both are given; other values fall through to rendering the page. These
 * helpers tolerate a missing session: they default to Farsi and add no other parameters.
 */
using System;
using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using pelreNoEMURepos;
using ReposSession;

public partial class Index : pelreNoEMURepos.ReposBasePage
{
    /// <summary>
    /// Page_Load overwrites these public URLs with their completed forms.
    /// </summary>
    public string _url_SrchFile = "SearchFile.aspx";
    public string _url_BrowseTree = "TreeBrowse.aspx";

    private string _SrchCmd = "1";
    private string _BrowseCmd = "2";

    protected void Page_Load(object sender, EventArgs e)
    {
        // The #&sd=1 suffix is a fragment placed after the whole query, so the browser does not
        // send it to the server as a query parameter. Example: with no session this gives
        // SearchFile.aspx?lang=fa#&sd=1.
        _url_SrchFile = GetCompleteUrl(_url_SrchFile) + "#&sd=1";
        _url_BrowseTree = GetCompleteUrl(_url_BrowseTree);
            

        if (!string.IsNullOrEmpty(Request.QueryString["_CMD"]))
        {
            if (Request.QueryString["_CMD"].ToString() == _SrchCmd)
            {
                // Response.Redirect ends the response, so the script registration at the end is
                // not reached when a redirect happens.
                Response.Redirect(_url_SrchFile);
            }
            else if (Request.QueryString["_CMD"].ToString() == _BrowseCmd)
            {
                // Both node parameters must be non-empty; if either is missing, neither is
                // forwarded and the tree opens without them.
                if (
                    (!string.IsNullOrEmpty(Request.QueryString["_NV"]))
                    &&
                    (!string.IsNullOrEmpty(Request.QueryString["_NVT"]))
                   )
                {   
                    if (_url_BrowseTree.IndexOf("?") < 0)
                    {
                        _url_BrowseTree = _url_BrowseTree + "?";
                    }
                    else
                    {
                        _url_BrowseTree = _url_BrowseTree + "&";
                    }
                    // Node values are URL-encoded so characters such as & or = in them cannot
                    // split the query.
                    _url_BrowseTree = _url_BrowseTree
                                      + "_NV=" + HttpUtility.UrlEncode(Request.QueryString["_NV"].ToString())
                                      + "&_NVT=" + HttpUtility.UrlEncode(Request.QueryString["_NVT"].ToString())
                                      ;
                }
                Response.Redirect(_url_BrowseTree);
            }
        }

        this.Page.ClientScript.RegisterStartupScript(typeof(Page), "LoadScript", "<script language=javascript type='text/javascript'> setActiveMenu(); </script>");
    }

    private string GetLangParameter(string ARawUrl)
    {
        if (ARawUrl.IndexOf("?") < 0)
        {
            ARawUrl = ARawUrl + "?";
        }
        else
        {
            ARawUrl = ARawUrl + "&";
        }

        // A missing session is treated as Farsi.
        if (TReposSession.ReposSession() == null || TReposSession.ReposSession().langIsFarsi)
        {
            ARawUrl = ARawUrl + "lang=fa";
        }
        else
        {
            ARawUrl = ARawUrl + "lang=en";
        }
        return ARawUrl;
    }

    private string GetHomePageUrl(string ARawUrl)
    {
        if (TReposSession.ReposSession() == null)
        {
            return string.Empty;
        }

        if (ARawUrl.IndexOf("?") < 0)
        {
            ARawUrl = ARawUrl + "?";
        }
        else
        {
            ARawUrl = ARawUrl + "&";
        }

        ARawUrl = ARawUrl + "_HPURL=" + HttpUtility.UrlEncode(TReposSession.ReposSession().HomePageUrl);
        return ARawUrl;
    }

    private string GetHideMenuParam(string ARawUrl)
    {
        if (TReposSession.ReposSession() == null)
        {
            return string.Empty;
        }

        if (TReposSession.ReposSession().HideMenu)
        {
            if (ARawUrl.IndexOf("?") < 0)
            {
                ARawUrl = ARawUrl + "?";
            }
            else
            {
                ARawUrl = ARawUrl + "&";
            }
            return ARawUrl + "_HideMenu=1";
        }
        else
        {
            return "";
        }
    }

    /// <summary>
    /// GetHomePageUrl and GetHideMenuParam are only called when a session is present, so their
    /// empty-string returns for a missing session do not reach this result.
    /// </summary>
    private string GetCompleteUrl(string ARawUrl)
    {
        ARawUrl = GetLangParameter(ARawUrl);
        if (TReposSession.ReposSession() != null)
        {
            if (TReposSession.ReposSession().HomePageUrl != string.Empty)
            {
                ARawUrl = GetHomePageUrl(ARawUrl);
            }
            if (TReposSession.ReposSession().HideMenu)
            {
                ARawUrl = GetHideMenuParam(ARawUrl);
            }

        }
        return ARawUrl;
    }
}

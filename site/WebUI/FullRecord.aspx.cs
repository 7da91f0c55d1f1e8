/*
 * Record-detail page: Page_Load reads the record id, holder key and mode from the query string
 * into public fields and registers a script that loads the full record on the client. Its three
 * links redirect to the search page with a _status value, and GetCompleteUrl completes each URL
 * with language, home-page and hide-menu parameters from the session.
 */
using System;
using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;

public partial class WebUI_FullRecord : pelreNoEMURepos.ReposBasePage
{
    public int _do_id = 0;
    public int _holderkey = 0;
    public string _mode = "";

    protected void Page_Load(object sender, EventArgs e)
    {
        // Fields stay 0 or empty when a parameter is absent; int.Parse throws FormatException when
        // doID or _hk is present but not numeric.
        if (Request.QueryString["doID"] != null)
        {
            _do_id = int.Parse(Request.QueryString["doID"].ToString());
        }
        if (Request.QueryString["_hk"] != null)
        {
            _holderkey = int.Parse(Request.QueryString["_hk"].ToString());
        }
        if (Request.QueryString["_mode"] != null)
        {
            _mode = Request.QueryString["_mode"].ToString();
        }
        this.Page.ClientScript.RegisterStartupScript(typeof(Page), "LoadScript", "<script language=javascript type='text/javascript'> GetFullRecord(true); Doc_Resource.PageID = PageKinds.FullRecord; setActiveMenu();</script>");
    }

    protected void Lnk_newSrch_Click(object sender, EventArgs e)
    {
        Response.Redirect(GetCompleteUrl("SearchFile.aspx?_status=1"));
    }

    protected void Lnk_srchResult_Click(object sender, EventArgs e)
    {
        // On a postback Page_Load runs before this click handler, so _holderkey has already been
        // read again from the current query string.
        Response.Redirect(GetCompleteUrl("SearchFile.aspx?_status=2&_hk=" + _holderkey));
    }

    protected void Lnk_History_Click(object sender, EventArgs e)
    {
        Response.Redirect(GetCompleteUrl("SearchFile.aspx?_status=3"));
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

        if (ReposSession.TReposSession.ReposSession().langIsFarsi)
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
        if (ARawUrl.IndexOf("?") < 0)
        {
            ARawUrl = ARawUrl + "?";
        }
        else
        {
            ARawUrl = ARawUrl + "&";
        }

        // A null HomePageUrl passes GetCompleteUrl's comparison with string.Empty, and
        // UrlEncode(null) returns null, which gives an empty _HPURL= value.
        ARawUrl = ARawUrl + "_HPURL=" + HttpUtility.UrlEncode(ReposSession.TReposSession.ReposSession().HomePageUrl);
        return ARawUrl;
    }

    private string GetHideMenuParam(string ARawUrl)
    {
        if (ReposSession.TReposSession.ReposSession().HideMenu)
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
    /// Appends lang, then _HPURL when HomePageUrl is not empty, then _HideMenu=1 when HideMenu is
    /// set; each helper chooses ? or &amp; depending on whether a query already exists. Example: a
    /// Farsi session with HomePageUrl "h" and HideMenu true turns SearchFile.aspx?_status=1 into
    /// SearchFile.aspx?_status=1&amp;lang=fa&amp;_HPURL=h&amp;_HideMenu=1. A session must exist,
    /// because it is read without a null check.
    /// </summary>
    private string GetCompleteUrl(string ARawUrl)
    {
        ARawUrl = GetLangParameter(ARawUrl);
        if (ReposSession.TReposSession.ReposSession().HomePageUrl != string.Empty)
        {
            ARawUrl = GetHomePageUrl(ARawUrl);
        }
        if (ReposSession.TReposSession.ReposSession().HideMenu)
        {
            ARawUrl = GetHideMenuParam(ARawUrl);
        }
        return ARawUrl;
    }
}

/*
 * Registers startup script that calls WAVInit with the integer hash code of the session's
 * Signiture rather than its value, then sets the page kind and menu; a session must exist.
 */
using System;
using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;

public partial class WebUI_WebAVViewr : pelreNoEMURepos.ReposBasePage
{
    protected void Page_Load(object sender, EventArgs e)
    {
        this.Page.ClientScript.RegisterStartupScript(typeof(Page), "LoadScript", "<script language=javascript type='text/javascript'>WAVInit(" + ReposSession.TReposSession.ReposSession().Signiture.GetHashCode() + "); Doc_Resource.PageID = PageKinds.WebPageViewer; setActiveMenu();</script>");
    }
}

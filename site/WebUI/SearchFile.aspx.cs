/*
 * Search page that reads a status string and a holder key from the query string into public fields
 * and registers a script that loads the search contents on the client. int.Parse throws
 * FormatException when _hk is present but not numeric. The date box change handler writes the
 * box's text, HTML-encoded, into the response.
 */
using System;
using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using pelreNoEMURepos;
using ReposSession;

public partial class WebUI_SearchFile : pelreNoEMURepos.ReposBasePage
{
    public string _status = "0";
    public int _holderkey = 0;

    protected void Page_Load(object sender, EventArgs e)
    {
        if (Request.QueryString["_status"] != null)
        {
            _status = Request.QueryString["_status"].ToString();
        }
        if (Request.QueryString["_hk"] != null)
        {
            _holderkey = int.Parse(Request.QueryString["_hk"].ToString());
        }

        this.Page.ClientScript.RegisterStartupScript(typeof(Page), "LoadScript", "<script language=javascript type='text/javascript'> getContents(); loadSearchPage(); Doc_Resource.PageID = PageKinds.Search; setActiveMenu();</script>");
    }

    protected void tbCreateDateFrom_TextChanged(object sender, EventArgs e)
    {
        Response.Write(HttpUtility.HtmlEncode(((TextBox)sender).Text));
    }
    
}

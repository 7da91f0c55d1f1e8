/*
 * Tree-browse page that opens a node on the client: the node value and type from _NV and _NVT,
 * defaulting to "0" and empty, are escaped by JsEncode and placed in quoted arguments of an
 * ExpandNode call in the startup script.
 */
using System;
using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using pelreNoEMURepos;
using ReposSession;

public partial class WebUI_TreeBrowse : pelreNoEMURepos.ReposBasePage
{
    private string _nodeVal = "0";
    private string _nodeValType = "";

    protected void Page_Load(object sender, EventArgs e)
    {
        if (!string.IsNullOrEmpty(Request.QueryString["_NV"]))
        {
            _nodeVal = Request.QueryString["_NV"].ToString();
        }
        if (!string.IsNullOrEmpty(Request.QueryString["_NVT"]))
        {
            _nodeValType = Request.QueryString["_NVT"].ToString();
        }
        this.Page.ClientScript.RegisterStartupScript(typeof(Page), "LoadScript", "<script language=javascript type='text/javascript'>srchFlag = 1; ExpandNode('" + JsEncode(_nodeVal) + "', false, false, '" + JsEncode(_nodeValType) + "'); Doc_Resource.PageID = PageKinds.BrowseTree; setActiveMenu();</script>");
    }

    /// <summary>
    /// Backslashes are doubled first so the backslashes added by later replacements are not doubled
    /// again, and angle brackets become \x3c and \x3e so a value cannot end the script element.
    /// Example: O'Brien becomes O\'Brien.
    /// </summary>
    private static string JsEncode(string value)
    {
        return value.Replace("\\", "\\\\").Replace("'", "\\'").Replace("\"", "\\\"")
                    .Replace("<", "\\x3c").Replace(">", "\\x3e").Replace("\r", "\\r").Replace("\n", "\\n");
    }
}

/*
 * Every request for this page is answered with an HTTP redirect to WebUI/Index.aspx.
 */
using System;
using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;

public partial class _Default : System.Web.UI.Page
{
    protected void Page_Load(object sender, EventArgs e)
    {
        // The relative path resolves against this page's folder, and this overload ends the
        // response.
        Response.Redirect("WebUI/Index.aspx");

    }
}

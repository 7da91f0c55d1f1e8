/*
 * Lets the user edit three display preferences kept in a preferences cookie: result count, content
 * count and whether the filter is shown. The first load fills the controls from the cookie or from
 * defaults and remembers the referring page in a hidden field. Saving writes the cookie and
 * returns to that page when it is an http or https address on the same host.
 */
using System;
using System.Collections.Specialized;
using System.Linq;
using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using pelreNoEMURepos;
using ReposSession;

public partial class WebUI_Preferences : pelreNoEMURepos.ReposBasePage
{
    protected void Page_Load(object sender, EventArgs e)
    {
        if (Page.IsPostBack == true)
        {
            return;
        }

        // Defaults are 10, 10 and false; once a cookie exists its values replace all three, and a
        // missing subkey yields null for that value.
        HttpCookie preference = Request.Cookies["preferences"];

            string  _ResCount    = "10";
            string  _ContentCount = "10";
            string  _playFilter=   "false";

        if (preference != null)
        {
            _ResCount = preference.Values["ResCount"];
            _ContentCount = preference.Values["ContentCount"];
            _playFilter = preference.Values["playFilter"];
        }
        //attach values to controls
        cbResCount.Text = _ResCount;
        cbContentCount.Text = _ContentCount;
        chbShowFilter.Checked = (_playFilter == "true");

        // Without a referrer the return target falls back to the default page.
        pre_page.Value = Request.UrlReferrer != null ? Request.UrlReferrer.ToString() : "../Default.aspx";
    }
    
    protected void lnk_save_Click(object sender, EventArgs e)
    {
        //create a cookie
        HttpCookie newCookie = new HttpCookie("preferences");

        //create collection and add value
        NameValueCollection Values = new NameValueCollection();

        // The subkey names written here must match the ones Page_Load reads back.
        Values.Add("ResCount", cbResCount.Text);
        Values.Add("ContentCount", cbContentCount.Text);

        if (this.chbShowFilter.Checked)
            Values.Add("playFilter", "true");
        else
            Values.Add("playFilter", "false");

        //add collection to cookie
        newCookie.Values.Add(Values);

        //set expire to 90 days from now
        newCookie.Expires = DateTime.Now.AddDays(90);

        //put the cookie in the response object for the page
        Response.Cookies.Add(newCookie);
  
        Uri target;
        // A relative pre_page is resolved against the current URL; anything that is not http or
        // https, or is on another host, sends the user to the default page instead.
        if (Uri.TryCreate(Request.Url, pre_page.Value, out target)
            && (target.Scheme == Uri.UriSchemeHttp || target.Scheme == Uri.UriSchemeHttps)
            && string.Equals(target.Host, Request.Url.Host, StringComparison.OrdinalIgnoreCase))
        {
            Response.Redirect(target.AbsoluteUri);
        }
        else
        {
            Response.Redirect("../Default.aspx");
        }
    }
   
}

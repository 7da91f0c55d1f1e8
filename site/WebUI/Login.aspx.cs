/*
 * Login page. Page_Init shows a must-log-in notice when the URL carries a Redirect parameter, and
 * Page_Load offers a guest account when the session can name one, filling and locking the name and
 * password fields while the guest box is checked. The login handler refuses further attempts after
 * repeated failures, authenticates through the session, and on success goes to the stored redirect
 * address or the default page. A failed guest login abandons the session and restarts at the
 * default page; other failures show an IP-restriction or bad-credentials message and count the
 * failure.
 */
using System;
using System.Linq;
using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;

public partial class WebUI_LogIn : pelreNoEMURepos.ReposBasePage
{
  public string _GuestUserName = "";

  protected void Page_Init(object sender, EventArgs e)
  {
      // The notice appears only when the raw URL contains the exact text ?Redirect= after its
      // first character.
      if (this.Request.RawUrl.IndexOf("?Redirect=") > 0)
      {
          if (ReposSession.TReposSession.ReposSession().langIsFarsi)
              this.lbMessage.Text = "قبل از استفاده از سيستم بايد ابتدا کد کاربري و کلمه عبور خود را وارد نماييد.";
          else
              this.lbMessage.Text = "You need to login before you continue.";

          this.lbMessage.Visible = true;
      }
      else
          this.lbMessage.Visible = false;
  }

  protected void Page_Load(object sender, EventArgs e)
  {
      this.Page.ClientScript.RegisterStartupScript(typeof(Page), "LoadScript", "<script language=javascript type='text/javascript'> Doc_Resource.PageID = PageKinds.Login; setActiveMenu(); </script>");

      // The guest name is looked up on every request, postbacks included, because the field
      // lock-down below needs it each time.
      _GuestUserName = ReposSession.TReposSession.ReposSession().FindAnonymousUserName();
      // Checkbox defaults are set only on the first request; after that the posted checkbox state
      // decides.
      if (!IsPostBack)
      {
          if (string.IsNullOrEmpty(_GuestUserName))
          {
              this.cbAnonymous.Checked = false;
              this.cbAnonymous.Visible = false;
          }
          else
          {
              this.edPass.Text = "";
              this.cbAnonymous.Checked = true;
              this.cbAnonymous.Visible = true;
          }
      }

      // While guest mode is checked, the name box is set to the guest name on every load,
      // overriding whatever was posted.
      if (this.cbAnonymous.Checked)
      {
          this.edName.Text = _GuestUserName;

          this.edName.Enabled = false;
          this.edPass.Enabled = false;
      }
      else
      {
          this.edName.Enabled = true;
          this.edPass.Enabled = true;
          this.edName.Focus();
      }
      
  }

  protected void btn_login_Click(object sender, EventArgs e)
  {
      bool IsAnonymous = false;
      string URLRedirects = string.Empty;
      bool isAccessRestricted = false;

      ReposSession.TReposSession session = ReposSession.TReposSession.ReposSession();

      // After the third counted failure the count is 3, so every later click throws before
      // authenticating; the count rises only on non-guest failures below and is not reset in this
      // page.
      if (session.LoginFailCount > 2)
      {
          if (session.langIsFarsi)
          {
              throw new System.Exception("تعداد دفعاتی که کدکاربری يا کلمه عبور نادرست وارد شده، از دفعات مجاز بيشتر می باشد.");
          }
          else
          {
              throw new System.Exception("You have exceeded the maximum limit of entering wrong Password.");
          }
      }

        

      // BasicAuthenticate reports through its ref arguments whether a guest account was used and
      // whether access from the client's location is restricted; these two decide the failure
      // path.
      if (session.BasicAuthenticate(this.edName.Text, this.edPass.Text, ref IsAnonymous, ref URLRedirects, ref isAccessRestricted))
      {
          session.IsSessionValid = true;

          if (!string.IsNullOrEmpty(session.RedirectAddress))
          {
              string finalR = session.RedirectAddress;
              // The stored address is cleared before redirecting so it is used only once.
              session.RedirectAddress = "";
              session.IsLogingIn = false;
              this.Response.Redirect(finalR);
          }
          else
          {
              Response.Redirect("../Default.aspx");
          }
      }
      else
      {
          if (IsAnonymous)
          {
              //redirect with parameters
              string lang = "fa";
              if (!ReposSession.TReposSession.ReposSession().langIsFarsi)
              {
                  lang = "en";
              }
              string HPURL = ReposSession.TReposSession.ReposSession().HomePageUrl;

              this.Session.Abandon();

              string defUrl = "../Default.aspx";
              defUrl = defUrl + "?Lang=" + lang;
              // _HPURL is always added here, with an empty value when the session has no home
              // page.
              defUrl = defUrl + "&_HPURL=" + HttpUtility.UrlEncode(HPURL);

              Response.Redirect(defUrl);
          }
          else
          {
              if (isAccessRestricted)
              {
                  if (ReposSession.TReposSession.ReposSession().langIsFarsi)
                      lbMessage.Text = "شما اجازه دسترسی به سيستم را از مکان (IP) فعلی نداريد.";
                  else
                      lbMessage.Text = "Your access to system from this location (IP) is restricted.";
              }
              else
              {
                  if (ReposSession.TReposSession.ReposSession().langIsFarsi)
                      lbMessage.Text = "کد کاربری يا کلمه عبور نادرست است";
                  else
                      lbMessage.Text = "Invalid Username or Password.";
              }

              lbMessage.Visible = true;
              // Only non-guest failures count toward the limit checked at the top.
              ReposSession.TReposSession.ReposSession().LoginFailCount++;
          }
      }
  }
}

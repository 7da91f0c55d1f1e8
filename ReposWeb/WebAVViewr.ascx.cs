/*
 * Renders the session's current file as a media viewer and lets a non-Windows user sign in as
 * someone else. Page_Load reads everything from the per-user object returned by
 * TReposSession.ReposSession(). It fills hidden inputs and the public F* fields: description,
 * thumbnail URL, download URL and user name. It also shows or hides the download, change-user and
 * message areas. On a postback from btnChangeUser, ASP.NET runs btnChangeUserClick after
 * Page_Load. It either redirects to WebPageView.aspx for the same file or shows an error in
 * lbMessage.
 */
using System;
using System.Linq;
using System.Web;
using System.Web.Profile;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using ASP;
using ReposSession;
using Repository;
using UserAccess;


public class Common_Controls_WebAVViewr : System.Web.UI.UserControl
{
    protected HtmlInputHidden HiddenFileID;
    protected HtmlInputHidden HiddenDetailKind;
    protected HtmlInputHidden HiddenIsContentSearchable;
    protected HtmlInputHidden HiddenIsKeywordSearchable;
    protected HtmlInputHidden HiddenUserName;
    protected Literal Literal1;
    protected HtmlGenericControl DownloadDiv;
    protected Literal Literal4;
    protected Literal Literal3;
    protected TextBox edUserName;
    protected Literal Literal5;
    protected TextBox edPassword;
    protected Literal Literal6;
    protected LinkButton btnChangeUser;
    protected HtmlGenericControl ChangeUserDiv;
    protected Label lbMessage;
    protected Literal Literal2;
    protected HtmlTableCell PlayerTD;

    /// <summary>
    /// Public fields start empty and are filled by Page_Load; FImageURL is only changed through
    /// ImageURL.
    /// </summary>
    public string FImageURL = string.Empty;
    public string FDODesc = string.Empty;
    public string FDOThumbURL = string.Empty;
    public string FDODownloadURL = string.Empty;
    public string FUserName = string.Empty;
    protected DefaultProfile Profile
    {
        get { return (DefaultProfile)Context.Profile; }
    }

    protected global_asax ApplicationInstance
    {
        get
        {
            return (global_asax)this.Context.ApplicationInstance;
        }
    }

    public string ImageURL
    {
        set
        {
            FImageURL = value;
        }
        get
        {
            return FImageURL;
        }
    }
    
    protected void Page_Load(object sender, EventArgs e)
    {
        // With no file info in the session, nothing can be rendered. The request is failed with an
        // exception whose text is the Farsi or the English message, chosen by langIsFarsi.
        if (TReposSession.ReposSession().WPVFileInfo == null)
        {
            if (TReposSession.ReposSession().langIsFarsi) throw new Exception("اتصال کاربر به سرور به مرور زمان قطع شده است. لطفا از پنجره خارج شده و دوباره متصل شويد.");
            throw new Exception("User session has expired. Please exit window and try to login again.");
        }

        HiddenFileID.Value = TReposSession.ReposSession().WPVFileInfo.FileID;
        HiddenDetailKind.Value = TReposSession.ReposSession().WPVFileInfo.DetailKind.ToString();

        FDODesc = TReposSession.ReposSession().WPVFileInfo.FileExtendDesc;
        // For a FileID of 42 this gives
        // "GetFile.aspx?FileId=42&cmd=Thumb&thmMaxSize=100&thmMode=UPTO".
        FDOThumbURL = "GetFile.aspx?FileId=" + TReposSession.ReposSession().WPVFileInfo.FileID.ToString() + "&cmd=Thumb&thmMaxSize=100&thmMode=UPTO";
        FUserName = TReposSession.ReposSession().UserName;

        // Only an access level exactly equal to atAllow gets the download link; any other TAccTypes
        // value hides it.
        if (TReposSession.ReposSession().WPVFileInfo.UserAcc == TAccTypes.atAllow)
        {
            DownloadDiv.Visible = true;
            FDODownloadURL = "GetFile.aspx?FileId=" + TReposSession.ReposSession().WPVFileInfo.FileID.ToString();
        }
        else
            DownloadDiv.Visible = false;

        // Under Windows authentication the change-user panel is never shown; any other mode shows
        // it.
        if (TReposSession.ReposSession().SimRep.AuthenticationMode == TAuthenticationMode.authWindows)
            ChangeUserDiv.Visible = false;
        else
        {
            // Set only on the first request, so a postback keeps the value posted back from the
            // browser.
            if (!Page.IsPostBack)
                HiddenUserName.Value = FUserName;
            ChangeUserDiv.Visible = true;
        }
        // Hidden on every load; btnChangeUserClick runs later in the same request and can show it
        // again after a failed sign-in.
        lbMessage.Visible = false;

        // Farsi pages align the player cell to the right, any other language to the left.
        if (TReposSession.ReposSession().langIsFarsi)
            PlayerTD.Align = "right";
        else
            PlayerTD.Align = "left";
    }
    protected void btnChangeUserClick(object sender, System.EventArgs e)
    {
        bool serverIsDown = false;
        string serverIsDownMsg = string.Empty;
        bool isInvalidIP = false;
        // BasicAuthenticate reports extra outcomes through ref flags; of these, only isInvalidIP
        // affects what this handler shows.
        if (TReposSession.ReposSession().BasicAuthenticate(edUserName.Text, edPassword.Text, ref serverIsDown, ref serverIsDownMsg, ref isInvalidIP))
        {
            // On success the session is reset and the browser is sent to WebPageView.aspx for the
            // file id kept in HiddenFileID. Response.Redirect ends the current response.
            TReposSession.ReposSession().ResetSigniture();
            Response.Redirect("WebPageView.aspx?FileId=" + HiddenFileID.Value);
        }
        else
        {
            // A refused location and bad credentials get different messages, each in Farsi or
            // English according to langIsFarsi.
            if (isInvalidIP)
            {
                if (TReposSession.ReposSession().langIsFarsi)
                    lbMessage.Text = @"شما اجازه دسترسی به سيستم را از مکان (IP) فعلی نداريد.";
                else
                    lbMessage.Text = "Your access to system from this location (IP) is restricted.";
            }
            else
            {
                if (TReposSession.ReposSession().langIsFarsi)
                    lbMessage.Text = @"کد کاربری يا کلمه عبور نادرست است";
                else
                    lbMessage.Text = "Invalid Username or Password.";
            }

            lbMessage.Visible = true;
        }
    }
}

/*
 * Renders the session's current paged document with search, download, bookmark and change-user
 * areas. Page_Load reads the file info from the per-user object returned by
 * TReposSession.ReposSession(). It fills hidden inputs and public fields and toggles panels from
 * the file's searchability, the user's access level, the authentication mode and the guest flag.
 * Saved content and keyword queries are copied into their inputs. The bookmark list is built as
 * HTML links that call the client-side Jump2Bookmark. On a postback from btnChangeUser,
 * btnChangeUserClick runs after Page_Load. It either redirects to WebPageView.aspx for the same
 * file or shows a sign-in error.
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

public class Common_Controls_WebPageViewer : System.Web.UI.UserControl
{
    protected HtmlInputHidden HiddenFileID;
    protected HtmlInputHidden HiddenIsContentSearchable;
    protected HtmlInputHidden HiddenIsKeywordSearchable;
    protected HtmlInputHidden HiddenUserName;
    protected Literal Literal1;
    protected HtmlGenericControl DownloadDiv;
    protected HtmlInputText search_from_input;
    protected HtmlInputText KeywordSearchIL;
    protected Literal Literal15;
    protected HtmlGenericControl SearchDiv;
    protected Literal Literal4;
    protected Literal Literal3;
    protected TextBox edUserName;
    protected Literal Literal5;
    protected TextBox edPassword;
    protected Literal Literal6;
    protected LinkButton btnChangeUser;
    protected HtmlGenericControl ChangeUserDiv;
    protected Label lbMessage;
    protected Literal Literal7;
    protected HtmlGenericControl BookmarkInnerDiv;
    protected HtmlGenericControl BookmarkDiv;
    protected HtmlGenericControl btnZoomOut;
    protected HtmlGenericControl btnZoomIn;
    protected HtmlGenericControl btnOnePage;
    protected HtmlGenericControl btnTwoPages;
    protected HtmlGenericControl btnFullScreen;
    protected HtmlGenericControl btnFitToWidth;
    protected HtmlGenericControl btnFitToHeight;
    protected HtmlGenericControl btnRight2Left;
    protected HtmlGenericControl btnLeft2Right;
    protected Literal Literal2;
    protected Literal FromSpan;
    protected HtmlGenericControl btnPrevPage;
    protected HtmlGenericControl btnNextPage;
    protected HtmlInputText search_from_input_toolbar;
    protected HtmlGenericControl btn_Search_toolbar;
    protected HtmlGenericControl Div1;

    public string FImageURL = string.Empty;
    public string FDODesc = string.Empty;
    public string FDOThumbURL = string.Empty;
    public string FDODownloadURL = string.Empty;
    public string FUserName = string.Empty;
    /// <summary>
    /// Page count copied from the session's file info on each load; stays 0 until Page_Load runs.
    /// </summary>
    public int FPageCount;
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
        // Without file info in the session nothing can be rendered, so the request fails with a
        // Farsi or English message chosen by langIsFarsi.
        if (TReposSession.ReposSession().WPVFileInfo == null)
        {
            if (TReposSession.ReposSession().langIsFarsi) throw new Exception("اتصال کاربر به سرور به مرور زمان قطع شده است. لطفا از پنجره خارج شده و دوباره متصل شويد.");
            throw new Exception("User session has expired. Please exit window and try to login again.");
        }
        HiddenFileID.Value = TReposSession.ReposSession().WPVFileInfo.FileID;
        FDODesc = TReposSession.ReposSession().WPVFileInfo.FileExtendDesc;
        // A FileID of 42 gives "GetFile.aspx?FileId=42&cmd=Thumb&thmMaxSize=100&thmMode=UPTO".
        FDOThumbURL = "GetFile.aspx?FileId=" + TReposSession.ReposSession().WPVFileInfo.FileID.ToString() + "&cmd=Thumb&thmMaxSize=100&thmMode=UPTO";
        FUserName = TReposSession.ReposSession().UserName;
        FPageCount = TReposSession.ReposSession().WPVFileInfo.PageCount;
        // The hidden flags are written as "1" only when the capability is true; this code never
        // sets them to any other value.
        if (TReposSession.ReposSession().WPVFileInfo.IsContentSearchable)
        {
            HiddenIsContentSearchable.Value = "1";
        }
        if (TReposSession.ReposSession().WPVFileInfo.IsKeywordSearchable)
        {
            HiddenIsKeywordSearchable.Value = "1";
        }
        // The search panel shows if either kind of search is allowed, while each input follows its
        // own flag. A file with only keyword search shows the panel with just KeywordSearchIL.
        SearchDiv.Visible = TReposSession.ReposSession().WPVFileInfo.IsContentSearchable || TReposSession.ReposSession().WPVFileInfo.IsKeywordSearchable;
        search_from_input.Visible = TReposSession.ReposSession().WPVFileInfo.IsContentSearchable;
        KeywordSearchIL.Visible = TReposSession.ReposSession().WPVFileInfo.IsKeywordSearchable;
        // A stored query is copied back only when it is non-empty and its input is visible, so a
        // hidden input never receives a value.
        if(!string.IsNullOrEmpty(TReposSession.ReposSession().WPVFileInfo.ContentQuery) && search_from_input.Visible)
        {
            search_from_input.Value = TReposSession.ReposSession().WPVFileInfo.ContentQuery;
        }
        if (!string.IsNullOrEmpty(TReposSession.ReposSession().WPVFileInfo.KeywordQuery) && KeywordSearchIL.Visible)
        {
            KeywordSearchIL.Value = TReposSession.ReposSession().WPVFileInfo.KeywordQuery;
        }

        // Only an access level exactly equal to atAllow gets the download link; any other value hides
        // it.
        if (TReposSession.ReposSession().WPVFileInfo.UserAcc == TAccTypes.atAllow)
        {
            DownloadDiv.Visible = true;
            FDODownloadURL = "GetFile.aspx?FileId=" + TReposSession.ReposSession().WPVFileInfo.FileID.ToString();
        }
        else
            DownloadDiv.Visible = false;

        // Windows authentication hides the change-user panel; other modes show it and seed
        // HiddenUserName only on the first, non-postback request.
        if (TReposSession.ReposSession().SimRep.AuthenticationMode == TAuthenticationMode.authWindows)
            ChangeUserDiv.Visible = false;
        else
        {
            if (!Page.IsPostBack)
                HiddenUserName.Value = FUserName;
            ChangeUserDiv.Visible = true;
        }
        // Reset on every load so an earlier error does not persist; btnChangeUserClick may show it
        // again later in the same request.
        lbMessage.Visible = false;

        // Bookmarks are listed only when there is at least one and the user is not a guest;
        // otherwise the whole panel is hidden.
        if (TReposSession.ReposSession().WPVFileInfo.BookmarkList.Count > 0 && !TReposSession.ReposSession().IsGuest)
        {
            BookmarkDiv.Visible = true;
            // Cleared first because the loop appends to InnerHtml.
            BookmarkInnerDiv.InnerHtml = string.Empty;
            for (int i = 0; i < TReposSession.ReposSession().WPVFileInfo.BookmarkList.Count; i++)
            {
                // Page number and Y0 go into the JavaScript call unencoded, while the visible word
                // is HTML-encoded. PageNumber 3, Y0 120 and Word "A&B" produce "<a
                // href='javascript:Jump2Bookmark(3,120);'>A&amp;B</a><br/>".
                BookmarkInnerDiv.InnerHtml = BookmarkInnerDiv.InnerHtml + string.Format("<a href='javascript:Jump2Bookmark({0},{1});'>", 
                                                                                            TReposSession.ReposSession().WPVFileInfo.BookmarkList[i].PageNumber, 
                                                                                            TReposSession.ReposSession().WPVFileInfo.BookmarkList[i].Y0) +
                                                                                        HttpUtility.HtmlEncode(TReposSession.ReposSession().WPVFileInfo.BookmarkList[i].Word) + "</a><br/>";
            }
        }
        else
            BookmarkDiv.Visible = false;
    }
    protected void btnChangeUserClick(object sender, System.EventArgs e) 
    {
        // Page_Load has already run and may have shown the bookmarks. Hiding them here keeps them
        // hidden while a failed sign-in message is displayed.
        BookmarkDiv.Visible = false;
        bool serverIsDown = false;
        string serverIsDownMsg = string.Empty;
        bool isInvalidIP = false;
        // Of the ref results from BasicAuthenticate, only isInvalidIP is read to choose the
        // failure message.
        if (TReposSession.ReposSession().BasicAuthenticate(edUserName.Text, edPassword.Text, ref serverIsDown, ref serverIsDownMsg, ref isInvalidIP))
        {
            // After a successful sign-in the session is reset and the browser is redirected to
            // reload the same file as the new user. Response.Redirect ends the current response.
            TReposSession.ReposSession().ResetSigniture();
            Response.Redirect("WebPageView.aspx?FileId=" + HiddenFileID.Value);
        }
        else
        {
            // A restricted location and wrong credentials produce different texts, each in Farsi
            // or English depending on langIsFarsi.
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

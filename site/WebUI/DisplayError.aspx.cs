/*
 * Shows an error page in one of two modes chosen by the query string, and decides what happens
 * when the user acknowledges it or logs out. With Mode=Script, an error id and description come
 * from the query string, and the two lookup methods turn the id into a Persian or English message
 * according to the session's language. Otherwise the session's last error is displayed, and a
 * disconnect option appears when that error is the file-authorization message. The OK handler
 * either closes the browser window, abandoning the session in some cases, or abandons the session
 * and redirects to the failed URL or to the default page with language and home-page parameters
 * carried over.
 */
using System;
using System.Linq;
using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using pelreNoEMURepos;
using ReposSession;

public partial class WebUI_DisplayError : pelreNoEMURepos.ReposBasePage
{
    /// <summary>
    /// Maps an error id to a Persian message; any id with no case falls to the default
    /// unexpected-error text. Because a switch with duplicate case labels does not compile, none of
    /// the RequestErrorIds constants used here equals another or the literal 400 or 503.
    /// </summary>
    private string getErrorDesc(int errId)
    {
        switch (errId)
        {
            case RequestErrorIds.SystemError:
                return "خطای سيستماتيک عمومی";
            case RequestErrorIds.LuceneAndDbDoNotMatch:
                return "اطلاعات موجود در پايگاه اطلاعات با واژه\u200Cنامه همحوانی ندارد.";
            case RequestErrorIds.BaseParamsCouldNotBeRetrieved:
                return "اشکال در دريافت اطلاعات پايه";

            case RequestErrorIds.GeneralError:
                return "خطای عمومی";

            case RequestErrorIds.InvalidSession:
                return "اتصال کاربر به سيستم قطع گرديده است.";
            case RequestErrorIds.UserNotValidForSearch:
                return "کاربر اختيار جستجو در سيستم را ندارد.";
            case RequestErrorIds.InvalidUserNameOrPassword:
                return "کد کاربری يا کلمه عبور معتبر نيست.";

            case 400:
                return "بروز خطا در پايگاه\u200Cداده";

            case RequestErrorIds.LuceneError:
                return "خطا در هنگام کار با واژه\u200Cنامه";
            case RequestErrorIds.TooManyContentTerms:
                return "خطا در درخواست جستجو در واژه\u200Cنامه، بيش از يک عبارت جستجوي متني درج گرديده است.";
            case RequestErrorIds.SerchXMLError:
                return "ساختار XML جستجو معتبر نمی\u200Cباشد.";
            case 503:
                return "هيچ موردی برای جستجو انتخاب نشده است.";

            default:
                return "خطای پيش\u200Cبينی نشده.";
        }
    }

    /// <summary>
    /// English counterpart of getErrorDesc with the same case labels, so each id gets matching
    /// messages in both languages; Page_Load picks between the two.
    /// </summary>
    private string getErrorDescEn(int errId)
    {
        switch (errId)
        {
            case RequestErrorIds.SystemError:
                return "System General Error.";
            case RequestErrorIds.LuceneAndDbDoNotMatch:
                return "Index Data do not match with DB.";
            case RequestErrorIds.BaseParamsCouldNotBeRetrieved:
                return "Base Parameters could not be loaded.";
            case RequestErrorIds.GeneralError:
                return "General Error.";
            case RequestErrorIds.InvalidSession:
                return "User Session has expired.";
            case RequestErrorIds.UserNotValidForSearch:
                return "User search is restricted.";
            case RequestErrorIds.InvalidUserNameOrPassword:
                return "Invalid username or password.";
            case 400:
                return "DB Error.";
            case RequestErrorIds.LuceneError:
                return "Indexer Error.";
            case RequestErrorIds.TooManyContentTerms:
                return "More than one Content tag found in the Indexer.";
            case RequestErrorIds.SerchXMLError:
                return "Invalid Search Index structure.";
            case 503:
                return "No search parameter.";
            default:
                return "Unexcpected error.";
        }
    }

    protected void Page_Init(object sender, EventArgs e)
    {
    }
    protected void Page_Load(object sender, EventArgs e)
    {
        // The startup script marks the client-side page as the error page and refreshes the menu
        // highlight; it is registered on every request, postbacks included.
        this.Page.ClientScript.RegisterStartupScript(typeof(Page), "LoadScript", "<script language=javascript type='text/javascript'> Doc_Resource.PageID = PageKinds.Error; setActiveMenu();</script>");
        // Labels are filled only on the first request; on a postback from the OK or logout button
        // they keep the values held in view state.
        if (!Page.IsPostBack)
        {
            if (Request.QueryString.Get("Mode") == "Script")
            {
                //show error dtetail
                this.lblErrDetail.Visible = true;
                this.lbErr.Visible = false;

                // Convert.ToInt32 returns 0 when errId is absent and throws FormatException when
                // it is not a number, so a non-numeric id fails the page instead of reaching the
                // default message.
                int errId = Convert.ToInt32(Request.QueryString.Get("errId"));
                string errDesc = Request.QueryString.Get("errDesc");

                this._lblErrID.Text = errId.ToString();
                this._lblErrMsg.Text = getErrorDesc(errId);
                // The free-text description comes straight from the query string and is
                // HTML-encoded before display; the id label shows the parsed integer, not the raw
                // text.
                this._lblErrDesc.Text = HttpUtility.HtmlEncode(errDesc);

                // This language check overrides the message set just above: English only when a
                // session exists and its language is not Farsi, Persian in every other case,
                // including when there is no session.
                if (TReposSession.ReposSession() != null)
                    if (TReposSession.ReposSession().langIsFarsi)
                        this._lblErrMsg.Text = getErrorDesc(errId);
                    else
                        this._lblErrMsg.Text = getErrorDescEn(errId);
                else 
                    this._lblErrMsg.Text = getErrorDesc(errId);


            }
            else
            {
                // Without Mode=Script the page reports the session's last error instead of
                // query-string details.
                this.lblErrDetail.Visible = false;
                this.lbErr.Visible = true;

                if (TReposSession.ReposSession()!= null)
                {
                    // LastErr is compared below against the exact Persian and English texts of the
                    // file-authorization message; any other wording leaves the disconnect panel
                    // hidden.
                    this.lbErr.Text = TReposSession.ReposSession().LastErr;

                    // log off
                    if (TReposSession.ReposSession().LastErr == "شما اختيار کافي براي دسترسي به اين فايل را نداريد. لطفا براي تهيه کلمه عبور لازم به مسئول سيستم مراجعه کنيد." ||
                        TReposSession.ReposSession().LastErr == "You are not authorized to access this file. For valid username, Please contact your system administrator.")
                    {
                        DisconnectTD.Visible = true;
                        if (TReposSession.ReposSession().langIsFarsi)
                            this.lbl_logout.Text = "اگر مايل به تغيير کاربر هستيد با استفاده از تکمه زير اتصال فعلی خود را از سرور قطع کنيد.";
                        else
                            this.lbl_logout.Text = "If you want to change your user, please use following button to disconnect from server.";
                    }
                }
                else
                {
                    // With no session there is no language setting to consult, so a fixed Persian
                    // message is shown.
                    this.lbErr.Text = "اتصال کاربر به سرور به مرور زمان قطع شده است. لطفا از پنجره خارج شده و دوباره متصل شويد.";
                }
            }
        }

    }
    /// <summary>
    /// Chooses among closing the window, abandoning the session and redirecting. No session or
    /// HideMenu: abandon and close. Valid session: close the window, abandoning the session first
    /// only for a getfile.aspx login URL or the IP-restriction error. Invalid session: build a
    /// start URL and redirect.
    /// </summary>
    protected void btn_ok_Click(object sender, EventArgs e)
    {
        //Session null
        if (TReposSession.ReposSession() == null)
        {
            Session.Abandon();
            // The written script runs in the browser and closes the current window.
            Response.Write("<script language='javascript'>{window.opener=self; window.close();}</script>");            
        }
        else
        {
            if (TReposSession.ReposSession().HideMenu)
            {
                Session.Abandon();
                Response.Write("<script language='javascript'>{window.opener=self; window.close();}</script>");            
            }
            else
            {
                if (TReposSession.ReposSession().IsSessionValid)
                {
                    //Getfile -> Close window
                    if ((TReposSession.ReposSession().BasicUserLoginURL.ToLower().IndexOf("getfile.aspx") > 0) ||
                        TReposSession.ReposSession().LastErr == "شما اجازه دسترسی به سيستم را از مکان (IP) فعلی نداريد." ||
                        TReposSession.ReposSession().LastErr == "Your access to system from this location (IP) is restricted.")
                    {
                        Session.Abandon();
                    }

                    Response.Write("<script language='javascript'>{window.opener=self; window.close();}</script>");
                }
                else
                {

                    // The session is marked valid, and the values the redirect needs are read into
                    // locals, before Session.Abandon is called.
                    TReposSession.ReposSession().IsSessionValid = true;

                    string redirect = TReposSession.ReposSession().LastErrURL;


                    //redirect with parameters
                    string lang = "fa";
                    // Language defaults to fa and becomes en only when the session is not Farsi.
                    if (!TReposSession.ReposSession().langIsFarsi)
                    {
                        lang = "en";
                    }
                    string HPURL = string.Empty;
                    if (!string.IsNullOrEmpty(TReposSession.ReposSession().HomePageUrl))
                    {
                        HPURL = TReposSession.ReposSession().HomePageUrl;
                    }
                    bool _HideMenu = TReposSession.ReposSession().HideMenu;

                    Session.Abandon();

                    // Example: an English session with HomePageUrl "home.aspx" gives
                    // ../Default.aspx?Lang=en&_HPURL=home.aspx; with an empty home page the _HPURL
                    // part is omitted.
                    string defUrl = "../Default.aspx";
                    defUrl = defUrl + "?Lang=" + lang;
                    if (HPURL != string.Empty)
                    {
                        defUrl = defUrl + "&_HPURL=" + HttpUtility.UrlEncode(HPURL);
                    }
                    if (_HideMenu)
                    {
                        defUrl = defUrl + "&_HideMenu=1";
                    }


                    // A stored LastErrURL takes priority; the built default URL is used only when
                    // it is null or empty.
                    if(string.IsNullOrEmpty(redirect))
                    {
                        Response.Redirect(defUrl);
                    }
                    else
                    {
                        Response.Redirect(redirect);
                    }
                }
            }
        }

    }

    /// <summary>
    /// Handler for the disconnect button shown for the authorization error: it abandons the session
    /// and closes the window, the same as the OK handler's no-session path.
    /// </summary>
    protected void btn_logout_Click(object sender, EventArgs e)
    {
        Session.Abandon();
        Response.Write("<script language='javascript'>{window.opener=self; window.close();}</script>");            
    }
   
}

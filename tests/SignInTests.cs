/*
 * Each test uses its own Browser, so cookies and the ASP.NET session never carry over between
 * tests, while all of them share the site that SiteFixture starts once for the "Site" collection.
 * Form rebuilds the posted form of the last page from its hidden fields plus given ones, LogIn
 * posts it to Login.aspx, and Target and Message read the redirect and the status label. Tests use
 * Open to follow redirects, or Get and Post when they check a redirect's Location themselves.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;
using Xunit;

// Job 2 and 9: sign-in (Login.aspx, guest by IP, IP range, failure limit), sign-out (master link
// and request 3), the dispatchers' requests 1 and 2, the preferences page and the error page. The
// sample is in basic mode and the tests call from 127.0.0.1, inside the guest's range.
[Collection("Site")]
public class SignInTests
{
    /// <summary>
    /// Control names inside the master page's content get this prefix; the matching ids in the HTML
    /// use ctl00_MainContent_ with underscores instead.
    /// </summary>
    const string C = "ctl00$MainContent$";
    readonly SiteFixture site;
    public SignInTests(SiteFixture ASite) { site = ASite; }

    /// <summary>The posted form of the page in the browser: its hidden fields and the given ones.</summary>
    static string Form(Browser ABrowser, params string[] ANamesAndValues)
    {
        var fields = new Dictionary<string, string>();
        // Matches only tags that begin with type="hidden". Names and values are HTML-decoded
        // because they are posted back raw.
        foreach (Match m in Regex.Matches(ABrowser.Body, "<input type=\"hidden\"[^>]*>"))
            fields[WebUtility.HtmlDecode(Regex.Match(m.Value, "name=\"([^\"]*)\"").Groups[1].Value)] =
                WebUtility.HtmlDecode(Regex.Match(m.Value, "value=\"([^\"]*)\"").Groups[1].Value);
        // Names and values alternate, and a given name replaces a hidden field of the same name;
        // an odd count throws on the missing value.
        for (int i = 0; i < ANamesAndValues.Length; i += 2)
            fields[ANamesAndValues[i]] = ANamesAndValues[i + 1];
        // EscapeDataString turns "$" into %24, so "ctl00$MainContent$edName" is posted as
        // ctl00%24MainContent%24edName.
        return string.Join("&", fields.Select(f => Uri.EscapeDataString(f.Key) + "=" + Uri.EscapeDataString(f.Value)));
    }

    static void LogIn(Browser ABrowser, string AName, string APass)
    {
        // In WebForms, a button's name in the posted data makes the page run that button's click;
        // the value does not matter.
        ABrowser.Post("WebUI/Login.aspx", Form(ABrowser, C + "edName", AName, C + "edPass", APass, C + "btn_login", "x"));
    }

    /// <summary>The page a redirect leads to, as a path under the site.</summary>
    static string Target(Browser ABrowser)
    {
        // Location is a path under the site such as "/REPOS/Default.aspx?lang=en", and this gives
        // "Default.aspx?lang=en", which Get and Open prefix with the site URL again. It throws
        // when there is no redirect.
        return ABrowser.Location.Substring("/REPOS/".Length);
    }

    static string Message(Browser ABrowser)
    {
        // Gives an empty string when the page has no such label.
        return Regex.Match(ABrowser.Body, "id=\"ctl00_MainContent_lbMessage\"[^>]*>([^<]*)<").Groups[1].Value;
    }

    [Fact]
    public void WrongPasswordShowsTheLocalizedMessageAndTheRightOneLeadsToTheHomePage()
    {
        var browser = new Browser();
        // With lang=en the messages come in English; without it, redirects carry lang=fa, as the
        // logout test shows.
        browser.Open("?lang=en");
        Assert.Contains("id=\"ctl00_MainContent_edPass\"", browser.Body);

        // The failure count is kept per session, so this one wrong try does not move this browser
        // toward the limit tested at the end.
        LogIn(browser, "reader", "wrong");
        Assert.Equal("Invalid Username or Password.", Message(browser));

        LogIn(browser, "reader", "reader123");
        Assert.Equal("/REPOS/Default.aspx?lang=en", browser.Location);
        Assert.Contains("class=\"title\">Sample Document Repository<", browser.Open(Target(browser)));
        Assert.Contains("SearchFile.aspx?lang=en", browser.Body);
    }

    [Fact]
    public void GuestByIPRangeFindsTheBoxCheckedWithItsNameAndSignsInWithoutPassword()
    {
        var browser = new Browser();
        browser.Open("");
        Assert.Matches("id=\"ctl00_MainContent_cbAnonymous\"[^>]*checked=\"checked\"", browser.Body);
        Assert.Contains("value=\"guest\" name=\"ctl00$MainContent$edName\" disabled=\"disabled\"", browser.Body);

        // Neither name nor password is posted; the checked box alone signs in as the guest.
        browser.Post("WebUI/Login.aspx", Form(browser, C + "cbAnonymous", "on", C + "btn_login", "x"));
        Assert.Equal("/REPOS/Default.aspx", browser.Location);
        Assert.Contains("class=\"title\">مخزن اسناد نمونه<", browser.Open("WebUI/Index.aspx"));
    }

    [Fact]
    public void UserWhoseRangeExcludesTheCallerIsRefusedWithTheIPMessage()
    {
        var browser = new Browser();
        browser.Open("");
        LogIn(browser, "branch", "branch123");
        // A refusal stays on the login page with status 200 rather than redirecting.
        Assert.Equal(HttpStatusCode.OK, browser.Status);
        Assert.Equal("شما اجازه دسترسی به سيستم را از مکان (IP) فعلی نداريد.", Message(browser));
    }

    [Fact]
    public void LogoutLinkEndsTheSessionAndTheNextPageAsksToSignInAgain()
    {
        var browser = new Browser();
        browser.Open("");
        LogIn(browser, "reader", "reader123");
        browser.Open("WebUI/Index.aspx");

        // Link buttons post back with __EVENTTARGET naming the control, here the master page's
        // logout link.
        browser.Post("WebUI/Index.aspx", Form(browser, "__EVENTTARGET", "ctl00$lnk_logout"));
        Assert.Equal("/REPOS/WebUI/Login.aspx?lang=fa&_HPURL=", browser.Location);
        browser.Open(Target(browser));
        Assert.Equal(HttpStatusCode.OK, browser.Status);
        Assert.Contains("id=\"ctl00_MainContent_btn_login\"", browser.Body);

        // Get, not Open, so the redirect a signed-out session gets is checked rather than
        // followed.
        browser.Get("WebUI/Index.aspx");
        Assert.Equal("/REPOS/WebUI/Login.aspx", browser.Location);
    }

    [Fact]
    public void Request1AnswersTheAuthModeAndRequest2SignsInOrAnswers303Or304()
    {
        var browser = new Browser();
        // Answers 0 because the sample's nsasys_AutheMode is 0; tests that set it to 1 restore 0
        // in finally.
        Assert.Equal("<Response><AuthMode>0</AuthMode></Response>", browser.Get("SessionFreeRequestDispatcher.ashx?ReqId=1"));

        Assert.Equal("<Response><Error Id=\"301\">Session Expired</Error></Response>", browser.Get("RequestDispatcher.ashx?ReqId=4"));
        // A wrong password answers 303, and a user whose IP range excludes the caller answers 304.
        Assert.Contains("<Error Id=\"303\">", browser.Post("RequestDispatcher.ashx?ReqId=2", "RXML=" + Uri.EscapeDataString("<Request><UName>reader</UName><Pass>x</Pass></Request>")));
        Assert.Contains("<Error Id=\"304\">", browser.Post("RequestDispatcher.ashx?ReqId=2", "RXML=" + Uri.EscapeDataString("<Request><UName>branch</UName><Pass>branch123</Pass></Request>")));

        browser.Post("RequestDispatcher.ashx?ReqId=2", "RXML=" + Uri.EscapeDataString("<Request><UName>reader</UName><Pass>reader123</Pass></Request>"));
        // The session id in the answer must be the one in the ASP.NET session cookie this sign-in
        // set.
        string sessionId = browser.Cookies.GetCookies(new Uri(SiteFixture.Url))["ASP.NET_SessionId"].Value;
        Assert.Equal("<Response><SessionID>" + sessionId + "</SessionID></Response>", browser.Body);
        Assert.Equal("<Response><Error>Unknown Request</Error></Response>", browser.Get("RequestDispatcher.ashx?ReqId=99"));
    }

    [Fact]
    public void SavedPreferencesReachTheMasterPagesScript()
    {
        // opened directly, without a referring page
        var direct = new Browser();
        // The first request of a browser sends no Referer, because Send sets it from the previous
        // request.
        direct.Get("WebUI/Preferences.aspx");
        Assert.Equal(HttpStatusCode.OK, direct.Status);

        var browser = new Browser();
        browser.Open("");
        // Posted from the login page before any sign-in.
        browser.Post("WebUI/Login.aspx", Form(browser, "__EVENTTARGET", "ctl00$lnk_preferences"));
        Assert.Equal("/REPOS/WebUI/Preferences.aspx?lang=fa", browser.Location);
        browser.Open(Target(browser));
        // The two spaces after "=" are part of the expected script text.
        Assert.Contains("SearchResult.ResCountPerPage =  10;", browser.Body);

        // cbResCount, cbContentCount and chbShowFilter map to ResCountPerPage, ChildCountPerPage
        // and DoPlayFilter in the master page's script.
        browser.Post("WebUI/Preferences.aspx?lang=fa", Form(browser, C + "cbResCount", "20", C + "cbContentCount", "50", C + "chbShowFilter", "on", "__EVENTTARGET", C + "lnk_save"));
        string page = browser.Open(browser.Location);
        Assert.Contains("SearchResult.ResCountPerPage =  20;", page);
        Assert.Contains("SearchResult.ChildCountPerPage =  50;", page);
        Assert.Contains("SearchResult.DoPlayFilter =  true;", page);
    }

    [Fact]
    public void FourthTryAfterThreeFailuresEndsOnTheErrorPage()
    {
        var browser = new Browser();
        browser.Open("?lang=en");
        // Three failures reach the limit, so the fourth try fails even with the right password.
        for (int i = 0; i < 3; i++)
            LogIn(browser, "reader", "wrong");
        LogIn(browser, "reader", "reader123");
        Assert.Equal("/REPOS/WebUI/DisplayError.aspx", browser.Location);
        Assert.Contains(">You have exceeded the maximum limit of entering wrong Password.<", browser.Open(Target(browser)));
        // the limit holds for the rest of the session
        browser.Open("WebUI/Login.aspx");
        LogIn(browser, "reader", "reader123");
        Assert.Equal("/REPOS/WebUI/DisplayError.aspx", browser.Location);
    }

    // Request 3 logs the broker session out before the session ends: the session's end must not
    // log it out again (the server refuses a closed session), or every new session fails to start.
    [Fact]
    public void Request3EndsTheSessionAndNewSessionsStillStart()
    {
        var browser = new Browser();
        browser.Post("RequestDispatcher.ashx?ReqId=2", "RXML=" + Uri.EscapeDataString("<Request><UName>reader</UName><Pass>reader123</Pass></Request>"));
        // Request 3 answers an empty Response, and request 4 right after it finds the session
        // ended.
        Assert.Equal("<Response />", browser.Get("RequestDispatcher.ashx?ReqId=3"));
        Assert.Equal("<Response><Error Id=\"301\">Session Expired</Error></Response>", browser.Get("RequestDispatcher.ashx?ReqId=4"));

        var next = new Browser();
        next.Open("");
        Assert.Contains("id=\"ctl00_MainContent_btn_login\"", next.Body);
    }
}

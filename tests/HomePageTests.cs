/*
 * Runs the home page and sign-in checks against the shared site. Each test changes settings in the
 * sample database through site.Execute and restores them in a finally block, so later tests in the
 * Site collection start from mode 0 and header kind 0.
 */
using System.Net;
using Xunit;

// Job 1: the home page, through the master page that the repository's header kind selects.
[Collection("Site")]
public class HomePageTests
{
    readonly SiteFixture site;
    public HomePageTests(SiteFixture ASite) { site = ASite; }

    [Fact]
    public void WindowsUserReachesTheHomePageInBothLanguagesThroughTheHeaderKindsMaster()
    {
        // With authentication mode 1 the root redirects to Index.aspx. The second test, left at
        // mode 0, is redirected to Login.aspx instead.
        site.Execute("update _obbera_SysInf set nsasys_AutheMode = 1");
        try
        {
            var browser = new Browser();
            browser.Get("");
            Assert.Equal(HttpStatusCode.Found, browser.Status);
            Assert.EndsWith("/REPOS/WebUI/Index.aspx", browser.Location);

            string page = browser.Open("WebUI/Index.aspx");
            Assert.Equal(HttpStatusCode.OK, browser.Status);
            Assert.Contains("class=\"title\">مخزن اسناد نمونه<", page);
            Assert.Contains("Doc_Resource.Lang=1;", page);
            Assert.Contains("class=\"title\">Sample Document Repository<", browser.Open("WebUI/Index.aspx?lang=en"));

            site.Execute("update _WebTemplate set wtp_HeaderKind = 1");
            // Each header kind is requested by a fresh Browser after its update. Header kind 1 is
            // expected to bring in GetCenterIcon.ashx, and kind 2 the banner row.
            Assert.Contains("GetCenterIcon.ashx", new Browser().Open("WebUI/Index.aspx"));
            site.Execute("update _WebTemplate set wtp_HeaderKind = 2");
            Assert.Contains("id=\"ctl00_banner_tr\"", new Browser().Open("WebUI/Index.aspx"));
        }
        finally
        {
            // Both settings are reset in one batch, so a failed assertion cannot leave the site in
            // Windows mode.
            site.Execute("update _obbera_SysInf set nsasys_AutheMode = 0; update _WebTemplate set wtp_HeaderKind = 0");
        }
    }

    [Fact]
    public void ServerAddressWrittenInLowerCaseStillAsksBasicUsersToSignIn()
    {
        // The stored address differs from the expected Location only in the case of its path, yet
        // the redirect still goes to Login.aspx.
        site.Execute("update _obbera_SysInf set nsasys_ReposSrvrURL = 'http://localhost:8080/Repos/'");
        try
        {
            var browser = new Browser();
            browser.Get("");
            Assert.EndsWith("/REPOS/WebUI/Login.aspx", browser.Location);
        }
        finally
        {
            site.Execute("update _obbera_SysInf set nsasys_ReposSrvrURL = 'http://localhost:8080/REPOS/'");
        }
    }
}

using System;
using System.Drawing;
using System.IO;
using System.Net;
using System.Text.RegularExpressions;
using Xunit;

// Jobs 7 and 8: the page viewer and the audio/video viewer, opened from GetFile.aspx's WPV command
// through WebPageView.aspx, their pages and media from that handler. The sample's PDF (6) has two
// 600x800 pages, a hint label on page 1 and the bookmark "Chapter 2" printed on page 2; its video (10)
// holds two seconds of sound in four half-second samples.
[Collection("Site")]
public class ViewerTests
{
    readonly SiteFixture site;
    public ViewerTests(SiteFixture ASite) { site = ASite; }

    /// <summary>Opens the viewer of AFileId as GetFile.aspx's WPV command does (its page redirects by a meta refresh).</summary>
    static string OpenViewer(Browser ABrowser, int AFileId)
    {
        string refresh = ABrowser.Get("GetFile.aspx?FileId=" + AFileId + "&cmd=WPV");
        return ABrowser.Open(Regex.Match(refresh, "URL=([^\"]*)\"").Groups[1].Value);
    }

    static Bitmap Image(Browser ABrowser, string APath)
    {
        ABrowser.Get(APath);
        return new Bitmap(new MemoryStream(ABrowser.Data));
    }

    /// <summary>Whether a dark pixel lies in the rectangle (a drawn word).</summary>
    static bool Dark(Bitmap AnImage, int AX0, int AY0, int AX1, int AY1)
    {
        for (int y = AY0; y < AY1; y++)
            for (int x = AX0; x < AX1; x++)
                if (AnImage.GetPixel(x, y).GetBrightness() < 0.5)
                    return true;
        return false;
    }

    [Fact]
    public void PageViewerShowsPagesOfTheAskedWidthWithLabelsFindsWordsAndListsBookmarks()
    {
        site.Execute("update _obbera_SysInf set nsasys_AutheMode = 1");
        try
        {
            var browser = new Browser();
            string page = OpenViewer(browser, 6);
            Assert.Contains("WPVInit();", page);
            Assert.Contains("<a href='javascript:Jump2Bookmark(1,300);'>Chapter 2</a>", page);
            Assert.StartsWith("600,800,2,", browser.Get("WebUI/WebPageView.aspx?f=1"));

            // root sees every page, as 8-bit PNG; "Chapter 2" (x 270..1600, y 300..460 in 4096ths)
            // is printed on page 2 only, where the stored page is blank
            Bitmap first = Image(browser, "WebUI/WebPageView.aspx?f=2&p=0&w=500");
            Assert.Equal("image/png", browser.ContentType);
            Assert.Equal(new Size(500, 667), first.Size);
            Assert.False(Dark(first, 33, 37, 195, 56));
            Bitmap second = Image(browser, "WebUI/WebPageView.aspx?f=2&p=1&w=500");
            Assert.Equal(new Size(500, 667), second.Size);
            Assert.True(Dark(second, 33, 37, 195, 56));

            // a word found on its page, then that page with the word marked
            Assert.Equal("600,800,0,168,103,234,126,", browser.Get("WebUI/WebPageView.aspx?f=3&ct=PDF&kw="));
            Assert.Equal("600,800", browser.Get("WebUI/WebPageView.aspx?f=3&ct=a%20b&kw="));
            Bitmap marked = Image(browser, "WebUI/WebPageView.aspx?f=4&p=0&w=600&h=800&x=0&r=168,103,234,126");
            Color mark = marked.GetPixel(228, 106);
            Assert.True(mark.R > 200 && mark.G > 200 && mark.B < 150, mark.ToString());
            Assert.Equal("600,800,1,439,43,556,67,Important", browser.Get("WebUI/WebPageView.aspx?f=6&p=0"));
        }
        finally
        {
            site.Execute("update _obbera_SysInf set nsasys_AutheMode = 0");
        }
    }

    [Fact]
    public void APagePastTheReadersLimitAnswersTheRefusalImage()
    {
        // readers see PDFs limited to their first page (security kind 2, one page): in the page
        // viewer only, where the file itself is asked for too
        var browser = new Browser();
        browser.Post("RequestDispatcher.ashx?ReqId=2", "RXML=" + Uri.EscapeDataString("<Request><UName>reader</UName><Pass>reader123</Pass></Request>"));
        Assert.Contains("URL=WebPageView.aspx?FileId=6&", browser.Get("GetFile.aspx?FileId=6"));
        Assert.Contains("WPVInit();", OpenViewer(browser, 6));
        Assert.Equal(new Size(400, 533), Image(browser, "WebUI/WebPageView.aspx?f=2&p=0&w=400").Size);
        Bitmap refused = Image(browser, "WebUI/WebPageView.aspx?f=2&p=1&w=400");
        Assert.Equal("image/jpeg", browser.ContentType);
        Assert.Equal(new Size(480, 640), refused.Size);
    }

    /// <summary>The duration in the mvhd box of an MP4 (version 0), in its time scale.</summary>
    static int MovieDuration(byte[] AMp4)
    {
        int at = System.Text.Encoding.ASCII.GetString(AMp4).IndexOf("mvhd") + 4;
        return AMp4[at + 16] << 24 | AMp4[at + 17] << 16 | AMp4[at + 18] << 8 | AMp4[at + 19];
    }

    [Fact]
    public void MediaPlaysFromTheStartAndFromAStartTime()
    {
        site.Execute("update _obbera_SysInf set nsasys_AutheMode = 1");
        try
        {
            var browser = new Browser();
            Assert.Contains("WAVInit(", OpenViewer(browser, 10));

            browser.Get("WebUI/WebPageView.aspx?f=101");
            Assert.Equal("video/mp4", browser.ContentType);
            Assert.Equal("ftyp", System.Text.Encoding.ASCII.GetString(browser.Data, 4, 4));
            Assert.Equal(2000, MovieDuration(browser.Data));
            byte[] whole = browser.Data;

            // from 1 s: the last two samples (840 bytes, a FLAC frame first), under a header of their own
            browser.Get("WebUI/WebPageView.aspx?f=101&start=1");
            Assert.Equal(1000, MovieDuration(browser.Data));
            Assert.True(browser.Data.Length < whole.Length);
            Assert.Equal(0xFF, browser.Data[browser.Data.Length - 840]);
            Assert.Equal(0xF8, browser.Data[browser.Data.Length - 839]);
        }
        finally
        {
            site.Execute("update _obbera_SysInf set nsasys_AutheMode = 0");
        }
    }

    [Fact]
    public void MediaLimitedToItsFirstSecondSendsOnlyThatSecond()
    {
        // readers' limited row turned to MP4s, limited to one second
        site.Execute("update _UserProfileDetails set upd_ContentType = 7, upd_VSSecurityKind = 2, upd_VSSecurityParam = 1 where upd_ID = 2");
        try
        {
            var browser = new Browser();
            browser.Post("RequestDispatcher.ashx?ReqId=2", "RXML=" + Uri.EscapeDataString("<Request><UName>reader</UName><Pass>reader123</Pass></Request>"));
            Assert.Contains("WAVInit(", OpenViewer(browser, 10));
            // read to the end of the connection: nothing may follow the declared length
            using (var client = new System.Net.Sockets.TcpClient("127.0.0.1", 8080))
            {
                byte[] request = System.Text.Encoding.ASCII.GetBytes("GET /REPOS/WebUI/WebPageView.aspx?f=101 HTTP/1.0\r\nHost: 127.0.0.1:8080\r\nCookie: " + browser.Cookies.GetCookieHeader(new Uri(SiteFixture.Url)) + "\r\n\r\n");
                client.GetStream().Write(request, 0, request.Length);
                var answer = new MemoryStream();
                client.GetStream().CopyTo(answer);
                string text = System.Text.Encoding.GetEncoding(28591).GetString(answer.ToArray());
                Assert.Equal(1000, MovieDuration(answer.ToArray()));
                Assert.Equal(Regex.Match(text, "Content-Length: (\\d+)").Groups[1].Value, (text.Length - text.IndexOf("\r\n\r\n") - 4).ToString());
            }
        }
        finally
        {
            site.Execute("update _UserProfileDetails set upd_ContentType = 6, upd_VSSecurityKind = 0, upd_VSSecurityParam = 0 where upd_ID = 2");
        }
    }
}

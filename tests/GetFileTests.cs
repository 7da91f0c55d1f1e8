/*
 * Integration tests for file delivery: each test drives the running site over HTTP through a
 * Browser session, changes rows through the site fixture, and checks the answer's bytes, content
 * type, headers or message, or counts rows of _AccessLogs read straight from the database. xUnit
 * builds a new instance for each test, so the constructor switches authentication mode to 1 before
 * every test and Dispose switches it back to 0 after it. Tests that change users, templates, files
 * or thumbnails undo the change in finally blocks, so the shared Site collection stays in its
 * starting state. JpegSize and Pixels decode just enough of the returned JPEG and BMP to compare
 * dimensions and colours.
 */
using System;
using System.Data.SqlClient;
using System.IO;
using System.Net;
using System.Text.RegularExpressions;
using RepositoryWebConsts;
using Xunit;

// Job 6: GetFile.aspx and dispatcher request 6 with their commands, the access check and log, and
// the centre's icon. Signed in as the windows user root (windows mode); the sample picture 9 is a
// 2x2 image: red, green / blue, white.
[Collection("Site")]
public class GetFileTests : IDisposable
{
    readonly SiteFixture site;

    public GetFileTests(SiteFixture ASite)
    {
        site = ASite;
        site.Execute("update _obbera_SysInf set nsasys_AutheMode = 1");
    }

    public void Dispose()
    {
        site.Execute("update _obbera_SysInf set nsasys_AutheMode = 0");
    }

    /// <summary>A session of root in English: it starts on GetFile.aspx, as the dispatcher needs.</summary>
    static Browser SignIn()
    {
        var browser = new Browser();
        // This first request signs root in and also downloads file 4 whole, so every test that
        // calls SignIn has already logged one 124-byte send of file 4, the send that
        // SendsAreLoggedAndGuestsOnlyWhenGuestLoggingIsOn counts.
        browser.Get("GetFile.aspx?FileID=4&lang=en");
        return browser;
    }

    [Fact]
    public void GetFileSendsTheStoredBytesAndRedirectsFilesStoredByAddressOrWithoutData()
    {
        var browser = SignIn();
        foreach (string path in new[] { "GetFile.aspx?FileID=4", "WebUI/GetFile.aspx?FileGuid=B6E3A1C0-0000-4000-8000-000000000004" })
        {
            browser.Get(path);
            Assert.Equal(HttpStatusCode.OK, browser.Status);
            Assert.Equal(124, browser.Data.Length);
            Assert.StartsWith("Sample repository text file.\n", browser.Body);
            Assert.Equal("text/plain", browser.ContentType);
            // Disposition issues its own request for the same path with the browser's cookies, so
            // each check downloads the file a second time in the same session.
            Assert.Equal("Inline;FileName=readme.txt", Disposition(browser, path));
        }
        browser.Get("RequestDispatcher.ashx?ReqId=6&FileID=5");
        Assert.StartsWith("Sample Word document.\r\n", browser.Body);
        Assert.Equal("application/msword", browser.ContentType);
        Assert.Equal("Attachment;FileName=sample.doc", Disposition(browser, "RequestDispatcher.ashx?ReqId=6&FileID=5"));

        // File 8 is stored by address, so the answer is a redirect page naming that URL; file 2
        // has no data and sends the browser to the full record of document 2.
        Assert.Contains("URL=http://localhost/samples/docs/manual.pdf\"", browser.Get("GetFile.aspx?FileID=8"));
        Assert.Contains("URL=WebUI/FullRecord.aspx?doID=2&_mode=1\"", browser.Get("GetFile.aspx?FileID=2"));
    }

    [Fact]
    public void ThumbnailsTakeASizeAPercentOrAnUpperBound()
    {
        var browser = SignIn();
        // Picture 9 is 2x2, so a width of 8 alone gives 8x8 with the height scaled alike; 50
        // percent of both sides gives 1x1; UPTO with bound 16 enlarges the picture to 16x16.
        browser.Get("GetFile.aspx?FileID=9&cmd=THUMB&thmXSize=8");
        Assert.Equal("IMAGE/JPEG", browser.ContentType);
        Assert.Equal("8x8", JpegSize(browser.Data));
        browser.Get("GetFile.aspx?FileID=9&cmd=THUMB&thmXSize=50&thmYSize=50&thmMode=BYPERCENT");
        Assert.Equal("1x1", JpegSize(browser.Data));
        browser.Get("GetFile.aspx?FileID=9&cmd=THUMB&thmMode=UPTO&thmMaxSize=16");
        Assert.Equal("16x16", JpegSize(browser.Data));
        // a file that is not a picture (Word document; text file, by the fallback icon) is shown by its type's icon
        foreach (string id in new[] { "5", "4" })
        {
            browser.Get("GetFile.aspx?FileID=" + id + "&cmd=THUMB&thmMode=UPTO&thmMaxSize=64");
            Assert.Equal("IMAGE/JPEG", browser.ContentType);
            Assert.Equal("64x64", JpegSize(browser.Data));
        }
        // a width percent alone keeps the proportions of a 4x2 thumbnail
        site.Execute("update _DigitalObjects set do_Thumbnail = X'89504E470D0A1A0A0000000D4948445200000004000000020802000000F0CAEA340000000E4944415478DA636840020CC81C009C1A0C0121EA3D320000000049454E44AE426082' where do_ID = 4");
        try
        {
            browser.Get("GetFile.aspx?FileID=4&cmd=THUMB&thmXSize=50&thmMode=BYPERCENT");
            Assert.Equal("2x1", JpegSize(browser.Data));
        }
        finally { site.Execute("update _DigitalObjects set do_Thumbnail = null where do_ID = 4"); }
    }

    [Fact]
    public void ImageCommandsConvertRotateGreyAndDrawImages()
    {
        var browser = SignIn();
        browser.Get("GetFile.aspx?FileID=9&cmd=CONVERT&cnvExt=gif");
        Assert.Equal("image/gif", browser.ContentType);
        Assert.StartsWith("GIF8", browser.Body);
        browser.Get("GetFile.aspx?FileID=9&cmd=CONVERT,GRAY&cnvExt=gif");
        Assert.StartsWith("GIF8", browser.Body);

        // PNG is saved as JPEG by these commands, so the picture is converted to BMP first
        // (without RF it turns by 90 degrees)
        foreach (string rf in new[] { "&RF=R90FN", "" })
        {
            browser.Get("GetFile.aspx?FileID=9&cmd=CONVERT,FLIPROTATE&cnvExt=bmp" + rf);
            Assert.Equal("image/bmp", browser.ContentType);
            // Both requests expect the same quarter turn clockwise: red, green / blue, white
            // becomes blue, red / white, green, listed top row first as Pixels returns them.
            Assert.Equal("0000FF FF0000 FFFFFF 00A000", Pixels(browser.Data));
        }

        browser.Get("GetFile.aspx?FileID=9&cmd=CONVERT,GRAY&cnvExt=bmp");
        Assert.Equal("4C4C4C 5E5E5E 1C1C1C FFFFFF", Pixels(browser.Data));

        // the stored picture drawn over itself one pixel to the right
        browser.Get("GetFile.aspx?FileID=9&cmd=CONVERT,WRITEIMAGE&cnvExt=bmp&droLeft=1&droTop=0&droSrc=0&droDBFileID=9");
        // The copy drawn at left 1 puts its left column (red over blue) over the right column, so
        // each row repeats its left pixel: red, red / blue, blue.
        Assert.Equal("FF0000 FF0000 0000FF 0000FF", Pixels(browser.Data));

        // a black 1x1 PNG from the repository's temporary folder drawn at the bottom right; the same
        // picture elsewhere on the server's disk is refused
        string[] dots = { "/tmp/repos/temp/getfile-test-dot.png", Path.Combine(Path.GetTempPath(), "getfile-test-dot.png") };
        foreach (string dot in dots)
            File.WriteAllBytes(dot, Convert.FromBase64String("iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAIAAACQd1PeAAAADElEQVR4nGNgYGAAAAAEAAH2FzhVAAAAAElFTkSuQmCC"));
        try
        {
            browser.Get("GetFile.aspx?FileID=9&cmd=CONVERT,WRITEIMAGE&cnvExt=bmp&droLeft=1&droTop=1&droSrc=0&droAddr=" + Uri.EscapeDataString(dots[0]));
            // Only the bottom-right pixel turns black; the other three keep the picture's own
            // colours.
            Assert.Equal("FF0000 00A000 0000FF 000000", Pixels(browser.Data));
            // The same file in the system temp folder, outside the repository's temp folder, is
            // refused with the invalid image parameter message; droDBFileID is left empty so only
            // droAddr names the source.
            Assert.Contains(Msgs.sEInvldParamImg, browser.Get("RequestDispatcher.ashx?ReqId=6&FileID=9&cmd=WRITEIMAGE&droLeft=1&droTop=1&droSrc=0&droDBFileID=&droAddr=" + Uri.EscapeDataString(dots[1])));
        }
        finally { foreach (string dot in dots) File.Delete(dot); }
    }

    [Fact]
    public void ResizeFileKeepsAByteRangeOrAPercent()
    {
        var browser = SignIn();
        // Text file 4 begins "Sample repository": skipping the 7 bytes of "Sample " and keeping 10
        // leaves "repository".
        Assert.Equal("repository", browser.Get("GetFile.aspx?FileID=4&cmd=RESIZEFILE&rsfFrom=7&rsfLength=10"));
        browser.Get("GetFile.aspx?FileID=4&cmd=RESIZEFILE&rsfFrom=0&rsfLength=50&rsfMode=BYPERCENT");
        // 50 percent of the 124-byte file keeps 62 bytes.
        Assert.Equal(62, browser.Data.Length);
    }

    [Fact]
    public void PlayRealSavesTheFileInTheRealServerFolderRedirectsAndLogs()
    {
        var browser = SignIn();
        // The log count is taken before the request, so the later check holds however many rows
        // earlier runs left.
        long logged = Count("alg_DigitalObject = 10 and alg_Kind = 2");
        // The saved file's name is read from the redirect page's rtsp URL, so the test can find
        // the file under /tmp/repos/real and delete it.
        Match url = Regex.Match(browser.Get("GetFile.aspx?FileID=10&cmd=PLAYREAL"), "URL=rtsp://localhost/real/(video[0-9]*\\.mp4)\"");
        Assert.True(url.Success, browser.Body);
        string saved = "/tmp/repos/real/" + url.Groups[1].Value;
        try
        {
            Assert.Equal(152, File.ReadAllBytes(saved).Length);
            Assert.Equal(logged + 1, Count("alg_DigitalObject = 10 and alg_Kind = 2"));
        }
        finally { File.Delete(saved); }
    }

    [Fact]
    public void WordAndPdfSplitsKeepThePagesOrUnitsAsked()
    {
        var browser = SignIn();
        Assert.Equal("Page two of the sample document.\r\n", browser.Get("GetFile.aspx?FileID=5&cmd=WRDSPLTPG&wrdStartPage=2&wrdEndPage=2"));
        Assert.Equal("Sample Word document.\r\nPage one of the sample document.\r\n", browser.Get("GetFile.aspx?FileID=5&cmd=WRDSPLTUNT&wrdUnitKind=4&wrdCount=2"));

        string pdf = browser.Get("GetFile.aspx?FileID=6&cmd=PDFSPLT&pdfStartPage=2&pdfEndPage=2");
        Assert.Equal("application/pdf", browser.ContentType);
        Assert.StartsWith("%PDF-", pdf);
        // /Count 1 in the PDF's page tree shows that one page was kept, and only page 2's text
        // appears in it.
        Assert.Contains("/Count 1", pdf);
        Assert.Contains("(Sample PDF page 2)", pdf);
        Assert.DoesNotContain("(Sample PDF page 1)", pdf);
    }

    [Fact]
    public void WpvRedirectsToThePageViewer()
    {
        Assert.Contains("URL=WebPageView.aspx?FileId=6&ContentQuery=&KeywordQuery=\"", SignIn().Get("GetFile.aspx?FileID=6&cmd=WPV"));
    }

    [Fact]
    public void CenterIconHandlerAnswersTheStoredIconOrBanner()
    {
        try
        {
            foreach (int kind in new[] { 1, 2 })
            {
                site.Execute("update _WebTemplate set wtp_HeaderKind = " + kind);
                // A Browser that never signed in is used, so the icon handler answers without a
                // session; header kinds 1 and 2 must both give the same 76-byte PNG.
                var browser = new Browser();
                browser.Get("GetCenterIcon.ashx");
                Assert.Equal(76, browser.Data.Length);
                Assert.Equal("\u0089PNG", System.Text.Encoding.GetEncoding(28591).GetString(browser.Data, 0, 4));
            }
        }
        finally { site.Execute("update _WebTemplate set wtp_HeaderKind = 0"); }
    }

    [Fact]
    public void MissingFileAndBadParametersAnswerTheCodesMessages()
    {
        var browser = SignIn();
        Assert.Contains("<Error Id=\"201\">" + Msgs.sEFileNotFound + "</Error>", browser.Get("RequestDispatcher.ashx?ReqId=6&FileID=99"));
        Assert.Contains(Msgs.sENoFileSpecified, browser.Get("RequestDispatcher.ashx?ReqId=6"));
        Assert.Contains(Msgs.sEInvRttFlpParam, browser.Get("RequestDispatcher.ashx?ReqId=6&FileID=9&cmd=FLIPROTATE&RF=R45"));
        Assert.Contains(Msgs.sEInvldReposCmd, browser.Get("RequestDispatcher.ashx?ReqId=6&FileID=4&cmd=SHRINK"));
        Assert.Contains(Msgs.sEEndPgBigrStrPg, browser.Get("RequestDispatcher.ashx?ReqId=6&FileID=6&cmd=PDFSPLT&pdfStartPage=2&pdfEndPage=1"));
        // the page answers through the error page
        browser.Get("GetFile.aspx?FileID=99");
        // The page does not show the message itself; the test checks only where its redirect
        // points.
        Assert.EndsWith("/WebUI/DisplayError.aspx", browser.Location);
    }

    [Fact]
    public void UserIsRefusedFilesOutsideTheAllowedDepartmentsOrWithoutAccessLevel()
    {
        try
        {
            // root may see the Archive department only: the Finance report is refused
            site.Execute("update _UserProfileDetails set upd_Dept = 1 where upd_ID = 4");
            var browser = SignIn();
            Assert.Contains(Msgs.sEAccDenied, browser.Get("RequestDispatcher.ashx?ReqId=6&FileID=7"));
            Assert.StartsWith("Sample Word document.", browser.Get("RequestDispatcher.ashx?ReqId=6&FileID=5"));
            // nor drawn into a picture
            Assert.Contains(Msgs.sEAccDenied, browser.Get("RequestDispatcher.ashx?ReqId=6&FileID=9&cmd=WRITEIMAGE&droLeft=0&droTop=0&droSrc=0&droDBFileID=7"));

            // access level 0: nothing
            site.Execute("update _UserProfiles set upr_Access = 0 where upr_ID = 4");
            Assert.Contains(Msgs.sEAccDenied, SignIn().Get("RequestDispatcher.ashx?ReqId=6&FileID=4"));
        }
        finally
        {
            // Both settings are restored in one batch, so later tests again see root with no
            // department limit and access level 1.
            site.Execute("update _UserProfileDetails set upd_Dept = null where upd_ID = 4; update _UserProfiles set upr_Access = 1 where upr_ID = 4");
        }
    }

    [Fact]
    public void GuestReachesThumbnailsOnly()
    {
        site.Execute("update _UserProfiles set upr_IsGuest = 1 where upr_ID = 4");
        try
        {
            var browser = SignIn();
            browser.Get("GetFile.aspx?FileID=9&cmd=THUMB&thmXSize=4");
            Assert.Equal("4x4", JpegSize(browser.Data));
            // The expected refusal is the message format filled with the user name root, as the
            // server fills it.
            Assert.Contains(string.Format(Msgs.sEGuestAccessLimited, "root"), browser.Get("RequestDispatcher.ashx?ReqId=6&FileID=4"));
        }
        finally { site.Execute("update _UserProfiles set upr_IsGuest = 0 where upr_ID = 4"); }
    }

    [Fact]
    public void SendsAreLoggedAndGuestsOnlyWhenGuestLoggingIsOn()
    {
        // A whole send of file 4 (124 bytes, kind 0) by a user who is not a guest; kind 1 rows are
        // thumbnails of picture 9.
        const string file = "alg_User = 4 and alg_DigitalObject = 4 and alg_Kind = 0 and alg_TransferSize = 124 and alg_WasGuest = 0";
        const string thumb = "alg_User = 4 and alg_DigitalObject = 9 and alg_Kind = 1";
        long files = Count(file);
        var browser = SignIn();
        // The send counted here is SignIn's own request for file 4.
        Assert.Equal(files + 1, Count(file));
        long thumbs = Count(thumb + " and alg_WasGuest = 0");
        browser.Get("GetFile.aspx?FileID=9&cmd=THUMB&thmXSize=4");
        Assert.Equal(thumbs + 1, Count(thumb + " and alg_WasGuest = 0"));

        site.Execute("update _UserProfiles set upr_IsGuest = 1 where upr_ID = 4");
        try
        {
            long guests = Count(thumb + " and alg_WasGuest = 1");
            // A new Browser starts its session after root became a guest; in windows mode it is
            // still signed in as root, so the thumbnail is logged as a guest's.
            new Browser().Get("GetFile.aspx?FileID=9&cmd=THUMB&thmXSize=4");
            Assert.Equal(guests + 1, Count(thumb + " and alg_WasGuest = 1"));
            site.Execute("update _obbera_SysInf set nsasys_LogGuestIsEnabled = 0");
            new Browser().Get("GetFile.aspx?FileID=9&cmd=THUMB&thmXSize=4");
            // With guest logging off, the count stays at guests + 1.
            Assert.Equal(guests + 1, Count(thumb + " and alg_WasGuest = 1"));
        }
        finally { site.Execute("update _UserProfiles set upr_IsGuest = 0 where upr_ID = 4; update _obbera_SysInf set nsasys_LogGuestIsEnabled = 1"); }
    }

    static string Disposition(Browser ABrowser, string APath)
    {
        var request = (HttpWebRequest)WebRequest.Create(SiteFixture.Url + APath);
        request.CookieContainer = ABrowser.Cookies;
        using (var response = request.GetResponse())
            return response.Headers["Content-Disposition"];
    }

    static long Count(string AWhere)
    {
        // Counts _AccessLogs rows directly over SQL on port 14330; AWhere is pasted into the query
        // text as given.
        using (var connection = new SqlConnection(Servers.ConnectionString(14330)))
        {
            connection.Open();
            return Convert.ToInt64(new SqlCommand("select count(*) from _AccessLogs where " + AWhere, connection).ExecuteScalar());
        }
    }

    /// <summary>Width x height from a JPEG's frame header.</summary>
    static string JpegSize(byte[] AJpeg)
    {
        // Starting after the 2-byte SOI marker, each step skips the 2 marker bytes plus the
        // segment's big-endian length, which counts its own 2 bytes; the bound keeps i + 8
        // readable, and null comes back when no frame header is found.
        for (int i = 2; i + 8 < AJpeg.Length; i += 2 + (AJpeg[i + 2] << 8 | AJpeg[i + 3]))
            if (AJpeg[i + 1] == 0xC0 || AJpeg[i + 1] == 0xC2)
                return (AJpeg[i + 7] << 8 | AJpeg[i + 8]) + "x" + (AJpeg[i + 5] << 8 | AJpeg[i + 6]);
        return null;
    }

    /// <summary>The RGB of a 2x2 24-bit BMP's pixels, top row first.</summary>
    static string Pixels(byte[] ABmp)
    {
        // Offset 28 holds the header's bits per pixel and offset 10 the start of the pixel array.
        Assert.Equal(24, BitConverter.ToInt16(ABmp, 28));
        int start = BitConverter.ToInt32(ABmp, 10), result = 0;
        string[] pixels = new string[4];
        for (int y = 0; y < 2; y++)
            for (int x = 0; x < 2; x++)
            {
                int at = start + (1 - y) * 8 + x * 3;   // rows of 6 bytes padded to 8, bottom row first
                // BMP stores each pixel as blue, green, red, so the bytes are printed back to
                // front to give RGB; for example y = 0, x = 1 reads the pixel at start + 8 + 3.
                pixels[result++] = string.Format("{0:X2}{1:X2}{2:X2}", ABmp[at + 2], ABmp[at + 1], ABmp[at]);
            }
        return string.Join(" ", pixels);
    }
}

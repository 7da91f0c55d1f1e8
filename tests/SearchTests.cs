/*
 * Drives search through the running site's request dispatcher the way the page does. Requests are
 * posted as RXML, and the XML reply is read with XPath. Root switches the site to Windows sign-in,
 * and each test that calls it switches the mode back in a finally block. Request 2 signs in, 4
 * gives the lists, 5 searches or pages an earlier search by its holder key, and 9 lists the
 * history. SearchRulesTests calls SearchRequestProcessor directly against its own database,
 * started once for the class, to check operators, dates, sizes and letter forms.
 */
using System;
using System.Data.SqlClient;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Xml;
using Xunit;

// Job 3: the search page and the dispatcher's search (request 5), base parameters (4) and history (9)
// against the started site, on the sample repository.
[Collection("Site")]
public class SearchTests
{
    /// <summary>
    /// Every request kind is this prefix plus its number, and extra query parameters are appended
    /// with &amp;.
    /// </summary>
    const string Dispatcher = "WebUI/RequestDispatcher.ashx?ReqId=";
    readonly SiteFixture site;
    public SearchTests(SiteFixture ASite) { site = ASite; }

    // root, the windows user: a session that starts on the home page may use the dispatcher
    Browser Root()
    {
        // Root leaves the mode at 1; the calling test must reset it to 0 in its finally block.
        site.Execute("update _obbera_SysInf set nsasys_AutheMode = 1");
        var browser = new Browser();
        browser.Open("");
        return browser;
    }

    static Browser SignIn(string AName, string APassword)
    {
        var browser = new Browser();
        // Request 2 takes the name and password as XML. A reply holding a SessionID element marks
        // a successful sign-in, and the same Browser is then used for the searches.
        Assert.Contains("<SessionID>", browser.Post(Dispatcher + "2", "RXML=" + Uri.EscapeDataString(
            "<Request><UName>" + AName + "</UName><Pass>" + APassword + "</Pass></Request>")));
        return browser;
    }

    static XmlElement Response(Browser ABrowser)
    {
        var response = new XmlDocument();
        // Errors also come back as XML with an Error element, so callers read Error/@Id from the
        // same root.
        response.LoadXml(ABrowser.Body);
        return response.DocumentElement;
    }

    // Posts a request XML as the page does; the response's root.
    static XmlElement Search(Browser ABrowser, string ARequest)
    {
        ABrowser.Post(Dispatcher + "5", "RXML=" + Uri.EscapeDataString(ARequest));
        return Response(ABrowser);
    }

    static string[] Keys(XmlElement AResponse)
    {
        // The union returns attributes in document order. Brief results (ResultKind 1) carry
        // ItemFields/@Key and full results (ResultKind 0) carry Item/@Id, so one helper serves
        // both.
        return AResponse.SelectNodes("ItemFields/@Key|Item/@Id").Cast<XmlAttribute>().Select(a => a.Value).ToArray();
    }

    /// <summary>
    /// {0} is the page size and {1} the terms. GetChildCount asks for ChildCount on items, and
    /// OutputOrder names the fields a brief result returns in that order.
    /// </summary>
    const string Brief = "<Request ResultKind=\"1\" Start=\"0\" Count=\"{0}\" GetChildCount=\"1\" OutputOrder=\"do_Description, do_FileName, do_Extension, do_Size, do_ContentType, do_ModifiedDate, do_wpvPageCount, do_wpvDuration, DO_NOTE_1_\">{1}</Request>";
    const string SampleTerm = "<Term FieldName=\"Description\" Op=\"LIKE\" Value=\"%sample%\"/>";

    [Fact]
    public void FieldSearchShowsTheTemplatesFieldsInOrderAndChildCounts()
    {
        try
        {
            Browser root = Root();
            string page = root.Open("WebUI/SearchFile.aspx");
            Assert.Contains("id=\"f_Description\"", page);
            Assert.Contains("Common/Scripts/Search.js", page);
            Assert.Contains("getContents(); loadSearchPage();", page);

            root.Get(Dispatcher + "4");
            XmlElement lists = Response(root);
            Assert.Equal(7, lists.SelectNodes("ContentTypes/ContentType").Count);
            Assert.Equal("Finance", lists.SelectSingleNode("Depts/Dept[@ID='2']/@EngName").Value);

            XmlElement brief = Search(root, string.Format(Brief, 10, SampleTerm));
            // totalCount is 5 even though Count allows 10. The paging test shows the same 5 in
            // history when only 2 items are returned per page.
            Assert.Equal("5", brief.GetAttribute("totalCount"));
            Assert.Equal(new[] { "6", "5", "1", "9", "10" }, Keys(brief));
            // the PDF's fields in the template's order, its author note (qualifier 1) last
            Assert.Equal(new[] { "do_description", "do_filename", "do_extension", "do_size", "do_contenttype", "do_modifieddate", "do_wpvpagecount", "do_wpvduration", "1" },
                brief.SelectNodes("ItemFields[@Key='6']/Field/@FN").Cast<XmlAttribute>().Select(a => a.Value).Where(n => n != "do_guid" && n != "do_parentkey"));
            Assert.Equal("Repository team", brief.SelectSingleNode("ItemFields[@Key='6']/Field[@FN='1']/@FV").Value);
            // the broker's account stays on the server
            Assert.NotNull(brief.SelectSingleNode("SimorghInfo"));
            Assert.Null(brief.SelectSingleNode("SimorghInfo/@SimUID|SimorghInfo/@SimPWD"));
            // a template with the version's description but not the version
            XmlElement versions = Search(root, string.Format(Brief, 10, SampleTerm).Replace("do_ModifiedDate,", "do_VersionDesc,"));
            Assert.Equal("First version", versions.SelectSingleNode("ItemFields[@Key='6']/Field[@FN='do_versiondesc']/@FV").Value);

            XmlElement full = Search(root, string.Format(Brief, 10, SampleTerm).Replace("ResultKind=\"1\"", "ResultKind=\"0\""));
            // Only a full result carries ChildCount; object 1 is expected to have two children.
            Assert.Equal("2", full.SelectSingleNode("Item[@Id='1']/@ChildCount").Value);

            XmlElement none = Search(root, string.Format(Brief, 10, "<Term FieldName=\"Description\" Op=\"LIKE\" Value=\"%no such object%\"/>"));
            // A search with no match is not an error: it answers with totalCount 0 and no items.
            Assert.Equal("0", none.GetAttribute("totalCount"));
            Assert.Empty(Keys(none));
        }
        finally
        {
            site.Execute("update _obbera_SysInf set nsasys_AutheMode = 0");
        }
    }

    [Fact]
    public void PagingGoesPastTheFirstPageAndHistoryReopensASearchByItsHolderKey()
    {
        try
        {
            Browser root = Root();
            // The preferences cookie sets the page size to 2, and the page writes that value into
            // its script. The cookie's domain must match the host the Browser requests for the
            // cookie to be sent.
            root.Cookies.Add(new System.Net.Cookie("preferences", "ResCount=2", "/", "127.0.0.1"));
            Assert.Contains("SearchResult.ResCountPerPage =  2", root.Open("WebUI/SearchFile.aspx"));

            XmlElement first = Search(root, string.Format(Brief, 2, SampleTerm));
            string holder = first.GetAttribute("srchHolderKey");
            Assert.Equal(new[] { "6", "5" }, Keys(first));
            // With 5 matches and 2 per page, pages start at 0, 2 and 4. Start 4 holds only the
            // fifth match, object 10.
            root.Get(Dispatcher + "5&_hk=" + holder + "&_start=4");
            Assert.Equal(new[] { "10" }, Keys(Response(root)));
            Search(root, string.Format(Brief, 2, "<Term FieldName=\"Extension\" Op=\"=\" Value=\"png\"/>"));

            root.Get(Dispatcher + "9");
            XmlNodeList history = Response(root).SelectNodes("HistoryNodes/HistoryNode");
            // Request 5 is called three times, but only two entries appear. Paging by holder key
            // adds none; the sample search and the png search add one each.
            Assert.Equal(2, history.Count);
            Assert.Equal(holder, history[0].Attributes["HolderKey"].Value);
            Assert.Equal("5", history[0].Attributes["Count"].Value);
            Assert.Contains("%sample%", history[0].Attributes["Value"].Value);

            // the history's link opens the page with the holder key; the page asks for that search again
            Assert.Contains("SearchPage.HolderKey = " + holder + ";", root.Open("WebUI/SearchFile.aspx?_hk=" + holder));
            // Without _start, the holder key reopens the search at its last stored start, 4. This
            // is why the result is 10 again and ReqXML shows Start="4".
            root.Get(Dispatcher + "5&_hk=" + holder);
            XmlElement reopened = Response(root);
            Assert.Equal(new[] { "10" }, Keys(reopened));
            Assert.Contains("Start=\"4\"", reopened.SelectSingleNode("ReqXML/@val").Value);
        }
        finally
        {
            site.Execute("update _obbera_SysInf set nsasys_AutheMode = 0");
        }
    }

    [Fact]
    public void ContentSearchFindsWordsOfTheServicesIndexAndOfThePageWordIndex()
    {
        string dir = Path.Combine(Path.GetTempPath(), "repos-search-test");
        // The directory is removed and rebuilt, so the index always starts empty, whatever an
        // earlier run left.
        if (Directory.Exists(dir)) Directory.Delete(dir, true);
        Directory.CreateDirectory(Path.Combine(dir, "index"));
        // The path keeps the trailing slash, matching the default /tmp/repos/index/ restored in
        // the finally block.
        site.Execute("update _obbera_SysInf set nsasys_IndexPath = '" + dir + "/index/'");
        try
        {
            // the indexing service indexes the sample's pending objects into the repository's index path
            Servers.Service("", 14330, 14547, Path.Combine(dir, "service"));
            try
            {
                // the rows are marked done before the pass closes (commits) the index
                for (DateTime end = DateTime.Now.AddMinutes(3); Pending() > 0 ||
                    !Lucene.Net.Index.DirectoryReader.IndexExists(Lucene.Net.Store.FSDirectory.Open(Path.Combine(dir, "index"))); Thread.Sleep(500))
                    Assert.True(DateTime.Now < end, "the service did not index the sample");
            }
            finally { Servers.Service("stop", 14330, 14547, Path.Combine(dir, "service")); }

            Browser root = Root();
            // "belongs" is only in the read-me's text, "Important" is a label of the PDF's page viewer
            Assert.Equal(new[] { "4" }, Keys(Search(root, string.Format(Brief, 10, "<Term FieldName=\"Content\" Value=\"belongs\"/>"))));
            Assert.Equal(new[] { "6" }, Keys(Search(root, string.Format(Brief, 10, "<Term FieldName=\"Content\" Value=\"Important\"/>"))));
            // Both objects match, and results come in score order, so the keys are sorted before
            // comparing.
            Assert.Equal(new[] { "4", "6" }, Keys(Search(root, string.Format(Brief, 10, "<Term FieldName=\"Content\" Value=\"مخزن\"/>"))).OrderBy(k => k));
            // in the order of their scores, not of their descriptions
            Assert.Equal("5", Keys(Search(root, string.Format(Brief, 10, "<Term FieldName=\"Content\" Value=\"sample document\"/>")))[0]);
        }
        finally
        {
            // Restores the index path and mode, and puts back the six index rows in state 0, so
            // the indexing service has the same pending objects on the next run.
            site.Execute("update _obbera_SysInf set nsasys_IndexPath = '/tmp/repos/index/', nsasys_AutheMode = 0; delete from _DigitalObjectsIndex; " +
                "insert into _DigitalObjectsIndex (doi_DigitalObject, doi_IndexState) values (4, 0), (5, 0), (6, 0), (7, 0), (9, 0), (10, 0)");
        }
    }

    static int Pending()
    {
        using (var connection = new SqlConnection(Servers.ConnectionString(14330)))
        {
            connection.Open();
            // Reads the site's database on port 14330 directly, counting index rows whose
            // doi_ErrorDesc is still null.
            return Convert.ToInt32(new SqlCommand("select count(*) from _DigitalObjectsIndex where doi_ErrorDesc is null", connection).ExecuteScalar());
        }
    }

    [Fact]
    public void AUserLimitedByItsProfileFindsFewerAndAUserWhoMayNotSearchGetsError302()
    {
        // reader's group sees no PDF and only the Archive department of the sample's objects
        Browser reader = SignIn("reader", "reader123");
        // These are root's five matches less object 6.
        Assert.Equal(new[] { "5", "1", "9", "10" }, Keys(Search(reader, string.Format(Brief, 10, SampleTerm))));

        Browser viewer = SignIn("viewer", "viewer123");
        // The viewer signs in successfully, but its search answers with error 302 instead of
        // results; history (request 9) gives the same error.
        Assert.Equal("302", Search(viewer, string.Format(Brief, 10, SampleTerm)).SelectSingleNode("Error/@Id").Value);
        viewer.Get(Dispatcher + "9");
        Assert.Equal("302", Response(viewer).SelectSingleNode("Error/@Id").Value);
    }

    [Fact]
    public void AnOutputOrderTheAnalyzerRejectsComesBackAsItsError()
    {
        try
        {
            // A semicolon in place of a comma in OutputOrder is expected to make the request fail
            // with error 401 and this text.
            XmlElement response = Search(Root(), string.Format(Brief, 10, SampleTerm).Replace("do_FileName,", "do_FileName;"));
            Assert.Equal("401", response.SelectSingleNode("Error/@Id").Value);
            Assert.Equal("Invalid field template", response.SelectSingleNode("Error").InnerText);
        }
        finally
        {
            site.Execute("update _obbera_SysInf set nsasys_AutheMode = 0");
        }
    }
}

// The query rules of SearchRequestProcessor against the database stand-in holding the sample.
public class SearchRulesFixture : IDisposable
{
    public const int Port = 14360;
    /// <summary>
    /// One database per test class through IClassFixture. Port 14360 differs from the 14350 of
    /// RepositoryTests and the 14330 of the site.
    /// </summary>
    readonly Process database = Servers.StartDatabase(Port);
    public void Dispose() { Servers.Stop(database); }
}

public class SearchRulesTests : IClassFixture<SearchRulesFixture>
{
    /// <summary>
    /// The fixture is taken only so that xUnit starts the database before these tests; Find reaches
    /// it through SearchRulesFixture.Port.
    /// </summary>
    public SearchRulesTests(SearchRulesFixture AFixture) { }

    // the ids the processor finds for these terms, smallest first
    static int[] Find(string ATerms)
    {
        using (var connection = new SqlConnection(Servers.ConnectionString(SearchRulesFixture.Port)))
        {
            connection.Open();
            var request = new XmlDocument();
            request.LoadXml("<Request>" + ATerms + "</Request>");
            var processor = new RequestProcessor.SearchRequestProcessor { SqlCommand = new SqlCommand { Connection = connection }, IsLangFarsi = false, BriefFieldFromTemplate = "" };
            // Ids are sorted, so the assertions do not depend on the order the processor returns.
            return processor.HandleRequest(request).SelectNodes("Response/Item/@Id").Cast<XmlAttribute>().Select(a => int.Parse(a.Value)).OrderBy(k => k).ToArray();
        }
    }

    [Fact]
    public void OperatorsAndWildcards()
    {
        // ? stands for one letter
        Assert.Equal(new[] { 10 }, Find("<Term FieldName=\"Description\" Op=\"LIKE\" Value=\"Sample ?ideo\"/>"));
        // IN takes a comma-separated list, spaces allowed: txt or pdf gives 4, 6, 7 and 8.
        Assert.Equal(new[] { 4, 6, 7, 8 }, Find("<Term FieldName=\"Extension\" Op=\"IN\" Value=\"txt, pdf\"/>"));
        Assert.Equal(new[] { 9 }, Find("<Term FieldName=\"Extension\" Value=\"png\"/>"));
        // LOp on the second term joins it with OR, so content type 1 or department 2 gives the
        // union 1, 2, 3 and 7.
        Assert.Equal(new[] { 1, 2, 3, 7 }, Find("<Term FieldName=\"ContentType\" Value=\"1\"/><Term FieldName=\"Dept\" Value=\"2\" LOp=\"OR\"/>"));
        // a note of qualifier 1, of any qualifier (0)
        Assert.Equal(new[] { 4, 6 }, Find("<Term FieldName=\"Note\" Value=\"1_team\"/>"));
        Assert.Equal(new[] { 9 }, Find("<Term FieldName=\"Note\" Value=\"0_test picture\"/>"));
        // a keyword is a tag's word or a page-viewer label's note
        Assert.Equal(new[] { 6 }, Find("<Term FieldName=\"Tag\" Value=\"chapter\"/>"));
        // a field without a rule of its own is compared with its value as given
        Assert.Equal(new[] { 8 }, Find("<Term FieldName=\"URL\" Value=\"SAMPLES/docs\"/>"));
    }

    [Fact]
    public void DateRangesInPersianDatesWhateverTheCultureAndSizeRanges()
    {
        // The culture is saved and put back in the finally block, so later code on this thread is
        // not left under fa.
        CultureInfo culture = Thread.CurrentThread.CurrentCulture;
        // the site's culture for a Persian session (Global.asax)
        Thread.CurrentThread.CurrentCulture = CultureInfo.CreateSpecificCulture("fa");
        try
        {
            // 1403/01/02 is 21 March 2024: the folders changed on the 20th, the leaves on the 21st
            Assert.Equal(new[] { 4, 5, 6, 7, 8, 9, 10 }, Find("<Term FieldName=\"ModifiedDate\" Op=\"&gt;=\" Value=\"1403/01/02\"/>"));
            Assert.Equal(new[] { 1, 2, 3 }, Find("<Term FieldName=\"ModifiedDate\" Op=\"&lt;\" Value=\"1403-01-02\"/>"));
        }
        finally { Thread.CurrentThread.CurrentCulture = culture; }
        // This runs after the culture is restored; a month and day written with one digit are
        // rejected with this message.
        Assert.Equal("Date format is not valid", Assert.Throws<Exception>(() => Find("<Term FieldName=\"CreateDate\" Op=\"&gt;=\" Value=\"1403/1/2\"/>")).Message);

        // The two Size terms have no LOp and narrow each other to sizes from 100 to 200 inclusive,
        // which leaves objects 4 and 10.
        Assert.Equal(new[] { 4, 10 }, Find("<Term FieldName=\"Size\" Op=\"&gt;=\" Value=\"100\"/><Term FieldName=\"Size\" Op=\"&lt;=\" Value=\"200\"/>"));
    }

    [Fact]
    public void PersianLettersAndDigitsFindTheArabicFormsTheRepositoryHolds()
    {
        // Persian ye (U+06CC) in the query, Arabic ya (U+064A) in the sample's description
        Assert.Equal(new[] { 3 }, Find("<Term FieldName=\"Description\" Op=\"LIKE\" Value=\"%\u062A\u0635\u0627\u0648\u06CC\u0631%\"/>"));
        // A Code prefix typed in Persian digits is expected to match object 4.
        Assert.Equal(new[] { 4 }, Find("<Term FieldName=\"Code\" Op=\"LIKE\" Value=\"\u06F0\u06F1\u06F0\u06F1\u06F0\u06F1%\"/>"));
    }
}

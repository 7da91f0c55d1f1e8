/*
 * Each test signs in with its own Browser, either by posting request 2 to the dispatcher through
 * SignIn or by setting nsasys_AutheMode to 1. That setting lives in the database every test of the
 * Site collection shares, so it is put back to 0 in a finally. Answers are parsed as XML, and
 * ItemIds turns request 8's answer for a node into "Id:ChildCount" strings in the order the answer
 * lists them.
 */
using System;
using System.Linq;
using System.Net;
using System.Xml;
using Xunit;

// Jobs 4 and 5: the tree browse page with its request 8, and the full record page with its request 7.
[Collection("Site")]
public class TreeTests
{
    readonly SiteFixture site;
    public TreeTests(SiteFixture ASite) { site = ASite; }

    static XmlDocument Xml(string ABody)
    {
        var doc = new XmlDocument();
        // LoadXml throws on a body that is not XML, so an HTML error page fails the test at this
        // point.
        doc.LoadXml(ABody);
        return doc;
    }

    /// <summary>
    /// The dispatcher takes the request XML in the form field RXML, URL-encoded.
    /// </summary>
    static string Form(string ARxml) { return "RXML=" + Uri.EscapeDataString(ARxml); }

    static Browser SignIn(string AUser, string APassword)
    {
        var browser = new Browser();
        // User and password are placed into the XML as they are, without escaping.
        browser.Post("WebUI/RequestDispatcher.ashx?ReqId=2", Form("<Request><UName>" + AUser + "</UName><Pass>" + APassword + "</Pass></Request>"));
        // Fails at once when sign-in answers an error instead of a session id.
        Assert.Contains("<SessionID>", browser.Body);
        return browser;
    }

    static string[] ItemIds(Browser ABrowser, string ANode)
    {
        // _NV names the node whose children are asked for; "0" is the tree's root.
        var items = Xml(ABrowser.Get("WebUI/RequestDispatcher.ashx?ReqId=8&_NV=" + ANode)).SelectNodes("Response/Item");
        // For example, "2:5" means item 2 with five children.
        return items.Cast<XmlElement>().Select(e => e.GetAttribute("Id") + ":" + e.GetAttribute("ChildCount")).ToArray();
    }

    [Fact]
    public void WindowsUserBrowsesTheTreeFromTheHomePageTheRootsChildrenThenASecondLevel()
    {
        // Mode 1 needs no sign-in here; the finally restores 0 even when an assertion fails.
        site.Execute("update _obbera_SysInf set nsasys_AutheMode = 1");
        try
        {
            var browser = new Browser();
            string page = browser.Open("WebUI/Index.aspx?_CMD=2");
            Assert.Equal(HttpStatusCode.OK, browser.Status);
            Assert.Contains("Common/Scripts/Tree.js", page);
            Assert.Contains("ExpandNode('0', false, false, '')", page);

            Assert.Equal(new[] { "1:2" }, ItemIds(browser, "0"));
            // Node 1 is the root's only child, with two children; node 3's children 9 and 10 are
            // leaves.
            Assert.Equal(new[] { "2:5", "3:2" }, ItemIds(browser, "1"));
            Assert.Equal(new[] { "9:0", "10:0" }, ItemIds(browser, "3"));
        }
        finally
        {
            site.Execute("update _obbera_SysInf set nsasys_AutheMode = 0");
        }
    }

    [Fact]
    public void ReaderOpensALeafsFullRecordWithItsFieldsInTheTemplatesOrderAndItsNotes()
    {
        var browser = SignIn("reader", "reader123");
        string page = browser.Open("WebUI/FullRecord.aspx?doID=4");
        Assert.Equal(HttpStatusCode.OK, browser.Status);
        Assert.Contains("Common/Scripts/FullRecord.js", page);
        Assert.Contains("GetFullRecord(true)", page);

        // doID in the query string selects the record; the posted request is empty.
        var record = Xml(browser.Post("WebUI/RequestDispatcher.ashx?ReqId=7&doID=4", Form("<Request/>")));
        var fields = record.SelectNodes("Response/ItemFields[@Key='4']/Field").Cast<XmlElement>().Select(f => f.GetAttribute("FN")).ToList();
        string[] ordered = { "do_description", "do_filename", "do_extension", "do_size", "do_contenttype", "do_code", "do_tag", "do_version", "پديدآور", "موضوع" };
        // Only the listed names are kept before comparing, so other fields may come between them
        // as long as these keep this order.
        Assert.Equal(ordered, fields.Where(ordered.Contains).ToArray());
        Assert.Equal("Sample data", ((XmlElement)record.SelectSingleNode("Response/ItemFields/Field[@FN='موضوع']")).GetAttribute("FV"));
        Assert.Equal("0", ((XmlElement)record.SelectSingleNode("Response/SecurityInfo")).GetAttribute("AccessType"));
        Assert.False(((XmlElement)record.SelectSingleNode("Response/SimorghInfo")).HasAttribute("SimPWD"));
    }

    [Fact]
    public void ARecordReachedFromASearchResultKeepsItsQuery()
    {
        var browser = SignIn("reader", "reader123");
        // ResultKind 1 with a like term; srchHolderKey names the stored search, and the first
        // ItemFields' Key is the object opened next.
        var result = Xml(browser.Post("WebUI/RequestDispatcher.ashx?ReqId=5", Form("<Request ResultKind=\"1\"><Term FieldName=\"Description\" Op=\"like\" Value=\"%Sample%\"/></Request>")));
        string hk = result.DocumentElement.GetAttribute("srchHolderKey");
        string key = ((XmlElement)result.SelectSingleNode("Response/ItemFields")).GetAttribute("Key");

        // Passing _hk makes the record answer carry the search's query, the object's position and
        // the result count.
        var record = Xml(browser.Post("WebUI/RequestDispatcher.ashx?ReqId=7&doID=" + key + "&_hk=" + hk, Form("<Request/>")));
        Assert.Contains("Value=\"%Sample%\"", ((XmlElement)record.SelectSingleNode("Response/SearchQuery")).GetAttribute("value"));
        // The first result is at position 1, so positions count from 1.
        Assert.Equal("1", record.DocumentElement.GetAttribute("CurObjIdx"));
        Assert.Equal(result.DocumentElement.GetAttribute("totalCount"), record.DocumentElement.GetAttribute("TotalResCount"));
        // The page hands the holder key to its script.
        Assert.Contains("hk: " + hk + ",", browser.Open("WebUI/FullRecord.aspx?doID=" + key + "&_hk=" + hk));
    }

    [Fact]
    public void TheTreeListsOnlyWhatTheUserMayQueryAndANodeThatDoesNotExistAnswersTheHandlersError()
    {
        var browser = SignIn("reader", "reader123");
        // The Windows user saw node 2 with five children; the reader gets only objects 4 and 5.
        Assert.Equal(new[] { "4:0", "5:0" }, ItemIds(browser, "2"));

        // Node 999 and node 7 both answer the handler's error 200 rather than an empty list.
        foreach (string node in new[] { "999", "7" })
            Assert.Equal("200", ((XmlElement)Xml(browser.Get("WebUI/RequestDispatcher.ashx?ReqId=8&_NV=" + node)).SelectSingleNode("Response/Error")).GetAttribute("Id"));
    }

    [Fact]
    public void AUserWithoutSearchPermissionIsRefusedTheTreeAndTheFullRecord()
    {
        // The viewer signs in but lacks search permission, so request 8 and request 7 both answer
        // error 302.
        var browser = SignIn("viewer", "viewer123");
        Assert.Contains("<Error Id=\"302\">", browser.Get("WebUI/RequestDispatcher.ashx?ReqId=8&_NV=0"));
        Assert.Contains("<Error Id=\"302\">", browser.Post("WebUI/RequestDispatcher.ashx?ReqId=7&doID=4", Form("<Request/>")));
    }
}

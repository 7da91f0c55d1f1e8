using System;
using System.IO;
using System.Xml;
using Lucene.Net.Documents;
using Lucene.Net.Index;
using Lucene.Net.Store;
using Lucene.Net.Util;
using Xunit;

// The parts of the library that need no database: SQL literals, the broker's log in and log out
// through the application server stand-in, and the Lucene content search with the Persian map.
public class LibraryTests
{
    [Fact]
    public void CmdBldrQuotesTextsAndWritesNullForEmptyValues()
    {
        Assert.Equal("N'O''Brien'", DBUtils.CmdBldr.AddQouted("O'Brien"));
        Assert.Equal("NULL", DBUtils.CmdBldr.NullIfEmpty(""));
        Assert.Equal("NULL", DBUtils.CmdBldr.NullIfEmpty((string)null));
        Assert.Equal("N'doc'", DBUtils.CmdBldr.NullIfEmpty("doc"));
        Assert.Equal("NULL", DBUtils.CmdBldr.NullIfEmpty(0));
        Assert.Equal("12", DBUtils.CmdBldr.NullIfEmpty(12));

        string where = "";
        DBUtils.CmdBldr.AddCond(ref where, "(a=1)", " and ");
        DBUtils.CmdBldr.AddCond(ref where, "(b=2)", " OR ");
        Assert.Equal("(a=1) OR (b=2)", where);
    }

    [Fact]
    public void BrokerLogsInWithANewSessionAndLogsOutOnce()
    {
        var broker = new XPBroker.XMLBroker();
        broker.LogIn("Repos", "host", ApplicationConsts._RepositoryXpApplicationId, ApplicationConsts._RepositoryXpApplicationVersion);
        var other = new XPBroker.XMLBroker();
        other.LogIn("Repos", "host", 3, 702);
        Assert.True(broker.SessionID > 0);
        Assert.NotEqual(broker.SessionID, other.SessionID);
        int closed = broker.SessionID;

        Assert.True(broker.LogOut());
        // the session is gone: the server's error reply reaches the caller as an exception
        Assert.Throws<Exception>(() => broker.LogOut());

        // an abandoned session that is already closed does not keep the next one open
        XPBroker.XMLBroker.AddAbandonedSessionId(closed);
        XPBroker.XMLBroker.AddAbandonedSessionId(other.SessionID);
        XPBroker.XMLBroker.ProcessAbandonedSessions();
        Assert.Throws<Exception>(() => other.LogOut());
    }

    static string NewIndex(params string[] contents)
    {
        string path = Path.Combine(Path.GetTempPath(), "repos-index-" + Guid.NewGuid().ToString("N"));
        var config = new IndexWriterConfig(LuceneVersion.LUCENE_48, new Obbera.Lucene.FarsiAnalyzer());
        using (var writer = new IndexWriter(FSDirectory.Open(path), config))
            for (int key = 1; key <= contents.Length; key++)
            {
                var doc = new Document();
                doc.Add(new StringField("Key", key.ToString(), Field.Store.YES));
                doc.Add(new TextField("Content", contents[key - 1], Field.Store.YES));
                writer.AddDocument(doc);
            }
        return path;
    }

    static XmlNodeList LuceneSearch(string indexPath, string content)
    {
        var request = new XmlDocument();
        request.LoadXml("<Request><Term FieldName=\"Content\"/></Request>");
        ((XmlElement)request.DocumentElement.FirstChild).SetAttribute("Value", content);
        var processor = new RequestProcessor.SearchRequestProcessor { IndexPath = indexPath };
        return processor.HandleLuceneOnlyRequest(request).SelectNodes("Response/Item");
    }

    [Fact]
    public void ContentSearchFindsPersianWordsWrittenWithArabicLetters()
    {
        // key 1 is written with Arabic kaf and ya, key 2 with the Persian letters
        string index = NewIndex("\u0643\u062A\u0627\u0628 \u062A\u0627\u0631\u064A\u062E", "\u06A9\u062A\u0627\u0628\u062E\u0627\u0646\u0647 \u0645\u0644\u06CC");

        XmlNodeList hits = LuceneSearch(index, "\u06A9\u062A\u0627\u0628 \u062A\u0627\u0631\u06CC\u062E");
        Assert.Single(hits);
        Assert.Equal("1", hits[0].Attributes["Id"].Value);

        hits = LuceneSearch(index, "\u0645\u0644\u064A");
        Assert.Single(hits);
        Assert.Equal("2", hits[0].Attributes["Id"].Value);

        Assert.Empty(LuceneSearch(index, "nothing"));
    }
}

using System;
using System.Data.SqlClient;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Xml;
using Xunit;

// The indexing service as service.sh starts it, against the SQL Server stand-in with the sample: a first
// pass indexes the sample's pending rows, a second one (after the one-minute sleep time) an update and a delete.
public class ServiceFixture : IDisposable
{
    public const int DbPort = 14400, ListenerPort = 14546;
    public static readonly string Dir = Path.Combine(Path.GetTempPath(), "repos-service-test");
    readonly Process database;
    /// <summary>
    /// Captured between the two passes, because afterwards the update and the delete have removed
    /// these hits; the tests compare them with later searches.
    /// </summary>
    public string[] RepositoryBefore, WordBefore;

    public ServiceFixture()
    {
        // Deleting first keeps an index, lock file or event log from an earlier run out of this
        // one.
        if (Directory.Exists(Dir)) Directory.Delete(Dir, true);
        Directory.CreateDirectory(Path.Combine(Dir, "index"));
        Directory.CreateDirectory(Path.Combine(Dir, "real"));
        File.WriteAllText(Path.Combine(Dir, "real", "expired.rm"), "");
        // Only expired.rm is dated two hours back; the first test expects the service to delete it
        // and keep fresh.rm.
        File.SetLastWriteTime(Path.Combine(Dir, "real", "expired.rm"), DateTime.Now.AddHours(-2));
        File.WriteAllText(Path.Combine(Dir, "real", "fresh.rm"), "");

        database = Servers.StartDatabase(DbPort);
        // An object whose constructor throws is never handed out, so nothing else would dispose
        // it; Dispose here stops what has started before rethrowing.
        try { Start(); } catch { Dispose(); throw; }
    }

    void Start()
    {
        // This must run before the service starts, so that its first pass already uses the test
        // folders.
        Sql("update _obbera_SysInf set nsasys_IndexPath = @p0, nsasys_RealServerAddr = @p1",
            Path.Combine(Dir, "index") + "/", Path.Combine(Dir, "real") + "/");
        // Object 99's row; a later test expects its row to carry a "File Not Found." error.
        Sql("insert into _DigitalObjectsIndex (doi_DigitalObject, doi_IndexState) values (@p0, @p1)", 99, 0);
        // An empty argument runs service.sh without "stop", which starts the service.
        Script("");

        // Until keeps retrying while the listener refuses connections, so this also waits for the
        // service to come up.
        Until(() => Search("sample").Length > 0);
        RepositoryBefore = Search("repository");
        WordBefore = Search("Word");
        Sql("update _DigitalObjects set do_FreeText = @p0 where do_ID = @p1", "Renewed catalogue entry", 4);
        // Object 4 is queued with state 1 and object 5 with state 2; the tests expect 4 to be
        // found by its new text only and 5 not at all.
        Sql("insert into _DigitalObjectsIndex (doi_DigitalObject, doi_IndexState) values (@p0, @p1), (@p2, @p3)", 4, 1, 5, 2);
        Until(() => Search("catalogue").Length > 0);
    }

    public void Dispose()
    {
        // Without the lock file no service is running, so stop is not run; the finally still stops
        // the database if stop throws.
        try { if (File.Exists(Path.Combine(Dir, "service", "ReposService.lock"))) Script("stop"); }
        finally { Servers.Stop(database); }
    }

    static void Script(string AnArg)
    {
        // Dispose looks for the lock file in this folder, and the malformed-request test reads the
        // event log from it.
        Servers.Service(AnArg, DbPort, ListenerPort, Path.Combine(Dir, "service"));
    }

    public static object Sql(string ASql, params object[] AValues)
    {
        using (var connection = new SqlConnection(Servers.ConnectionString(DbPort)))
        using (var command = new SqlCommand(ASql, connection))
        {
            for (int i = 0; i < AValues.Length; i++) command.Parameters.AddWithValue("@p" + i, AValues[i]);
            connection.Open();
            return command.ExecuteScalar();
        }
    }

    // Waits up to three minutes for ADone; the listener may not be up yet.
    public static void Until(Func<bool> ADone)
    {
        Exception last = null;
        // Polls every half second. The last exception is kept and attached to the timeout, which
        // shows why the condition never held.
        for (DateTime end = DateTime.Now.AddMinutes(3); DateTime.Now < end; Thread.Sleep(500))
            try { if (ADone()) return; } catch (Exception e) { last = e; }
        throw new TimeoutException("not done in time", last);
    }

    // Sends raw bytes to the listener, returns all it answers before it closes the connection.
    public static byte[] Send(byte[] ABytes)
    {
        // Each call opens a new connection.
        using (var client = new TcpClient("127.0.0.1", ListenerPort))
        {
            var stream = client.GetStream();
            stream.Write(ABytes, 0, ABytes.Length);
            var reply = new MemoryStream();
            // CopyTo reads until the listener closes the connection, so a listener that closes
            // without answering yields an empty array.
            stream.CopyTo(reply);
            return reply.ToArray();
        }
    }

    public static byte[] Frame(string AXml)
    {
        // The frame is a four-byte length followed by UTF-16 text. The length counts bytes, not
        // characters: "<a/>" gives a prefix of 8.
        byte[] text = Encoding.Unicode.GetBytes(AXml);
        return BitConverter.GetBytes(text.Length).Concat(text).ToArray();
    }

    // The ids the listener finds for a content search, in order.
    public static string[] Search(string AWords)
    {
        var request = new XmlDocument();
        request.LoadXml("<Request><Term FieldName=\"Content\"/></Request>");
        ((XmlElement)request.DocumentElement.FirstChild).SetAttribute("Value", AWords);
        byte[] reply = Send(Frame(request.OuterXml));
        // Replies use the same framing, so the prefix must equal the byte count after the four
        // prefix bytes.
        Assert.Equal(reply.Length - 4, BitConverter.ToInt32(reply, 0));
        var response = new XmlDocument();
        response.LoadXml(Encoding.Unicode.GetString(reply, 4, reply.Length - 4));
        // Ids are sorted as numbers, so "10" comes after "9"; int.Parse throws on an id that is
        // not numeric.
        return response.SelectNodes("Response/Item").Cast<XmlElement>().Select(e => e.GetAttribute("Id")).OrderBy(int.Parse).ToArray();
    }
}

/// <summary>
/// The class fixture is built once for all these tests, so the service runs once and every test
/// reads the same state.
/// </summary>
public class ServiceTests : IClassFixture<ServiceFixture>
{
    readonly ServiceFixture service;

    public ServiceTests(ServiceFixture AFixture) { service = AFixture; }

    [Fact]
    public void IndexesPendingRowsAndDeletesExpiredFiles()
    {
        Assert.Equal(new[] { "7" }, ServiceFixture.Search("finance department"));
        Assert.Equal(new[] { "6", "9", "10" }, ServiceFixture.Search("sample"));
        Assert.Equal(1, Convert.ToInt32(ServiceFixture.Sql("select count(*) from _DigitalObjectsIndex")));
        Assert.False(File.Exists(Path.Combine(ServiceFixture.Dir, "real", "expired.rm")));
        Assert.True(File.Exists(Path.Combine(ServiceFixture.Dir, "real", "fresh.rm")));
    }

    [Fact]
    public void AnUpdatedObjectIsFoundByItsNewTextOnly()
    {
        // Comparing the value captured before the second pass with the current search shows the
        // old text was indexed first and then removed.
        Assert.Equal(new[] { "4" }, service.RepositoryBefore);
        Assert.Empty(ServiceFixture.Search("repository"));
        Assert.Equal(new[] { "4" }, ServiceFixture.Search("catalogue"));
    }

    [Fact]
    public void ADeletedObjectIsNoLongerFound()
    {
        Assert.Equal(new[] { "5" }, service.WordBefore);
        Assert.Empty(ServiceFixture.Search("Word"));
    }

    [Fact]
    public void AFailingObjectCarriesItsError()
    {
        Assert.Contains("File Not Found.", (string)ServiceFixture.Sql(
            "select doi_ErrorDesc from _DigitalObjectsIndex where doi_DigitalObject = @p0", 99));
    }

    [Fact]
    public void AMalformedRequestGetsNoReplyAndIsLogged()
    {
        // Sends truncated XML, then a bare length prefix of four 0xFF bytes, which reads as -1.
        Assert.Empty(ServiceFixture.Send(ServiceFixture.Frame("<Request><Term")));
        Assert.Empty(ServiceFixture.Send(new byte[] { 255, 255, 255, 255 }));
        string log = Path.Combine(ServiceFixture.Dir, "service", "eventlog", "Application");
        ServiceFixture.Until(() =>
        {
            // Log files are read again on each poll because the service may write them after the
            // connection closes.
            string entries = string.Concat(Directory.GetFiles(log, "*.log").Select(File.ReadAllText));
            return entries.Contains("Unexpected end of file") && entries.Contains("Invalid XML request.");
        });
    }
}

using System;
using System.Data.SqlClient;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using Xunit;

// The web application started as the README says (./start.sh --background), with the database
// stand-in holding the sample repository; stopped when the tests of the collection end.
public class SiteFixture : IDisposable
{
    public const string Url = "http://127.0.0.1:8080/REPOS/";
    readonly int[] pids;

    public SiteFixture()
    {
        Process start = Servers.Start("bash", "start.sh --background", "web host pid", 300);
        start.WaitForExit();
        pids = ReadPids();
        // the first request compiles the site
        new Browser().Get("", 300);
    }

    static int[] ReadPids()
    {
        // start.sh writes the pids of the two programs it leaves running
        string[] parts = File.ReadAllText("/tmp/repos-site.pids").Split(new[] { ' ', '\n' }, StringSplitOptions.RemoveEmptyEntries);
        return Array.ConvertAll(parts, int.Parse);
    }

    /// <summary>Runs SQL on the site's database (settings a test changes).</summary>
    public void Execute(string ASql)
    {
        using (var connection = new SqlConnection(Servers.ConnectionString(14330)))
        {
            connection.Open();
            new SqlCommand(ASql, connection).ExecuteNonQuery();
        }
    }

    public void Dispose()
    {
        foreach (int pid in pids)
            try { Servers.Stop(Process.GetProcessById(pid)); } catch (ArgumentException) { }
    }
}

[CollectionDefinition("Site")]
public class SiteCollection : ICollectionFixture<SiteFixture> { }

/// <summary>A browser session: keeps its cookies and does not follow redirects by itself.</summary>
public class Browser
{
    public readonly CookieContainer Cookies = new CookieContainer();
    public HttpStatusCode Status;
    public string Location;
    public string Body;
    public byte[] Data;
    public string ContentType;
    string referrer;

    public string Get(string APath, int ASeconds = 60) { return Send("GET", APath, null, ASeconds); }

    public string Post(string APath, string AForm) { return Send("POST", APath, AForm, 60); }

    /// <summary>Follows redirects from APath and returns the final page.</summary>
    public string Open(string APath)
    {
        Get(APath);
        for (int i = 0; i < 10 && Location != null; i++)
            Get(new Uri(new Uri(SiteFixture.Url + APath), Location).AbsoluteUri);
        return Body;
    }

    string Send(string AMethod, string APath, string AForm, int ASeconds)
    {
        var request = (HttpWebRequest)WebRequest.Create(APath.StartsWith("http") ? APath : SiteFixture.Url + APath);
        request.Method = AMethod;
        // as a browser does, the page the request comes from
        request.Referer = referrer;
        referrer = request.RequestUri.AbsoluteUri;
        request.CookieContainer = Cookies;
        request.AllowAutoRedirect = false;
        request.Timeout = ASeconds * 1000;
        if (AForm != null)
        {
            byte[] form = Encoding.UTF8.GetBytes(AForm);
            request.ContentType = "application/x-www-form-urlencoded";
            using (Stream s = request.GetRequestStream()) s.Write(form, 0, form.Length);
        }
        HttpWebResponse response;
        try { response = (HttpWebResponse)request.GetResponse(); }
        catch (WebException e) when (e.Response != null) { response = (HttpWebResponse)e.Response; }
        using (response)
        using (var memory = new MemoryStream())
        {
            response.GetResponseStream().CopyTo(memory);
            Data = memory.ToArray();
            Status = response.StatusCode;
            Location = response.Headers["Location"];
            ContentType = response.ContentType;
            Body = Encoding.UTF8.GetString(Data);
        }
        return Body;
    }
}

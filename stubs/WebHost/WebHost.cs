// Stands in for xsp4 (Debian's xsp 4.2 needs TLS types that Mono 6.8's Mono.Security no longer has):
// listens with HttpListener and hands each request to the site's ASP.NET application domain.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using System.Web;
using System.Web.Hosting;

/// <summary>Main listens; an instance made in the site's ASP.NET application domain runs the requests.</summary>
public class WebHost : MarshalByRefObject
{
    static string FRoot;
    static string FVirtualPath;
    static WebHost FHost;

    // Usage: WebHost.exe <site folder> <port> [<virtual path>, "/" when missing]
    static void Main(string[] args)
    {
        FRoot = Path.GetFullPath(args[0]);
        FVirtualPath = args.Length > 2 ? "/" + args[2].Trim('/') : "/";
        HttpListener listener = new HttpListener();
        // Only plain HTTP is offered, on every host name of the port, whereas xsp4 can also serve
        // HTTPS.
        listener.Prefixes.Add("http://*:" + args[1] + FVirtualPath.TrimEnd('/') + "/");
        listener.Start();
        Console.WriteLine("Listening on port: " + args[1]);
        while (true)
        {
            ListenerContext context = new ListenerContext(listener.GetContext());
            ThreadPool.QueueUserWorkItem(delegate { Serve(context); });
        }
    }

    static void Serve(ListenerContext AContext)
    {
        WebHost AHost = Host();
        try
        {
            try
            {
                AHost.Process(AContext);
            }
            catch (AppDomainUnloadedException)
            {
                // ASP.NET unloads the domain when the site's bin or Web.config changes: start a new one.
                lock (FRoot)
                    if (FHost == AHost)
                        FHost = null;
                Host().Process(AContext);
            }
        }
        catch (Exception AnException)
        {
            // A request that fails ends with an error answer; the host goes on serving.
            Console.WriteLine(AnException);
            try { AContext.SetStatus(500, "Internal Server Error"); AContext.Close(); } catch (Exception) { }
        }
    }

    static WebHost Host()
    {
        lock (FRoot)
        {
            if (FHost == null)
                FHost = (WebHost)ApplicationHost.CreateApplicationHost(typeof(WebHost), FVirtualPath, FRoot);
            return FHost;
        }
    }

    // The host lives as long as its application domain: no remoting lease ends it while the site sits idle.
    public override object InitializeLifetimeService() { return null; }

    public void Process(ListenerContext AContext)
    {
        HttpRuntime.ProcessRequest(new ListenerWorkerRequest(AContext));
    }
}

/// <summary>One request of the HttpListener, used from the application domain.</summary>
public class ListenerContext : MarshalByRefObject
{
    private readonly HttpListenerRequest FRequest;
    private readonly HttpListenerResponse FResponse;

    public ListenerContext(HttpListenerContext AContext)
    {
        FRequest = AContext.Request;
        FResponse = AContext.Response;
    }

    public string Path { get { return Uri.UnescapeDataString(FRequest.Url.AbsolutePath); } }
    public string Query { get { return FRequest.Url.Query; } }
    public string RawUrl { get { return FRequest.RawUrl; } }
    public string Host { get { return FRequest.Url.Host; } }
    public string Method { get { return FRequest.HttpMethod; } }
    public IPEndPoint RemoteEndPoint { get { return FRequest.RemoteEndPoint; } }
    public IPEndPoint LocalEndPoint { get { return FRequest.LocalEndPoint; } }

    public string[][] Headers()
    {
        List<string[]> AHeaders = new List<string[]>();
        foreach (string AName in FRequest.Headers.AllKeys)
            AHeaders.Add(new string[] { AName, FRequest.Headers[AName] });
        return AHeaders.ToArray();
    }

    public byte[] Read(int size)
    {
        byte[] ABuffer = new byte[size];
        int ARead = FRequest.InputStream.Read(ABuffer, 0, size);
        Array.Resize(ref ABuffer, ARead);
        return ABuffer;
    }

    public void SetStatus(int code, string description)
    {
        FResponse.StatusCode = code;
        FResponse.StatusDescription = description;
    }

    public void AddHeader(string name, string value)
    {
        if (string.Equals(name, "Content-Length", StringComparison.OrdinalIgnoreCase))
            FResponse.ContentLength64 = long.Parse(value);
        else if (string.Equals(name, "Content-Type", StringComparison.OrdinalIgnoreCase))
            FResponse.ContentType = value;
        // HttpListener frames the response and keeps the connection itself.
        else if (!string.Equals(name, "Transfer-Encoding", StringComparison.OrdinalIgnoreCase) &&
                 !string.Equals(name, "Connection", StringComparison.OrdinalIgnoreCase) &&
                 !string.Equals(name, "Keep-Alive", StringComparison.OrdinalIgnoreCase))
            FResponse.AppendHeader(name, value);
    }

    public void Write(byte[] data, int length) { FResponse.OutputStream.Write(data, 0, length); }
    public void Flush() { FResponse.OutputStream.Flush(); }
    public void Close() { FResponse.Close(); }
}

/// <summary>The request as ASP.NET asks for it.</summary>
public class ListenerWorkerRequest : HttpWorkerRequest
{
    private readonly ListenerContext FContext;
    private readonly string FPath;
    private readonly string FQuery;
    private readonly string FRawUrl;
    private readonly string[][] FHeaders;

    public ListenerWorkerRequest(ListenerContext AContext)
    {
        FContext = AContext;
        FPath = AContext.Path;
        FQuery = AContext.Query;
        FRawUrl = AContext.RawUrl;
        FHeaders = AContext.Headers();
        // A folder is served by its Default.aspx, which the application sees as the requested page.
        if (FPath.EndsWith("/") && File.Exists(MapPath(FPath + "Default.aspx")))
        {
            FPath = FPath + "Default.aspx";
            FRawUrl = FPath + FQuery;
        }
    }

    public override string GetUriPath() { return FPath; }
    public override string GetFilePath() { return FPath; }
    public override string GetPathInfo() { return ""; }
    public override string GetQueryString() { return FQuery.TrimStart('?'); }
    public override byte[] GetQueryStringRawBytes() { return Encoding.UTF8.GetBytes(GetQueryString()); }
    public override string GetRawUrl() { return FRawUrl; }
    public override string GetHttpVerbName() { return FContext.Method; }
    // HTTP/1.0 keeps ASP.NET from chunking the body itself; HttpListener frames the response.
    public override string GetHttpVersion() { return "HTTP/1.0"; }
    public override string GetRemoteAddress() { return FContext.RemoteEndPoint.Address.ToString(); }
    public override int GetRemotePort() { return FContext.RemoteEndPoint.Port; }
    public override string GetLocalAddress() { return FContext.LocalEndPoint.Address.ToString(); }
    public override int GetLocalPort() { return FContext.LocalEndPoint.Port; }
    public override string GetServerName() { return FContext.Host; }
    public override string GetAppPath() { return HttpRuntime.AppDomainAppVirtualPath; }
    public override string GetAppPathTranslated() { return HttpRuntime.AppDomainAppPath; }
    public override string GetFilePathTranslated() { return MapPath(FPath); }
    public override string MapPath(string virtualPath)
    {
        string AnAppPath = HttpRuntime.AppDomainAppVirtualPath.TrimEnd('/');
        if (virtualPath.StartsWith(AnAppPath + "/", StringComparison.OrdinalIgnoreCase))
            virtualPath = virtualPath.Substring(AnAppPath.Length);
        return Path.Combine(HttpRuntime.AppDomainAppPath, virtualPath.TrimStart('/').Replace('/', Path.DirectorySeparatorChar));
    }

    public override string GetKnownRequestHeader(int index) { return GetUnknownRequestHeader(GetKnownRequestHeaderName(index)); }

    public override string GetUnknownRequestHeader(string name)
    {
        foreach (string[] AHeader in FHeaders)
            if (string.Equals(AHeader[0], name, StringComparison.OrdinalIgnoreCase))
                return AHeader[1];
        return null;
    }

    public override string[][] GetUnknownRequestHeaders()
    {
        return Array.FindAll(FHeaders, AHeader => GetKnownRequestHeaderIndex(AHeader[0]) < 0);
    }

    public override byte[] GetPreloadedEntityBody() { return null; }
    public override bool IsEntireEntityBodyIsPreloaded() { return false; }
    public override int ReadEntityBody(byte[] buffer, int size) { return ReadEntityBody(buffer, 0, size); }

    public override int ReadEntityBody(byte[] buffer, int offset, int size)
    {
        byte[] AData = FContext.Read(size);
        Buffer.BlockCopy(AData, 0, buffer, offset, AData.Length);
        return AData.Length;
    }

    public override void SendStatus(int statusCode, string statusDescription) { FContext.SetStatus(statusCode, statusDescription); }
    public override void SendKnownResponseHeader(int index, string value) { FContext.AddHeader(GetKnownResponseHeaderName(index), value); }
    public override void SendUnknownResponseHeader(string name, string value) { FContext.AddHeader(name, value); }
    public override void SendResponseFromMemory(byte[] data, int length) { FContext.Write(data, length); }

    public override void SendResponseFromFile(string filename, long offset, long length)
    {
        using (FileStream AFile = File.OpenRead(filename))
        {
            if (length < 0)
                length = AFile.Length - offset;
            AFile.Seek(offset, SeekOrigin.Begin);
            byte[] ABuffer = new byte[65536];
            int ARead;
            while (length > 0 && (ARead = AFile.Read(ABuffer, 0, (int)Math.Min(ABuffer.Length, length))) > 0)
            {
                FContext.Write(ABuffer, ARead);
                length -= ARead;
            }
        }
    }

    public override void SendResponseFromFile(IntPtr handle, long offset, long length)
    {
        throw new NotSupportedException();
    }

    public override void FlushResponse(bool finalFlush) { FContext.Flush(); }
    public override void EndOfRequest() { FContext.Close(); }
}

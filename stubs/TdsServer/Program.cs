// Stands in for SQL Server: `TdsServer <port> <database-file> [--init file.sql ...]` serves TDS on 127.0.0.1:<port> over SQLite.
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;

Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
int port = int.Parse(args[0]);
Session.File = Path.GetFullPath(args[1]);
var init = args.Skip(2).SkipWhile(a => a == "--init").ToList();
if (args.Contains("--init"))
{
    foreach (var f in new[] { "", "-wal", "-shm" }) File.Delete(Session.File + f);
    using var s = new Session();
    foreach (var file in init)
        foreach (var batch in Regex.Split(File.ReadAllText(file), @"^\s*GO\s*$", RegexOptions.Multiline | RegexOptions.IgnoreCase))
        {
            if (batch.Trim() == "") continue;
            try { s.Run(TSql.Translate(batch, Session.NewSet()), Session.NewVars(), null); }
            catch (Exception e) when (e is SqlError or Microsoft.Data.Sqlite.SqliteException)
            {
                Console.Error.WriteLine(file + ": " + e.Message + "\n  in: " + s.Current);
                return 1;
            }
        }
}
// Listens on the loopback address only, unlike SQL Server, which can take connections from other
// machines.
var listener = new TcpListener(IPAddress.Loopback, port);
listener.Start();
Console.WriteLine("listening on " + port);
for (int spid = 51; ; spid++)
{
    var client = listener.AcceptTcpClient();
    client.NoDelay = true;
    var c = new TdsConnection(client, spid);
    new Thread(c.Serve) { IsBackground = true }.Start();
}

using System;
using System.Diagnostics;
using System.IO;
using System.Threading;

// Starts the programs that the tests drive: the SQL Server stand-in with the sample repository.
public static class Servers
{
    public static readonly string Root = FindRoot();

    static string FindRoot()
    {
        string dir = AppDomain.CurrentDomain.BaseDirectory;
        while (!File.Exists(Path.Combine(dir, "test.sh")))
            dir = Path.GetDirectoryName(dir.TrimEnd('/'));
        return dir;
    }

    /// <summary>
    /// Runs a process and waits until a line of its output contains AReadyText.
    /// </summary>
    public static Process Start(string AFile, string AnArgs, string AReadyText, int ASeconds = 60)
    {
        var info = new ProcessStartInfo(AFile, AnArgs)
        {
            UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true, WorkingDirectory = Root
        };
        var process = Process.Start(info);
        var ready = new ManualResetEvent(false);
        var output = new System.Text.StringBuilder();
        DataReceivedEventHandler onLine = (s, e) =>
        {
            if (e.Data == null) return;
            lock (output) output.AppendLine(e.Data);
            if (e.Data.Contains(AReadyText)) ready.Set();
        };
        process.OutputDataReceived += onLine;
        process.ErrorDataReceived += onLine;
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();
        if (!ready.WaitOne(ASeconds * 1000))
        {
            Stop(process);
            throw new Exception(AFile + " " + AnArgs + " did not start:\n" + output);
        }
        return process;
    }

    /// <summary>
    /// The database stand-in on APort with a new database holding the schema and the sample.
    /// </summary>
    public static Process StartDatabase(int APort)
    {
        string db = Path.Combine(Path.GetTempPath(), "repos-test-" + APort + ".db");
        return Start("dotnet", "stubs/TdsServer/bin/Debug/net10.0/TdsServer.dll " + APort + " " + db +
            " --init db/schema.sql db/sample.sql", "listening");
    }

    /// <summary>
    /// Runs service.sh (start, or "stop") against the database on ADbPort, its listener on
    /// AListenerPort and its files in ADir.
    /// </summary>
    public static void Service(string AnArg, int ADbPort, int AListenerPort, string ADir)
    {
        var info = new ProcessStartInfo("bash", "service.sh " + AnArg) { UseShellExecute = false, WorkingDirectory = Root };
        info.EnvironmentVariables["REPOS_DB_PORT"] = ADbPort.ToString();
        info.EnvironmentVariables["REPOS_SERVICE_PORT"] = AListenerPort.ToString();
        info.EnvironmentVariables["REPOS_SERVICE_DIR"] = ADir;
        using (var process = Process.Start(info))
        {
            process.WaitForExit();
            if (process.ExitCode != 0)
                throw new Exception("service.sh " + AnArg + " exited with " + process.ExitCode);
        }
    }

    public static string ConnectionString(int APort)
    {
        return "Data Source=127.0.0.1," + APort + ";Initial Catalog=Repos;User ID=sa;Password=repos";
    }

    public static void Stop(Process AProcess)
    {
        try { if (!AProcess.HasExited) { AProcess.Kill(); AProcess.WaitForExit(5000); } } catch (InvalidOperationException) { }
    }
}

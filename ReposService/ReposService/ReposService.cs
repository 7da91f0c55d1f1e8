/*
 * Runs as a Windows service with two background threads. The indexing thread waits, builds the
 * connection string from registry values under HKEY_LOCAL_MACHINE, then repeatedly runs DoIndex
 * and sleeps for the interval the repository reports. The search thread starts twenty seconds
 * after it and runs RequestListener's accept loop. OnStop aborts the indexing thread, stops the
 * listener, and joins both.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.ServiceProcess;
using System.Threading;
using System.Data.SqlClient;
using System.Data;
using System.IO;

using Indexing;
using Repository;
using Microsoft.Win32;

namespace ReposService
{
    public class ReposService : System.ServiceProcess.ServiceBase
    {
        /// <summary>
        /// Opened under HKEY_LOCAL_MACHINE here and in RequestListener.
        /// </summary>
        public const string _RegistryKeyPath = @"Software\Obbera\RepositoryXP\Service\";
        public const string _DatabasesRegistryKeyPath = _RegistryKeyPath + @"Databases\";
        public const string _SettingsRegistryKeyPath = _RegistryKeyPath + @"Settings\";
        public const string _SleepTimeRegistryKeyName = _SettingsRegistryKeyPath + "SleepTime";
        /// <summary>
        /// Uses Windows authentication, with server and database filled in from the registry.
        /// </summary>
        public const string _ConnectionStringPattern = "Data Source={0};Initial Catalog={1};Integrated Security=True";

        private System.ComponentModel.IContainer components = null;

        private Thread indexingThread;
        private Thread searchThread;
        private string connectionString;
        /// <summary>
        /// Milliseconds between indexing passes, set by each DoIndex; it stays 0 until a pass gets
        /// far enough to assign it.
        /// </summary>
        private int sleepTime;

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.ServiceName = "ReposService";
        }

        public ReposService()
        {
            InitializeComponent();
        }

        private void LogError(string errorMessage)
        {
            System.Diagnostics.EventLog.WriteEntry("ReposService", 
                errorMessage, System.Diagnostics.EventLogEntryType.Error, 0);
        }

        private void LogInformation(string message)
        {
            System.Diagnostics.EventLog.WriteEntry("ReposService",
                message, System.Diagnostics.EventLogEntryType.Information, 0);
        }

        private void PrepareDatabaseConectionString()
        {
            RegistryKey regKey = Registry.LocalMachine;
            regKey = regKey.OpenSubKey(_RegistryKeyPath);

            if (regKey == null)
            {
                throw new Exception(string.Format(
                    "Registry Key invalid : HKEY_LOCAL_MACHINE\\{0}", _RegistryKeyPath));
            }

            // A missing or empty ServerName falls back to the local machine name; DBName is used
            // as read.
            string serverName = (string)regKey.GetValue("ServerName");
            if (string.IsNullOrEmpty(serverName))
            {
                serverName = Environment.MachineName;
            }

            connectionString = string.Format(_ConnectionStringPattern, 
                serverName, regKey.GetValue("DBName"));
        }

        /// <summary>
        /// Logs a registry failure to the event log and rethrows, which ends IndexThreadMethod.
        /// </summary>
        private void PrepareServiceParameters()
        {
            try
            {
                PrepareDatabaseConectionString();
            }
            catch (Exception e)
            {
                LogError("Error reading serive parameters from registry.\r\n" + e.Message);
                throw;
            }
        }

        /// <summary>
        /// Deletes files in filePath created more than fileValidity minutes ago, e.g. a file
        /// created at 10:00 with a validity of 30 is removed from 10:30 on. An empty or blank path
        /// does nothing, and a file that cannot be deleted is logged and skipped.
        /// </summary>
        private void DoDeleteTempFiles(string filePath, int fileValidity)
        {
            if (string.IsNullOrEmpty(filePath.Trim()))
            {
                return;
            }
            DirectoryInfo di = new DirectoryInfo(filePath);
            foreach (FileInfo fileInfo in di.GetFiles())
            {
                TimeSpan ts = new TimeSpan(0, fileValidity, 0);
                if (fileInfo.CreationTime.Add(ts) < DateTime.Now)
                {
                    try
                    {
                        fileInfo.Delete();
                    }
                    catch(Exception e)
                    {
                        LogInformation(string.Format(
                            "Could not delete temporary file '{0}'.\r\n", fileInfo.FullName) + e.Message);
                    }
                }
            }

        }

        /// <summary>
        /// Each pass uses a fresh connection and repository, cleans up temp files, then indexes the
        /// queued items. A failure on one item is logged and the loop continues; any other failure
        /// is logged at the end so the thread's loop keeps running.
        /// </summary>
        private void DoIndex()
        {
            try
            {
                SqlConnection cnn = new SqlConnection();
                SqlDataAdapter da = new SqlDataAdapter("", cnn);
                cnn.ConnectionString = connectionString;
                cnn.Open();
                try
                {
                    TRepository repository = new TRepository(cnn, da);
                    DoDeleteTempFiles(repository.RealServerAddr, repository.RealFileValidity);
                    // IndexSleepTime is in minutes, e.g. 5 gives 300000 ms.
                    sleepTime = 60000 * repository.IndexSleepTime; 
                    IndexEng eng = new IndexEng(repository.IndexPath);
                    try
                    {
                        IndexDB indexDB = new IndexDB(repository, eng);
                        indexDB.MakeIndexList(repository.IndexTopCount);
                        foreach (KeyValuePair<int, IndexEng.IndexStates> keyValue in indexDB.ToBeIndexedList)
                        {
                            try
                            {
                                indexDB.ProcessIndexItem(keyValue);
                            }
                            catch (Exception e)
                            {
                                LogError(e.Message);
                            }
                        }
                    }
                    finally
                    {
                        // Closing the engine commits this pass's changes, so it runs even after a
                        // failure.
                        eng.Close();
                    }
                }
                finally
                {
                    cnn.Close();
                }
            }
            catch (Exception ex)
            {
                LogError(ex.Message);
            }
        }

        private void IndexThreadMethod()
        {
            try
            {
                // Initial 10-second delay before the settings are read.
                System.Threading.Thread.Sleep(10000);
                PrepareServiceParameters();
                while (true)
                {
                    DoIndex();
                    System.Threading.Thread.Sleep(sleepTime);
                }
            }
            catch (ThreadAbortException)
            {
                LogInformation("Thread stopped");
                throw;
            }
        }

        protected override void OnStart(string[] args)
        {
            try
            {
                indexingThread = new Thread(new ThreadStart(IndexThreadMethod));
                indexingThread.Start();
                // OnStart blocks here, so the listener thread starts 20 seconds after the indexing
                // thread.
                System.Threading.Thread.Sleep(20000);
                searchThread = new Thread(new ThreadStart(SearchRequest.RequestListener.ListenerMethod));
                searchThread.Start();
            }
            catch (Exception e)
            {
                LogError(e.Message);
            }
        }

        protected override void OnStop()
        {
            // Join waits until the aborted indexing thread has finished unwinding before the
            // listener is stopped.
            indexingThread.Abort();
            indexingThread.Join();

            // Stops accepting connections, which ends the listener loop, and waits for running
            // searches before joining.
            SearchRequest.RequestListener.UnPrepareTcpListener();
            searchThread.Join();
        }
    }
}

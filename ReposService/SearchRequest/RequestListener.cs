/*
 * Accepts search connections over TCP and hands each one to its own SearchWorker thread.
 * ListenerMethod reads the address, port and database from the registry and looks up the index
 * folder once through the repository. It then blocks in the accept loop until UnPrepareTcpListener
 * stops the listener. All state is static and is shared with the workers through
 * m_TerminationLock.
 */
using System;
using System.Net.Sockets;
using System.Net;
using System.Threading;
using System.Data;
using System.Data.SqlClient;
using Microsoft.Win32;
using Repository;

namespace SearchRequest
{
    public class RequestListener
    {
        static TcpListener m_TcpListener;
        static RequestListenerParameters m_Parameters = new RequestListenerParameters();
        static string m_IndexPath;
        /// <summary>
        /// Workers hold reader locks while they serve a request; UnPrepareTcpListener takes the
        /// writer lock to wait for them.
        /// </summary>
        static ReaderWriterLock m_TerminationLock = new ReaderWriterLock();

        public static void ListenerMethod()
        {
            try
            {
                InitParameters();
                PrepareTcpListener();
            }
            catch (Exception e)
            {
                Logger.LogError(e.Message);
                throw;
            }
        }

        private static void InitParameters()
        {
            RegistryKey regKey = Registry.LocalMachine;
            regKey = regKey.OpenSubKey(ReposService.ReposService._RegistryKeyPath);

            if (regKey == null)
            {
                throw new Exception(string.Format(
                    "Registry Key invalid : HKEY_LOCAL_MACHINE\\{0}", ReposService.ReposService._RegistryKeyPath));
            }

            object av = regKey.GetValue("IPAddress");
            if (av != null)
            {
                // The value is read as a byte array, e.g. four bytes for an IPv4 address; when it
                // is absent, only the loopback address is used.
                m_Parameters.IPAddress = new IPAddress((byte[])av);
            }
            else
            {
                m_Parameters.IPAddress = IPAddress.Loopback;
            }
            
            av = regKey.GetValue("PortNumber");
            if (av != null)
            {
                // Cast to an int registry value; defaults to 4546 when absent.
                m_Parameters.PortNumber = (int)av;
            }
            else
            {
                m_Parameters.PortNumber = 4546;
            }

            m_Parameters.ServerName = (string)regKey.GetValue("ServerName");
            if (string.IsNullOrEmpty(m_Parameters.ServerName))
            {
                m_Parameters.ServerName = Environment.MachineName;
            }
            m_Parameters.DBName = (string)regKey.GetValue("DBName");
            m_IndexPath = GetIndexPath();
        }

        /// <summary>
        /// Opens a connection only to read the repository's IndexPath, and closes it before
        /// returning.
        /// </summary>
        private static string GetIndexPath()
        {
            SqlConnection cnn = new SqlConnection();
            SqlDataAdapter da = new SqlDataAdapter("", cnn);
            cnn.ConnectionString = string.Format(
                "Data Source={0};Initial Catalog={1};Integrated Security=True", 
                m_Parameters.ServerName, m_Parameters.DBName);
            cnn.Open();
            try
            {
                TRepository repository = new TRepository(cnn, da);
                return repository.IndexPath;
            }
            finally
            {
                cnn.Close();
            }
        }

        private static void PrepareTcpListener()
        {
            m_TcpListener = new TcpListener(m_Parameters.IPAddress, m_Parameters.PortNumber);
            m_TcpListener.Start();
            bool IsTerminating = false;
            while (!IsTerminating)
            {
                try
                {
                    TcpClient tcpClient = m_TcpListener.AcceptTcpClient();
                    // Reads from a client that sends nothing for two minutes fail.
                    tcpClient.ReceiveTimeout = 120000;
                    SearchWorker.CreateSearchWorkerThread(
                        tcpClient, m_TerminationLock, m_IndexPath);
                }
                catch
                {
                    // Any exception ends the loop and the listener thread, including the one
                    // AcceptTcpClient throws once the listener is stopped.
                    IsTerminating = true;
                }
            }
        }

        public static void UnPrepareTcpListener()
        {
            m_TcpListener.Stop();
            // Waits up to ten seconds for workers holding reader locks. Once the writer lock is
            // held, a later worker's zero-timeout reader request fails.
            m_TerminationLock.AcquireWriterLock(10000);
        }
    }
}

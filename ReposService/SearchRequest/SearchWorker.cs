/*
 * Serves one search connection on its own thread. It reads one length-prefixed UTF-16 XML request,
 * passes it to SearchRequestProcessor with the index folder, and writes the XML reply back in the
 * same framing. Each worker holds a reader lock on the shared termination lock while it works, so
 * the listener's shutdown can wait for it.
 */
using System;
using System.Text;
using System.Threading;
using System.Net.Sockets;
using System.Xml;

using RequestProcessor;

namespace SearchRequest
{
    public class SearchWorker
    {
        ReaderWriterLock m_TerminationLock;
        string m_IndexPath;
        TcpClient m_TcpClient;

        public TcpClient TcpClient
        {
            get { return m_TcpClient; }
            set { m_TcpClient = value; }
        }

        /// <summary>
        /// Errors while starting the thread are logged and swallowed, so the accept loop keeps
        /// running.
        /// </summary>
        public static void CreateSearchWorkerThread(
            TcpClient tcpClient, ReaderWriterLock terminationLock, string indexPath)
        {
            try
            {
                SearchWorker worker = new SearchWorker();
                worker.TcpClient = tcpClient;
                worker.m_TerminationLock = terminationLock;
                worker.m_IndexPath = indexPath;
                Thread newThread = new Thread(new ThreadStart(worker.WorkerThreadMethod));
                newThread.Start();
            }
            catch (Exception e)
            {
                Logger.LogError(e.Message);
            }
        }

        public void WorkerThreadMethod()
        {
            try
            {
                // Disposing the client closes the connection after the reply or after a failure.
                using (TcpClient client = m_TcpClient)
                {
                    // Zero timeout: if shutdown holds the writer lock, this throws at once and the
                    // request is dropped with a logged error.
                    m_TerminationLock.AcquireReaderLock(0);
                    try
                    {
                        XmlDocument inXmlDoc = ReadXmlRequest();
                        SearchRequestProcessor p = new SearchRequestProcessor();
                        // The processor is given no SQL command, the index folder, and IsLangFarsi
                        // off, and handles the request as a Lucene-only search.
                        p.SqlCommand = null;
                        p.IndexPath = m_IndexPath;
                        p.IsLangFarsi = false;
                        XmlDocument outXmlDoc = p.HandleLuceneOnlyRequest(inXmlDoc);
                        WriteXmlReply(outXmlDoc);
                    }
                    finally
                    {
                        m_TerminationLock.ReleaseReaderLock();
                    }
                }
            }
            catch (Exception e)
            {
                Logger.LogError(e.Message);
            }
        }

        /// <summary>
        /// The prefix is four bytes, least significant first, giving the byte count of the UTF-16
        /// text; e.g. 0x10 0x00 0x00 0x00 means 16 bytes, or 8 characters. A stream that ends
        /// before all four bytes arrive is rejected.
        /// </summary>
        private XmlDocument ReadXmlRequest()
        {
            System.Net.Sockets.NetworkStream NetStrm = m_TcpClient.GetStream();
            int MsgLen = 0;
            for (int iByte = 0; iByte < 4; iByte++)
            {
                int lenByte = NetStrm.ReadByte();
                if (lenByte < 0)
                {
                    throw new Exception("Invalid XML request.");
                }
                MsgLen += lenByte << (iByte * 8);
            }
            // A fourth byte of 0x80 or more shifts into the sign bit and makes the length
            // negative. A zero length yields an empty string, which LoadXml rejects.
            if (MsgLen < 0)
            {
                throw new Exception("Invalid XML request.");
            }
            byte[] requestBytes;
            using (System.IO.MemoryStream received = new System.IO.MemoryStream())
            {
                // Reads in chunks of at most 8192 bytes, so a large declared length does not
                // allocate its full size up front.
                byte[] chunkBuffer = new byte[Math.Min(MsgLen, 8192)];
                int nRead = 0;
                while (nRead < MsgLen)
                {
                    int chunk = NetStrm.Read(chunkBuffer, 0, Math.Min(chunkBuffer.Length, MsgLen - nRead));
                    if (chunk <= 0)
                    {
                        // A read of zero bytes means the peer closed early; the length check below
                        // then rejects the request.
                        break;
                    }
                    received.Write(chunkBuffer, 0, chunk);
                    nRead += chunk;
                }
                if (nRead != MsgLen)
                {
                    throw new Exception("Invalid XML request.");
                }
                requestBytes = received.ToArray();
            }
            char[] charRecv = Encoding.Unicode.GetChars(requestBytes, 0, MsgLen);
            StringBuilder ResultBuilder = new StringBuilder();
            ResultBuilder.Append(charRecv);
            XmlDocument inXmlDoc = new XmlDocument();
            // With no resolver, external references inside the request are not fetched while
            // parsing.
            inXmlDoc.XmlResolver = null;
            inXmlDoc.LoadXml(ResultBuilder.ToString());
            return inXmlDoc;
        }

        private void WriteXmlReply(XmlDocument replyXml)
        {
            System.Net.Sockets.NetworkStream NetStrm = m_TcpClient.GetStream();
            System.IO.BinaryWriter writer = new System.IO.BinaryWriter(NetStrm);
            string strOut = replyXml.InnerXml;
            byte[] replyBytes = System.Text.Encoding.Unicode.GetBytes(strOut);
            // BinaryWriter writes the int as four little-endian bytes, the same framing that
            // ReadXmlRequest expects.
            writer.Write(replyBytes.Length);
            writer.Write(replyBytes);
        }
    }
}

/*
 * A plain settings holder filled by RequestListener.InitParameters from the registry. It holds the
 * address and port to listen on and the SQL server and database used to find the index folder. No
 * value is checked here.
 */
using System.Net;

namespace SearchRequest
{
    public class RequestListenerParameters
    {
        IPAddress m_IPAddress;
        int m_PortNumber;
        string m_ServerName;
        string m_DBName;

        public string ServerName
        {
            get { return m_ServerName; }
            set { m_ServerName = value; }
        }

        public string DBName
        {
            get { return m_DBName; }
            set { m_DBName = value; }
        }

        public IPAddress IPAddress
        {
            get { return m_IPAddress; }
            set { m_IPAddress = value; }
        }

        public int PortNumber
        {
            get { return m_PortNumber; }
            set { m_PortNumber = value; }
        }
    }
}

using System;
using System.Web;
using System.Collections.Generic;
using System.Configuration;
using MSXML2;
using System.Runtime.InteropServices;
using Midas;
using ReposSession;

namespace XPBroker
{
    public class XMLBroker
    {
        public int SessionID;

        #region XMLBroker.Static

        // Guest user is for coding of anonymous user in Server behavior

        static XMLBroker m_GuestBroker;
        public static XMLBroker GuestBroker   
        {
            get
            {
                lock (_GuestBrokerLockObject)
                {
                    if (m_GuestBroker == null)
                        m_GuestBroker = new XMLBroker();

                    return m_GuestBroker;
                }
            }
        }

        /// <summary>
        /// Cleans static broker instance if allocated.
        /// Call this funtion inside Global.Application_End()
        /// </summary>
        public static void LogoutGuestBroker()
        {
            lock (_GuestBrokerLockObject)
            {
                if (m_GuestBroker != null)
                {
                    GuestBroker.LogOut();
                    m_GuestBroker = null;
                }
            }
        }

        private static readonly string _GuestBrokerLockObject = "Value_Is_Not_Important";
        
        /// <summary>
        /// In this list are logged IDs from abandoned sessions.
        /// For example result of a session timeout.
        /// IDs should be closed to prevent memory leak inside server COM object
        /// </summary>
        private static List<int> m_AbandonedSessionIds = new List<int>();

        public static void AddAbandonedSessionId(int sessionId)
        {
            lock (m_AbandonedSessionIds)
            {
                m_AbandonedSessionIds.Add(sessionId);
            }
        }

        public static void ProcessAbandonedSessions()
        {
            lock (m_AbandonedSessionIds)
            {
                // create a broker instance without a session
                XMLBroker broker = new XMLBroker();

                // rotate each session id in the list and logout
                foreach (int id in m_AbandonedSessionIds)
                {
                    broker.SessionID = id;
                    try
                    {
                        broker.LogOut();
                    }
                    catch (Exception)
                    {
                        // the server may have ended this session already; the rest are still logged out
                    }
                }

                // clear the list
                m_AbandonedSessionIds.Clear();
            }
        }
        #endregion

        // Method to send requests to the Reposiory Service
        // Used by every other method in this Class

        public object DataRequest(object Data)
        {
            String serverName = ConfigurationManager.AppSettings["ComPlusServerName"];

            IAppServer app;
            if (String.IsNullOrEmpty(serverName))
            {
                app = new RepositoryXPSrv.RepositoryXPComPlusSrvClass();
            }
            else
            {
                // Create the server remotely via DCOM using the appropriate CLSID
                Type type = Type.GetTypeFromCLSID(new System.Guid("{2CAF8474-89D2-4BA7-B1FB-15DE86C04C64}"), serverName);
                if (type == null)
                {
                    throw new Exception("TReposSrv is null");
                }
                
                object server = Activator.CreateInstance(type);
                if (server is IAppServer)
                {
                    app = server as IAppServer;
                }
                else
                {
                    throw new Exception("Could not create object");
                }
            }

            return app.AS_DataRequest("_FreeCmdDP", Data);
        }

        // Requests to the server
        // This is the main Method used to send Request and receive replies. All others call it!

        public void XMLRequest(int ReqNo, DOMDocument XMLDOM, ref int ErrNo, ref string ErrStr)
        {
            if(ReqNo > 0) // Request Number. There are 2 different kinds:
                XMLDOM.documentElement.setAttribute("ReqNo", ReqNo); // Different from 0 if this is a predefined request
            XMLDOM.documentElement.setAttribute("_Sid", SessionID); // the Session I, sent to all requests

            // the request
            object Res = DataRequest(XMLDOM.xml);
            // now do we have a reply?
            try
            {
                Res.ToString();
            }
            catch
            {
                ErrNo = 3;
                ErrStr = "'No XML Reply'";
                return;
            }
            
            // Analyze the reply
            // format as String
            XMLDOM.loadXML(Res.ToString());

            // Look for en Error in the XML document
            IXMLDOMParseError parserError = XMLDOM.parseError;
            if (parserError.errorCode != 0)
            {

                ErrStr = "Reply XML Parse Error: " + parserError.reason;
                ErrNo = 4;
                return;
            }

            ErrNo = Convert.ToInt32(XMLDOM.documentElement.getAttribute("ErrNo"));
            ErrStr = XMLDOM.documentElement.getAttribute("ErrStr").ToString();
        }

        // XML objects Initialization
        public static DOMDocument InitReqXML()
        {
            DOMDocument XMLDOM = new DOMDocumentClass();
            XMLDOM.resolveExternals = false;
            XMLDOM.loadXML("<_RQST/>");
            return XMLDOM;
        }

        public XMLBroker() //constructor
        {
            this.SessionID = 0;
        }

        // This method is used when every exception raised by XML has to be cought
        // if there is a problem with the request or the reply(including server errors)
        // it Raises an Exception with Number and Description

        public void DoXMLRequest(int AReqNo, DOMDocument AReqXML)
        {
            string vErrStr = "";
            int vErrNo = 0;
            XMLRequest(AReqNo, AReqXML, ref vErrNo, ref vErrStr);
            if (vErrNo != 0)
                if ((TReposSession.ReposSession() == null) || TReposSession.ReposSession().langIsFarsi)
                    throw new Exception("خطای شماره: " + vErrNo.ToString() + " -- " + vErrStr);
                else
                    throw new Exception("Error Num: " + vErrNo.ToString() + " -- " + vErrStr);
        }

        // Request to Logon to the Repository

        public bool LogIn(string ADBName, string AMachineName, int AProgID, int AProgVer)
        {
            DOMDocument XMLDOM = InitReqXML();
            IXMLDOMElement _RQST = XMLDOM.documentElement;

            _RQST.setAttribute("Id", AProgID);
            _RQST.setAttribute("Ver", AProgVer);
            _RQST.setAttribute("CMN", AMachineName);
            _RQST.setAttribute("DBN", ADBName);

            IXMLDOMElement SWS = XMLDOM.createElement("SWS");
            SWS.setAttribute("Aux1", 32);

            IXMLDOMElement SW = XMLDOM.createElement("SW");
            SW.setAttribute("Idx", 0);
            SW.setAttribute("AppKind", 0);
            SW.setAttribute("Ctrl", 2);
            SWS.appendChild(SW);

            XMLDOM.documentElement.appendChild(SWS);

            DoXMLRequest(9, XMLDOM);

            int SWSAux1;
            IXMLDOMElement xmldomSws = XMLDOM.documentElement.selectSingleNode("SWS") as IXMLDOMElement;
            if (xmldomSws == null)
            {
                SWSAux1 = 0;
            }
            else
            {
                SWSAux1 = Convert.ToInt32(xmldomSws.getAttribute("Aux1"));
            }


            SWSAux1 = SWSAux1 & 32;

            if (SWSAux1 == 0)  // No user Info. Not OK
                this.SessionID = -1;
            else
                this.SessionID = Convert.ToInt32(XMLDOM.documentElement.getAttribute("Sid")); // Session ID

            return true;
        }

        // Request to Logout the Repository and Close the Session
        public bool LogOut()
        {
            DOMDocument XMLDOM = InitReqXML();
            IXMLDOMElement _RQST = XMLDOM.documentElement;
            _RQST.setAttribute("Sid", SessionID);

            DoXMLRequest(10, XMLDOM);
            SessionID = 0;

            return true;
        }
    }
}

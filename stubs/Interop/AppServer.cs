// Stand-in for the COM+ application server that XPBroker.XMLBroker.DataRequest creates (Midas.IAppServer, RepositoryXPSrv.RepositoryXPComPlusSrvClass): log-in and log-out requests with real session ids.
using System;
using System.Collections.Generic;
using System.Xml;
using Midas;

namespace Midas
{
    public interface IAppServer
    {
        object AS_DataRequest(string ProviderName, object Data);
    }
}

namespace RepositoryXPSrv
{
    /// <summary>
    /// Takes a request document &lt;_RQST ReqNo=".." _Sid=".." .../&gt; and answers it with the same
    /// document carrying ErrNo (0 on success) and ErrStr. Sessions live in this process only.
    /// </summary>
    public class RepositoryXPComPlusSrvClass : IAppServer
    {
        private const int ReqLogIn = 9;
        private const int ReqLogOut = 10;

        // 3 and 4 are the broker's own numbers (no reply, reply parse error).
        private const int ErrBadRequest = 1;
        private const int ErrUnknownRequest = 2;
        private const int ErrNoSession = 5;

        // The open sessions, shared by every server instance; also guards LastSid.
        private static readonly HashSet<int> Sessions = new HashSet<int>();
        private static int LastSid;

        public object AS_DataRequest(string ProviderName, object Data)
        {
            XmlDocument doc = new XmlDocument();
            try
            {
                doc.LoadXml(Convert.ToString(Data));
            }
            catch (XmlException e)
            {
                doc.LoadXml("<_RQST/>");
                return Reply(doc.DocumentElement, ErrBadRequest, "Request XML parse error: " + e.Message);
            }

            XmlElement rqst = doc.DocumentElement;
            int reqNo;
            int.TryParse(rqst.GetAttribute("ReqNo"), out reqNo);
            switch (reqNo)
            {
                case ReqLogIn:
                    return LogIn(rqst);
                case ReqLogOut:
                    return LogOut(rqst);
                default:
                    return Reply(rqst, ErrUnknownRequest, "Unknown request number '" + rqst.GetAttribute("ReqNo") + "'");
            }
        }

        /// <summary>
        /// Opens a new session: its id goes in Sid, and SWS Aux1 = 32 tells the broker the user
        /// information is there.
        /// </summary>
        private static string LogIn(XmlElement ARqst)
        {
            int sid;
            lock (Sessions)
            {
                sid = ++LastSid;
                Sessions.Add(sid);
            }
            ARqst.SetAttribute("Sid", sid.ToString());

            XmlElement sws = ARqst["SWS"];
            if (sws == null)
                sws = (XmlElement)ARqst.AppendChild(ARqst.OwnerDocument.CreateElement("SWS"));
            sws.SetAttribute("Aux1", "32");

            return Reply(ARqst, 0, "");
        }

        private static string LogOut(XmlElement ARqst)
        {
            int sid;
            bool ended;
            int.TryParse(ARqst.GetAttribute("Sid"), out sid);
            lock (Sessions)
            {
                ended = Sessions.Remove(sid);
            }
            if (!ended)
                return Reply(ARqst, ErrNoSession, "Session " + ARqst.GetAttribute("Sid") + " is not open");

            return Reply(ARqst, 0, "");
        }

        private static string Reply(XmlElement ARqst, int AErrNo, string AErrStr)
        {
            ARqst.SetAttribute("ErrNo", AErrNo.ToString());
            ARqst.SetAttribute("ErrStr", AErrStr);
            return ARqst.OwnerDocument.OuterXml;
        }
    }
}

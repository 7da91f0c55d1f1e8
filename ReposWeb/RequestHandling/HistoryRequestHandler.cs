/*
 * Answers a search-history request. After the session user's search permission is checked, it
 * builds a Response document whose HistoryNodes element holds one HistoryNode per SearchHolder
 * kept in the session, and writes it as UTF-8 text/xml. Each node records the holder's request XML
 * text, its result count and its key.
 */
using System;
using ReposSession;
using RequestProcessor;
using System.Web;
using System.Xml;

namespace RequestHandling
{
    public class HistoryRequestHandler : RequestHandler
    {
        private XmlDocument requestXml = new XmlDocument();

        public override void HandleRequest(System.Web.HttpContext context)
        {
            // Called before the try block, so a permission failure leaves with its own
            // UserNotValidForSearch id instead of being rethrown with id 102.
            CheckCanSearch();

            try
            {
                XmlDocument responseXml = GetResponse();

                context.Response.ContentType = "text/xml";
                context.Response.Charset = "utf-8";

                context.Response.Write(responseXml.OuterXml);
            } 
            catch (Exception e)
            {
                // Any failure while building or writing the response is rethrown as a
                // RequestException with id 102 and the original message.
                RequestException.GenerateRequestException(102, e.Message);
            }
        }
        private XmlDocument GetResponse()
        {
            XmlDocument xmlDoc = new XmlDocument();

            xmlDoc.LoadXml("<Response/>");
            
            GetHistoryNodes(xmlDoc);

            return xmlDoc;
        }
        private void GetHistoryNodes(XmlDocument xmlDocument)
        {
            XmlNode HistoryNodes = xmlDocument.DocumentElement.AppendChild(xmlDocument.CreateElement("HistoryNodes"));
            // With no holders in the session, the response still contains an empty HistoryNodes
            // element.
            if (TReposSession.ReposSession().SearchHolder != null)
            {
                foreach (SearchHolder xHolder in TReposSession.ReposSession().SearchHolder)
                {
                    XmlNode HistoryNode = HistoryNodes.AppendChild(xmlDocument.CreateElement("HistoryNode"));
                    HistoryNode.Attributes.Append(xmlDocument.CreateAttribute("Value")).Value = xHolder.SearchQuerys.ReqXMLText;
                    HistoryNode.Attributes.Append(xmlDocument.CreateAttribute("Count")).Value = xHolder.SearchResults.KeyResults.Count.ToString();
                    HistoryNode.Attributes.Append(xmlDocument.CreateAttribute("HolderKey")).Value = xHolder.SearchKey.ToString();
                }
            }
        }

        private void CheckCanSearch()
        {
            if (!TReposSession.ReposSession().UserCanSearchFromWeb)
            {
                throw new RequestException(RequestErrorIds.UserNotValidForSearch, "User does not have search permision.");
            }
        }
    }
}

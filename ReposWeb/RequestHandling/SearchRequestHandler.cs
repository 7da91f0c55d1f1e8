/*
 * Answers a posted search with an XML result page, keeping each search in the session so later
 * pages can reuse it. HandleRequest first checks the user's permission. It then finds a holder by
 * the _hk query value, or creates one from the RXML form field, and may move the holder's start
 * index from _start. DoSearch replays the stored request through a SearchRequestProcessor
 * configured from session settings and copies its result keys back into the holder.
 * GetSimorghBrokerInfo then adds repository attributes before the XML is written out.
 */
#region using

using System;
using System.Web;
using System.Xml;
using ReposSession;

#endregion

namespace RequestHandling
{

    public class SearchRequestHandler : RequestHandler
    {
        public override void HandleRequest(HttpContext context)
        {
            int nStart;
            XmlDocument xmlRequest = new XmlDocument();
            // Clearing the resolver keeps LoadXml from fetching any external DTD or entity that
            // the posted XML refers to.
            xmlRequest.XmlResolver = null;
            XmlDocument xmlResponse = new XmlDocument();

            TReposSession Repos = TReposSession.ReposSession();
            SearchHolder curSearchHolder = null;

            // This runs before any input is read, so a user without search rights gets a
            // RequestException and no holder is created.
            CheckCanSearch();

            int curHolderKey;

            //Getting current search holder key
            curHolderKey = 0;
            // A missing or non-numeric _hk leaves the key at 0, which skips the session lookup and
            // leads to a new holder.
            if (!String.IsNullOrEmpty(context.Request.QueryString["_hk"]))
                Int32.TryParse(context.Request.QueryString["_hk"], out curHolderKey);

            //Getting start index from client
            nStart = -1;
            // The value -1 means no start was sent. A value that TryParse rejects becomes 0, which
            // still sets an existing holder back to index 0.
            if (!String.IsNullOrEmpty(context.Request.QueryString["_start"]))
                Int32.TryParse(context.Request.QueryString["_start"], out nStart);

            //Searching for holder in session
            if (curHolderKey > 0)
                curSearchHolder = Repos.SearchHolder.Find(delegate(SearchHolder holder)
                                                              {
                                                                  return (holder.SearchKey == curHolderKey);
                                                              });
            //Creating new holder if holder is not in session
            if (curSearchHolder == null)
            {
                //load request xml
                string requestString = context.Request.Form["RXML"];
                // Only a new search reads the posted RXML, and LoadXml throws if it is not
                // well-formed XML.
                xmlRequest.LoadXml(requestString);

                curSearchHolder = new SearchHolder();
                // A new key is one more than the key of the last holder in the list. With holders
                // keyed 1, 2 and 5, the new holder gets 6. An empty list starts at 1.
                if (Repos.SearchHolder.Count == 0)
                    curSearchHolder.SearchKey = 1;
                else
                    curSearchHolder.SearchKey = Repos.SearchHolder[Repos.SearchHolder.Count - 1].SearchKey + 1;

                curSearchHolder.SearchQuerys.ReqXMLText = xmlRequest.OuterXml;
                // The Start attribute sets the first index of a new search. Int32.Parse throws if
                // the attribute is present but not a number.
                if (!String.IsNullOrEmpty(xmlRequest.DocumentElement.GetAttribute("Start")))
                    curSearchHolder.SearchQuerys.StartIndex = Int32.Parse(xmlRequest.DocumentElement.GetAttribute("Start"));
                else
                    curSearchHolder.SearchQuerys.StartIndex = 0;
                curSearchHolder.SearchQuerys.ReqQuery = xmlRequest.GetElementsByTagName("Term");

                Repos.SearchHolder.Add(curSearchHolder);
                // DoSearch looks the holder up again by this key.
                curHolderKey = curSearchHolder.SearchKey;
            }
            else if (nStart >= 0)
                curSearchHolder.SearchQuerys.StartIndex = nStart;

            //Searching for client request
            DoSearch(ref xmlResponse, curHolderKey);

            // This needs the response root built by DoSearch, since it appends a child to
            // DocumentElement.
            GetSimorghBrokerInfo(xmlResponse);

            //Send response
            context.Response.ContentType = "text/xml";
            // The body is sent as UTF-8 XML.
            context.Response.Charset = "utf-8";
            context.Response.Write(xmlResponse.OuterXml);
        }

        /// <summary>
        /// Replays the request text stored in the holder rather than the posted form, so a later
        /// page with a new StartIndex runs the same query.
        /// </summary>
        private void DoSearch(ref XmlDocument responseXml, int curSearchHolderKey)
        {
            XmlDocument xmlRequest = new XmlDocument();
            xmlRequest.XmlResolver = null;
            //request processor
            RequestProcessor.SearchRequestProcessor requestProcessor = new RequestProcessor.SearchRequestProcessor();

            //searching for current loaded search holder
            TReposSession Repos = TReposSession.ReposSession();
            SearchHolder curSearchHolder = Repos.SearchHolder.Find(delegate(SearchHolder holder)
                                                                {
                                                                    return (holder.SearchKey == curSearchHolderKey);
                                                                });

            xmlRequest.LoadXml(curSearchHolder.SearchQuerys.ReqXMLText);

            //properties reffering to the current request
            requestProcessor.SqlCommand = TReposSession.ReposSession().SqlCmd;
            requestProcessor.IndexPath = TReposSession.ReposSession().SimRep.IndexPath;
            requestProcessor.UserSecurityWhereClause = TReposSession.ReposSession().UserSecurityWhereClause;

            //Get brief/Full from Request XML
            int nBriefOrFull = 0;
            // A missing or non-numeric ResultKind leaves 0. Only the value 1 passes the brief
            // field list on to the processor.
            Int32.TryParse(xmlRequest.DocumentElement.GetAttribute("ResultKind"), out nBriefOrFull);
            requestProcessor.IncludeFieldItems = nBriefOrFull;

            // An OutputOrder attribute on the request overrides the repository's BriefFields.
            string briefFieldFromTemplate = string.Empty;

            //Get Brief Fields 
            if (!String.IsNullOrEmpty(xmlRequest.DocumentElement.GetAttribute("OutputOrder")))
                briefFieldFromTemplate = xmlRequest.DocumentElement.GetAttribute("OutputOrder");
            else
                briefFieldFromTemplate = Repos.SimRep.BriefFields;

            if (requestProcessor.IncludeFieldItems == 1)
                requestProcessor.BriefFieldFromTemplate = briefFieldFromTemplate;
            else
                requestProcessor.BriefFieldFromTemplate = string.Empty;
            
            requestProcessor.IsLangFarsi = TReposSession.ReposSession().langIsFarsi;

            // The variable is reused for DescKind. BriefDescKind is set only when that attribute
            // is present, and Int32.Parse throws on a non-numeric value.
            briefFieldFromTemplate = string.Empty;

            if (!String.IsNullOrEmpty(xmlRequest.DocumentElement.GetAttribute("DescKind")))
                briefFieldFromTemplate = xmlRequest.DocumentElement.GetAttribute("DescKind");

            if (briefFieldFromTemplate != string.Empty)
                requestProcessor.BriefDescKind = Int32.Parse(briefFieldFromTemplate);

            // The processor receives the keys cached from earlier pages, and whatever it holds
            // after the call is stored back in the holder.
            requestProcessor.DigObjKeys = curSearchHolder.SearchResults.KeyResults;
            requestProcessor.CurSrchHolderKey = curSearchHolderKey;
            requestProcessor.StratIndex = curSearchHolder.SearchQuerys.StartIndex;

            responseXml = requestProcessor.HandleRequest(xmlRequest);

            curSearchHolder.SearchResults.KeyResults = requestProcessor.DigObjKeys;
            XmlNode xmlReqXML = responseXml.DocumentElement.AppendChild(responseXml.CreateElement("ReqXML"));
            // The echoed ReqXML carries the request with Start set to the index that was used.
            xmlRequest.DocumentElement.SetAttribute("Start", curSearchHolder.SearchQuerys.StartIndex.ToString());
            xmlReqXML.Attributes.Append(responseXml.CreateAttribute("val")).Value = xmlRequest.InnerXml;
        }

        private void CheckCanSearch()
        {
            if (!TReposSession.ReposSession().UserCanSearchFromWeb)
                throw new RequestProcessor.RequestException(RequestErrorIds.UserNotValidForSearch, "User does not have search permision.");
        }

        private void GetSimorghBrokerInfo(XmlDocument xmlDocument)
        {
            // Without a repository, no SimorghInfo element is added.
            if (TReposSession.ReposSession().SimRep != null)
            {
                XmlNode simorghNode = xmlDocument.DocumentElement.AppendChild(xmlDocument.CreateElement("SimorghInfo"));
                string brokerUrl = string.Empty;

                brokerUrl = TReposSession.ReposSession().SimRep.SimorghBrokerUrl;
                if(brokerUrl != string.Empty)
                {
                    // A non-empty URL gets one trailing slash before the fixed path, so "abc" and
                    // "abc/" both yield "abc/WEBACCESS/SIMWEBPORTAL.DLL/". An empty URL is written
                    // as it is.
                    if (!brokerUrl.EndsWith("/"))
                        brokerUrl += "/";
                    simorghNode.Attributes.Append(xmlDocument.CreateAttribute("BrokerURL")).Value =
                        brokerUrl + "WEBACCESS/SIMWEBPORTAL.DLL/";
                }
                else
                    simorghNode.Attributes.Append(xmlDocument.CreateAttribute("BrokerURL")).Value = brokerUrl;

                simorghNode.Attributes.Append(xmlDocument.CreateAttribute("ServerName")).Value = 
                    TReposSession.ReposSession().SimRep.SimorghServerName;
                simorghNode.Attributes.Append(xmlDocument.CreateAttribute("MainDV")).Value = 
                    TReposSession.ReposSession().SimRep.ServerPathInDb;
                simorghNode.Attributes.Append(xmlDocument.CreateAttribute("BCURL")).Value = 
                    TReposSession.ReposSession().SimRep.BCUrl;
            }
        }
    }
}

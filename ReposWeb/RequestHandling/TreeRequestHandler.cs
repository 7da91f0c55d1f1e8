/*
 * Answers a tree-browse request for one digital object. HandleRequest checks the session's search
 * permission, reads the object id, an optional search holder key and a mode from the query string,
 * and loads the posted RXML that carries paging values. It then writes out the XML built by
 * GetResponse. That document holds the object's parent chain, a page of its children, its full
 * record, broker settings and, for a positive id, its access rights. When the object appears in a
 * stored search result and mode is not "1", previous, next, first and last keys are added for
 * stepping through the results.
 */
using System;
using System.Data;
using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using System.Web.UI.HtmlControls;
using System.Xml;
using System.Data.SqlClient;
using System.Text;
using System.Drawing.Imaging;
using System.Collections.Generic;
using UserAccess;
using RequestProcessor;
using ReposSession;

namespace RequestHandling
{
    /// <summary>
    /// Summary description for TreeRequestHandler
    /// </summary>
    public class TreeRequestHandler : RequestHandler
    {
        /// <summary>
        /// Holds the posted RXML. GetChildNodes reads its Start and Count attributes, so it must be
        /// loaded before GetResponse runs.
        /// </summary>
        XmlDocument requestXml = new XmlDocument();
        /// <summary>
        /// Mode from the query string; the value "1" suppresses the search navigation keys in
        /// GetResponse.
        /// </summary>
        string _mode = "";

        public override void HandleRequest(HttpContext context)
        {
            // This check runs before anything is read. A user without web search rights gets a
            // RequestException, and no response is built.
            CheckCanSearch();
            int _curHolderKey = 0;
            // The holder key is optional. An absent or non-numeric _hk leaves it 0, which means
            // there is no search context.
            if (!String.IsNullOrEmpty(context.Request.QueryString["_hk"]))
            {
                int.TryParse(context.Request.QueryString["_hk"], out _curHolderKey); 
            }
            // doID is required: an exception is thrown when it is missing or not a number, and
            // this happens outside the try block below.
            int objID = int.Parse(context.Request.QueryString["doID"].ToString());
            if (context.Request.QueryString["_mode"] != null)
            {
                _mode = context.Request.QueryString["_mode"].ToString();
            }


            string reqStr = context.Request.Form["RXML"];
            requestXml.LoadXml(reqStr);
            try
            {
                SearchHolder holder = null;
                // Only positive keys are looked up; Find returns null when no stored search has
                // this key.
                if (_curHolderKey > 0)
                {
                    holder = TReposSession.ReposSession().SearchHolder.Find(holder1 => holder1.SearchKey == _curHolderKey);
                }
                XmlDocument resp = GetResponse(objID, _curHolderKey);
                // Append the search query to result response
                if (holder != null)
                {
                    // Adds the stored search's request text as the value attribute of a
                    // SearchQuery element on the response root.
                    XmlNode querysNode = resp.DocumentElement.AppendChild(resp.CreateElement("SearchQuery"));
                    XmlAttribute valueAttr = resp.CreateAttribute("value");
                    valueAttr.Value = holder.SearchQuerys.ReqXMLText;
                    querysNode.Attributes.Append(valueAttr);
                }
                context.Response.ContentType = "text/xml";
                context.Response.Charset = "utf-8";
                context.Response.Write(resp.OuterXml);
            }
            catch (Exception ex)
            {
				// Any failure inside the try, including database and XML errors, becomes request
				// error 102 carrying the original message.
				RequestProcessor.RequestException.GenerateRequestException(102, ex.Message);
            }
        }

        /// <summary>
        /// The parent and child queries each replace CommandText on the shared session command and
        /// close their reader before the next step runs, so the steps keep this order.
        /// </summary>
        XmlDocument GetResponse(int AnID,int curHolderKey)
        {
            XmlDocument respDoc = new XmlDocument();
            respDoc.LoadXml("<Response/>");

            // The parent chain is added only when the repository's FullDescKind is 1.
            if ((!String.IsNullOrEmpty(TReposSession.ReposSession().SimRep.FullDescKind.ToString())) && (TReposSession.ReposSession().SimRep.FullDescKind == 1))
                GetParentNodes(respDoc, AnID);

            GetChildNodes(respDoc, AnID);

            SqlCommand cmd = TReposSession.ReposSession().SqlCmd;
            // The analyzer gets the same command object, the full-record field template, the
            // description kind and the session language. The code below reads Response/ItemFields
            // from respDoc after this call.
            SearchRequestAnalyzer requestAnalyzer = new RequestProcessor.SearchRequestAnalyzer()
            {
                SqlCommand = cmd,

                FieldTemplateStr = TReposSession.ReposSession().SimRep.FullFields,
                DescKind = TReposSession.ReposSession().SimRep.FullDescKind,
                RequestKind = (int)SearchRequestAnalyzer.RequestIdentifier.FullSearch,

                IsLangFarsi = TReposSession.ReposSession().langIsFarsi
            };

            requestAnalyzer.HandleFullRecordRequest(respDoc, AnID);
            GetSimorghBrokerInfo(respDoc);
            // Id 0 stands for the top level (see GetChildNodes), so security info is added only
            // for positive ids.
            if (AnID > 0)
            {
                int ContentType = 0;
                // Each value comes from the FV attribute of the ItemFields Field whose FN names
                // it. A missing field or a non-numeric value is caught and falls back to 0.
                try
                {
                    ContentType = int.Parse(respDoc.SelectSingleNode("Response/ItemFields/Field[@FN=\"do_contenttype\"]").Attributes["FV"].Value);
                }
                catch
                {
                    ContentType = 0;
                }

                int ContentKind = 0;
                try
                {
                    ContentKind = int.Parse(respDoc.SelectSingleNode("Response/ItemFields/Field[@FN=\"do_contentkind\"]").Attributes["FV"].Value);
                }
                catch
                {
                    ContentKind = 0;
                }

                int Rec_Owner = 0;
                try
                {
                    Rec_Owner = int.Parse(respDoc.SelectSingleNode("Response/ItemFields/Field[@FN=\"do_dept\"]").Attributes["FV"].Value);
                }
                catch
                {
                    Rec_Owner = 0;
                }

                AddSecurityInfo(respDoc, AnID, ContentType, ContentKind, Rec_Owner);
            }

            SearchHolder holder = null;
            // The holder is looked up again with the raw key, so key 0 or an unknown key yields
            // null and the empty-attribute branch.
            holder = TReposSession.ReposSession().SearchHolder.Find(holder1 => holder1.SearchKey == curHolderKey);

            // Navigation keys are filled only when a holder exists, _mode is not "1" and AnID is
            // one of the holder's results.
            if (holder != null && _mode != "1" && holder.SearchResults.KeyResults.Exists(res => res.Key == AnID))
            {
                // Add current object key to the xml.
                List<KeyResult> results = holder.SearchResults.KeyResults;

                // Idx is the zero-based position of AnID. With keys [10, 20, 30] and AnID 20, Idx
                // is 1, which gives NextObjKey 30, PrevObjKey 10, TotalResCount 3, CurObjIdx 2,
                // FirstObjKey 10 and LastObjKey 30.
                int Idx = results.IndexOf(results.Find(res => res.Key == AnID));
                // The last result has no next key, so "0" is written; AnID 30 in the example above
                // gives NextObjKey 0.
                if (Idx < results.Count - 1)
                {
                    XmlAttribute nextKeyAttr = respDoc.CreateAttribute("NextObjKey");
                    nextKeyAttr.Value = results[Idx + 1].Key.ToString();
                    respDoc.DocumentElement.Attributes.Append(nextKeyAttr);
                }
                else
                {
                    XmlAttribute nextKeyAttr = respDoc.CreateAttribute("NextObjKey");
                    nextKeyAttr.Value = "0";
                    respDoc.DocumentElement.Attributes.Append(nextKeyAttr);
                }

                if (Idx > 0)
                {
                    XmlAttribute prevKeyAttr = respDoc.CreateAttribute("PrevObjKey");
                    prevKeyAttr.Value = results[Idx - 1].Key.ToString();
                    respDoc.DocumentElement.Attributes.Append(prevKeyAttr);
                }
                else
                {
                    XmlAttribute prevKeyAttr = respDoc.CreateAttribute("PrevObjKey");
                    prevKeyAttr.Value = "0";
                    respDoc.DocumentElement.Attributes.Append(prevKeyAttr);

                }

                XmlAttribute resCountAttr = respDoc.CreateAttribute("TotalResCount");
                resCountAttr.Value = results.Count.ToString();
                respDoc.DocumentElement.Attributes.Append(resCountAttr);

                // CurObjIdx is reported one-based, so Idx is incremented only after it was used to
                // index the neighbours.
                Idx++;
                XmlAttribute ObjIdxAttr = respDoc.CreateAttribute("CurObjIdx");
                ObjIdxAttr.Value = Idx.ToString();
                respDoc.DocumentElement.Attributes.Append(ObjIdxAttr);

                XmlAttribute firstIdxAttr = respDoc.CreateAttribute("FirstObjKey");
                firstIdxAttr.Value = results[0].Key.ToString();
                respDoc.DocumentElement.Attributes.Append(firstIdxAttr);

                XmlAttribute lastIdxAttr = respDoc.CreateAttribute("LastObjKey");
                lastIdxAttr.Value = results[results.Count - 1].Key.ToString();
                respDoc.DocumentElement.Attributes.Append(lastIdxAttr);
            }
            else
            {
                // Without search context all six attributes are still written, empty, so both
                // branches produce the same attribute set.
                XmlAttribute nextKeyAttr = respDoc.CreateAttribute("NextObjKey");
                nextKeyAttr.Value = "";
                respDoc.DocumentElement.Attributes.Append(nextKeyAttr);

                XmlAttribute prevKeyAttr = respDoc.CreateAttribute("PrevObjKey");
                prevKeyAttr.Value = "";
                respDoc.DocumentElement.Attributes.Append(prevKeyAttr);

                XmlAttribute resCountAttr = respDoc.CreateAttribute("TotalResCount");
                resCountAttr.Value = "";
                respDoc.DocumentElement.Attributes.Append(resCountAttr);

                XmlAttribute ObjIdxAttr = respDoc.CreateAttribute("CurObjIdx");
                ObjIdxAttr.Value = "";
                respDoc.DocumentElement.Attributes.Append(ObjIdxAttr);

                XmlAttribute firstIdxAttr = respDoc.CreateAttribute("FirstObjKey");
                firstIdxAttr.Value = "";
                respDoc.DocumentElement.Attributes.Append(firstIdxAttr);

                XmlAttribute lastIdxAttr = respDoc.CreateAttribute("LastObjKey");
                lastIdxAttr.Value = "";
                respDoc.DocumentElement.Attributes.Append(lastIdxAttr);
            }

            XmlAttribute outputStrAttr = respDoc.CreateAttribute("outputStr");
            outputStrAttr.Value = TReposSession.ReposSession().SimRep.FullFields;
            respDoc.DocumentElement.Attributes.Append(outputStrAttr);

            return respDoc;
        }

        /// <summary>
        /// Selects every object whose do_Code is a prefix of the target's code, which includes the
        /// target itself. Ordering by code puts shorter prefixes first, e.g. codes 01, 0102, 010203
        /// for target 010203.
        /// </summary>
        void GetParentNodes(XmlDocument xmlDocument, int AnID)
        {
            SqlCommand cmd = TReposSession.ReposSession().SqlCmd;
            cmd.CommandText = "  select AnID = do_ID, ACode = do_Code, ADesc = do_Description from _DigitalObjects where "
                                + " (( select do_Code from _digitalobjects where do_id=" + AnID + ") like do_code + '%') order by ACode ";

            XmlNode itemNode = xmlDocument.DocumentElement.AppendChild(xmlDocument.CreateElement("ParentNodes"));

            using (SqlDataReader reader = cmd.ExecuteReader())
            {
                while (reader.Read())
                {
                    XmlNode pItem = itemNode.AppendChild(xmlDocument.CreateElement("ParentNode"));
                    if (!reader.IsDBNull(0))
                        pItem.Attributes.Append(xmlDocument.CreateAttribute("AnID")).Value = reader.GetInt32(0).ToString();
                    if (!reader.IsDBNull(1))
                        pItem.Attributes.Append(xmlDocument.CreateAttribute("ACode")).Value = reader.GetString(1);
                    // A null description is replaced by fixed placeholder text, while null AnID or
                    // ACode values simply leave their attribute out.
                    if (reader.IsDBNull(2))
                        pItem.Attributes.Append(xmlDocument.CreateAttribute("ADesc")).Value = "بدون شرح";
                    else
                        pItem.Attributes.Append(xmlDocument.CreateAttribute("ADesc")).Value = reader.GetString(2);
                }
            }
        }

        /// <summary>
        /// Lists the direct children of AnID, or the objects with no parent when AnID is 0. Adds
        /// the session's user security clause when one is set, and writes one page of the results
        /// under ChildNodes.
        /// </summary>
        void GetChildNodes(XmlDocument xmlDocument, int AnID)
        {
            string whereStr = string.Empty;
            if (AnID == 0)
                whereStr = " where (do_ParentKey is null)";
            else
                whereStr = " where (do_ParentKey=" + AnID + ")";

            // Add user security
            if (!string.IsNullOrEmpty(TReposSession.ReposSession().UserSecurityWhereClause))
                whereStr += " and " + TReposSession.ReposSession().UserSecurityWhereClause;

            // This replaces CommandText on the shared session command, so the parent query's
            // reader must already be closed.
            SqlCommand cmd = TReposSession.ReposSession().SqlCmd;
            cmd.CommandText = " select AnID = do_ID, ACode =do_Code, ADesc =do_Description "
                                + " from _DigitalObjects "
                                + " " + whereStr + " order by ACode ";

            XmlNode itemNode = xmlDocument.DocumentElement.AppendChild(xmlDocument.CreateElement("ChildNodes"));

            using (SqlDataReader reader = cmd.ExecuteReader())
            {
                //////----------proccessing paging request-----------------
                int pos = 0;
                int count = 0;
                // Start and Count come from the RXML root element. Missing or non-numeric values
                // parse as 0, and a Count of 0 is treated as no limit.
                int.TryParse(requestXml.DocumentElement.GetAttribute("Start"), out pos);
                int.TryParse(requestXml.DocumentElement.GetAttribute("Count"), out count);
                if (count == 0)
                    count = int.MaxValue;

                int NotNullTotalCount = 0;
                int i = 0;
                while (reader.Read())
                {
                    // addMe is always true at this point, so NotNullTotalCount counts every row
                    // returned, not just the page emitted.
                    bool addMe = true;
                    if (addMe)
                        NotNullTotalCount++;
                    // A row is emitted only when its index is at or past Start and Count is not
                    // used up. With Start 20, Count 10 and 45 rows, rows 20 to 29 are written and
                    // TotalCount is 45.
                    addMe &= !(i < pos);
                    addMe &= count > 0;
                    
                    if (addMe)
                    {
                        XmlNode pItem = itemNode.AppendChild(xmlDocument.CreateElement("ChildNode"));
                        if (!reader.IsDBNull(0))
                            pItem.Attributes.Append(xmlDocument.CreateAttribute("ID")).Value = reader.GetInt32(0).ToString();
                        if (!reader.IsDBNull(1))
                            pItem.Attributes.Append(xmlDocument.CreateAttribute("Code")).Value = reader.GetString(1);
                        if (!reader.IsDBNull(2))
                            pItem.Attributes.Append(xmlDocument.CreateAttribute("Desc")).Value = reader.GetString(2);
                        else
                            pItem.Attributes.Append(xmlDocument.CreateAttribute("Desc")).Value = "بدون شرح";
                        count--;
                    }
                    i++;
                }

                // TotalCount goes on the Response root rather than on ChildNodes.
                xmlDocument.DocumentElement.Attributes.Append(xmlDocument.CreateAttribute("TotalCount")).Value = NotNullTotalCount.ToString();
            }
        }

        /// <summary>
        /// Adds nothing when the session has no repository object. Otherwise it adds one
        /// SimorghInfo element with the broker URL, server name, main data view path and barcode
        /// URL.
        /// </summary>
        private void GetSimorghBrokerInfo(XmlDocument xmlDocument)
        {
            if (TReposSession.ReposSession().SimRep != null)
            {
                XmlNode itemNode = xmlDocument.DocumentElement.AppendChild(xmlDocument.CreateElement("SimorghInfo"));

                // Add the BrokerUrl
                string url = string.Empty;
                url = TReposSession.ReposSession().SimRep.SimorghBrokerUrl;
                if (url != string.Empty)
                {
                    // A non-empty base gets a trailing slash if it lacks one before the fixed
                    // portal path is appended, so bases with and without a slash give the same
                    // URL. An empty base stays empty.
                    if (!url.EndsWith("/"))
                        url += "/";
                    itemNode.Attributes.Append(xmlDocument.CreateAttribute("BrokerURL")).Value = url + "WEBACCESS/SIMWEBPORTAL.DLL/";
                }
                else
                    itemNode.Attributes.Append(xmlDocument.CreateAttribute("BrokerURL")).Value = url;

                // Add the Simorgh Server Name
                itemNode.Attributes.Append(xmlDocument.CreateAttribute("ServerName")).Value = TReposSession.ReposSession().SimRep.SimorghServerName;


                // Add the Simorgh Main Data View 
                itemNode.Attributes.Append(xmlDocument.CreateAttribute("MainDV")).Value = TReposSession.ReposSession().SimRep.ServerPathInDb;

                // Add the BarcodeService URL
                itemNode.Attributes.Append(xmlDocument.CreateAttribute("BCURL")).Value = TReposSession.ReposSession().SimRep.BCUrl;
            }
        }
        /// <summary>
        /// Add security information into result xml document
        /// </summary>
        /// <param name="xmlDocument"></param>
        /// <param name="ADOId"></param>
        /// <param name="AContentType"></param>
        /// <param name="AContentKind"></param>
        /// <param name="ADept"></param>
        private void AddSecurityInfo(XmlDocument xmlDocument, int ADOId, int AContentType, int AContentKind, int ADept)
        {
            // RequestFileAccess works out the access type from the content type, content kind,
            // owning department and object id, and returns an extra value through encryptF.
            TUserAccessManager userAccManager = TReposSession.ReposSession().SimRequestAnalyzer.UserAccManager;
            int encryptF = 0;
            TAccTypes accType = userAccManager.RequestFileAccess(AContentType, AContentKind, ADept, ADOId, out encryptF);

            XmlNode securityNode = xmlDocument.DocumentElement.AppendChild(xmlDocument.CreateElement("SecurityInfo"));
            securityNode.Attributes.Append(xmlDocument.CreateAttribute("AccessType")).Value = ((int)accType).ToString();
            
            // EncId is written only for limited access; other access types carry AccessType alone.
            if (accType == TAccTypes.atLimited)
                securityNode.Attributes.Append(xmlDocument.CreateAttribute("EncId")).Value = encryptF.ToString();
            
        }

        /// <summary>
        /// Throws RequestException with UserNotValidForSearch when the session lacks web search
        /// rights, and returns normally otherwise.
        /// </summary>
        private void CheckCanSearch()
        {
            if (!TReposSession.ReposSession().UserCanSearchFromWeb)
                throw new RequestException(RequestErrorIds.UserNotValidForSearch, "User does not have search permision.");
        }
    }
}

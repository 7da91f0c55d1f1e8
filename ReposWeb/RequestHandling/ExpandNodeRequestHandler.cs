using System;
using System.Web;
using System.Xml;
using ReposSession;

namespace RequestHandling
{
    /// <summary>
    /// Request 8 (tree browse): the children of node _NV (the top level when it is 0 or missing),
    /// each with its child count, found by the search processor under the user's security clause
    /// and listed with the tree's field template. A node the user cannot query answers an error.
    /// </summary>
    public class ExpandNodeRequestHandler : RequestHandler
    {
        public override void HandleRequest(HttpContext context)
        {
            TReposSession Repos = TReposSession.ReposSession();
            if (!Repos.UserCanSearchFromWeb)
                throw new RequestProcessor.RequestException(RequestErrorIds.UserNotValidForSearch, "User does not have search permision.");

            int nodeKey = 0;
            Int32.TryParse(context.Request.QueryString["_NV"], out nodeKey);
            if (nodeKey > 0 && !Repos.UserHasQueryAccess(nodeKey))
                throw new RequestProcessor.RequestException(RequestErrorIds.GeneralError, "Node " + nodeKey + " does not exist.");
            XmlDocument request = new XmlDocument();
            request.LoadXml("<Request GetChildCount=\"1\"><SortFields>do_Code</SortFields></Request>");
            XmlElement term = (XmlElement)request.DocumentElement.AppendChild(request.CreateElement("Term"));
            term.SetAttribute("FieldName", "ParentKey");
            term.SetAttribute("Op", nodeKey > 0 ? "=" : "IS");
            term.SetAttribute("Value", nodeKey > 0 ? nodeKey.ToString() : "NULL");

            RequestProcessor.SearchRequestProcessor processor = new RequestProcessor.SearchRequestProcessor();
            processor.SqlCommand = Repos.SqlCmd;
            processor.IndexPath = Repos.SimRep.IndexPath;
            processor.UserSecurityWhereClause = Repos.UserSecurityWhereClause;
            processor.IncludeFieldItems = 0;
            processor.BriefFieldFromTemplate = Repos.SimRep.TreeMainFields;
            processor.BriefDescKind = Repos.SimRep.TreeMainDescKind;
            processor.IsLangFarsi = Repos.langIsFarsi;

            context.Response.ContentType = "text/xml";
            context.Response.Charset = "utf-8";
            context.Response.Write(processor.HandleRequest(request).OuterXml);
        }
    }
}

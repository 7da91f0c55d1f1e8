/*
 * Provides two request handlers. One logs the user out of the repository session, abandons the
 * ASP.NET session and writes an empty Response element. The other answers any unrecognized request
 * with the XML error document that the base class's CreateErrorResult builds.
 */
using System;
using System.Xml;
using System.Web;
using System.Web.UI;
using System.Web.Security;
using System.Web.SessionState;
using System.Net.Sockets;


namespace RequestHandling
{
    public class LogoutRequestHandler : RequestHandler
    {
        public LogoutRequestHandler()
        {
        }

        private XmlDocument GetResponse(HttpContext context)
        {
            XmlDocument result = new XmlDocument();
            result.LoadXml("<Response/>");
            ReposSession.TReposSession.ReposSession().LogOutFromComPlus();
            HttpContext.Current.Session.Abandon();
            return result;
        }

        /// <summary>
        /// This handler sets no content type or charset, unlike UnknownRequestHandler, so the
        /// response keeps the pipeline's defaults.
        /// </summary>
        public override void HandleRequest(HttpContext context)
        {
            XmlDocument result = GetResponse(context);
            context.Response.Write(result.OuterXml);
        }

    }
    public class UnknownRequestHandler : RequestHandler
    {
        public UnknownRequestHandler()
        {
        }

        public override void HandleRequest(HttpContext context)
        {
            context.Response.ContentType = "text/xml";
            context.Response.Charset = "utf-8";
            context.Response.Write(CreateErrorResult(new Exception("Unknown Request")).OuterXml);
        }

    }

}

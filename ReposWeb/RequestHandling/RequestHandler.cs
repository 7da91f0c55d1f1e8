/*
 * Defines the abstract base for request handlers, with HandleRequest to override. Also provides a
 * static helper that puts an exception's message into an Error element under a Response root.
 */
using System;
using System.Web;
using System.Xml;

namespace RequestHandling
{
    /// <summary>
    /// Base class of all request handlers
    /// </summary>
    public abstract class RequestHandler
    {
        public abstract void HandleRequest(HttpContext context);

        public static XmlDocument CreateErrorResult(Exception e)
        {
            XmlDocument errorDoc = new XmlDocument();
            errorDoc.LoadXml("<Response/>");
            errorDoc.DocumentElement.AppendChild(errorDoc.CreateElement("Error")).InnerText = e.Message;
            return errorDoc;
        }
    }
}

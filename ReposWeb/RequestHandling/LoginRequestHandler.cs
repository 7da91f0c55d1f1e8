/*
 * Handles a login request posted as XML in the RXML form field. HandleRequest loads that XML into
 * the requestXml field, and GetResponse reads UName and Pass from it to decide whether the session
 * may proceed. Guest sessions and Windows authentication mode succeed without checking the
 * credentials; otherwise the session's BasicAuthenticate is called. On success the session is
 * flagged valid and the session ID is written back in a Response document. On failure a request
 * exception is raised with a code picked from the flags BasicAuthenticate set.
 */
using System;
using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using System.Web.UI.HtmlControls;
using System.Xml;
using ReposSession;

namespace RequestHandling
{
    /// <summary>
    /// Summary description for LoginRequestHandler
    /// </summary>
    public class LoginRequestHandler : RequestHandler
    {
        /// <summary>
        /// Filled by HandleRequest before GetResponse runs, and GetResponse reads the credentials
        /// from it, so the two must be called in that order.
        /// </summary>
        XmlDocument requestXml = new XmlDocument();
        
		public LoginRequestHandler()
        {
        }

        /// <summary>
        /// Form RXML contains our request.
        /// from RQueryString we read RXML
        /// and then call our log in sequence
        /// </summary>
        /// <param name="context"></param>
        XmlDocument GetResponse(HttpContext context)
        {
            // These are set through ref by BasicAuthenticate and pick the error raised below. They
            // stay false when the guest or Windows check short-circuits the condition.
            bool authSucc = false;
            string errMsg = string.Empty;
            bool blockedIP = false;

            string UName = string.Empty;
            // A missing UName or Pass node leaves the value empty rather than failing.
            if (requestXml.SelectSingleNode("Request/UName") != null)
                UName = requestXml.SelectSingleNode("Request/UName").InnerText;

            string Pass = string.Empty;
            if (requestXml.SelectSingleNode("Request/Pass") != null)
                Pass = requestXml.SelectSingleNode("Request/Pass").InnerText;


            // Auth mode none
            // Repository can support authwindows, authbasic, authmix
            // authwindows : As Web access, authenticate user using windows credentials
            // authmixed,authbasic : authenticate user using repository authentication
            // authnone : no security, user is guest
            if (Convert.ToBoolean(TReposSession.ReposSession().IsGuest) || TReposSession.ReposSession().SimRep.AuthenticationMode == Repository.TAuthenticationMode.authWindows ||
                    TReposSession.ReposSession().BasicAuthenticate(UName, Pass, ref authSucc, ref errMsg, ref blockedIP))
            {
                // The session is marked valid only on this success path.
                TReposSession.ReposSession().IsSessionValid = true;

                XmlDocument respDoc = new XmlDocument();
                respDoc.LoadXml(string.Format("<Response><SessionID>{0}</SessionID></Response>", context.Session.SessionID));
                
                
                return respDoc;
            }
            else
            {
                // The IP block is checked first. If authSucc is set while the call still returned
                // false, this is reported as code 303 with errMsg appended; any other failure is
                // reported as a bad user name or password.
                if (blockedIP)
                {
                    RequestProcessor.RequestException.GenerateRequestException(RequestErrorIds.IPAddressIsRestricted, "Your access to system from this location (IP) is restricted.");
                }
                else if (authSucc)
                {
                    RequestProcessor.RequestException.GenerateRequestException(303, "Repository server is down: " + errMsg);
                }
                else
                {
                    RequestProcessor.RequestException.GenerateRequestException(RequestErrorIds.InvalidUserNameOrPassword, "Invalid usename or password");
                }
            }
            
            return null;
        }

        public override void HandleRequest(HttpContext context)
        {
            string reqStr = context.Request.Form["RXML"];
            // Clearing XmlResolver keeps LoadXml from resolving external entities or DTDs
            // referenced by the posted XML.
            requestXml.XmlResolver = null;
            requestXml.LoadXml(reqStr);
            XmlDocument resp = GetResponse(context);

            context.Response.Write(resp.OuterXml);
        }
    }
}

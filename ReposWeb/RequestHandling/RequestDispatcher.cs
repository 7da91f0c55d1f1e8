using System;
using System.Web ;
using System.Web.SessionState;


namespace RequestHandling
{
    /// <summary>
    /// IRequiresSessionState gives the handlers access to Session.
    /// </summary>
    public class RequestDispatcher : BaseRequestDispatcher, IRequiresSessionState
    {
        public RequestDispatcher()
        {

        }

        protected override RequestHandler GetRequestHandler(int ReqID)
        {
            switch (ReqID)
            {
                case 5:
                    return new SearchRequestHandler();
                case 4:
                    return new BaseParamsRequestHandler();
                case 2:
                    return new LoginRequestHandler();
                case 3:
                    return new LogoutRequestHandler();
                case 6:
                    return new GetFileRequestHandler();
                case 7:
                    return new TreeRequestHandler();
                case 8:
                    return new ExpandNodeRequestHandler();
                case 9:
                    return new HistoryRequestHandler();
                default:
                    return base.GetRequestHandler(ReqID);
            }
        }

        protected void CheckSessionValidity(HttpContext context)
        {
            // Login (ReqId 2) is exempt because it is the request that establishes the session.
            if (GetRequestID(context) == 2)
            {
                return;
            }

            object s = context.Session["IsSessionValid"];
            if (s == null || !(bool)s)
            {
                throw new Exception("Session Expired");
            }
            object u = context.Session["UserName"];
            if (u == null || string.IsNullOrEmpty(u.ToString()))
            {
                throw new Exception("Unauthenticated Session");
            }
        }

        /// <summary>
        /// Every failure is written as a Response/Error element. A RequestException keeps its own
        /// id, and anything else becomes 200. Messages are HTML-encoded so they cannot break the
        /// XML.
        /// </summary>
        public override void ProcessRequest(HttpContext context)
        {
            try
            {
                try
                {
                    CheckSessionValidity(context);
                }
                catch (Exception ex)
                {
                    // A failed session check becomes error 301, which skips the handler entirely.
                    RequestProcessor.RequestException.GenerateRequestException(301, ex.Message);
                }
                base.ProcessRequest(context);
            }
            catch (Exception e)
            {
                string strError = "<Response><Error Id=\"{0}\">{1}</Error></Response>";
                if (e is RequestProcessor.RequestException)
                {
                    strError = string.Format(strError, ((RequestProcessor.RequestException)e).exceptionId, HttpUtility.HtmlEncode(e.Message));
                }
                else
                {
                    strError = string.Format(strError, 200, HttpUtility.HtmlEncode(e.Message));
                }
                context.Response.Write(strError);
            }
        }
    }
}

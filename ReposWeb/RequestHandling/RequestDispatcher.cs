/*
 * Gets session access through IRequiresSessionState and maps each known RequestID to its handler.
 * It rejects every request except login unless the session is marked valid and has a user name.
 * Any exception, from the check or from the handler, becomes a Response/Error XML body written to
 * the response.
 */
using System;
using System.Web ;
using System.Web.SessionState;


namespace RequestHandling
{
    public class RequestDispatcher : BaseRequestDispatcher, IRequiresSessionState
    {
        public RequestDispatcher()
        {

        }

        protected override RequestHandler GetRequestHandler(int ReqID)
        {
            switch ((RequestID)ReqID)
            {
                case RequestID.SearchRequest:
                    return new SearchRequestHandler();
                case RequestID.BaseParamsRequest:
                    return new BaseParamsRequestHandler();
                case RequestID.LoginRequest:
                    return new LoginRequestHandler();
                case RequestID.LogoutRequest:
                    return new LogoutRequestHandler();
                case RequestID.GetFileRequest:
                    return new GetFileRequestHandler();
                case RequestID.FullRecordRequest:
                    // FullRecordRequest is served by TreeRequestHandler.
                    return new TreeRequestHandler();
                case RequestID.ExpandNodeRequest:
                    return new ExpandNodeRequestHandler();
                case RequestID.GetSearchHistory:
                    return new HistoryRequestHandler();
                default:
                    return base.GetRequestHandler(ReqID);
            }
        }

        protected void CheckSessionValidity(HttpContext context)
        {
            if (GetRequestID(context) == (int)RequestID.LoginRequest)
            {
                return;
            }

            // IsSessionValid must hold a boolean true. A missing value fails here, and a
            // non-boolean value makes the cast throw, which ProcessRequest turns into the same
            // InvalidSession error.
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
        /// A failed session check is rethrown as a RequestException with InvalidSession and skips
        /// base.ProcessRequest. With no IsSessionValid, the body becomes an Error element whose Id
        /// is RequestErrorIds.InvalidSession and whose text is Session Expired. Messages are
        /// HTML-encoded, so characters such as &lt; or &amp; keep the XML well formed.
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
                    RequestProcessor.RequestException.GenerateRequestException(RequestErrorIds.InvalidSession, ex.Message);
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
                    // Exceptions other than RequestException get RequestErrorIds.GeneralError as
                    // their id.
                    strError = string.Format(strError, RequestErrorIds.GeneralError, HttpUtility.HtmlEncode(e.Message));
                }
                context.Response.Write(strError);
            }
        }
    }
}

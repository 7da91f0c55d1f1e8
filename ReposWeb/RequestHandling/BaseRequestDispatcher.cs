/*
 * Reads the numeric ReqId query value and asks the overridable GetRequestHandler for a handler,
 * which is an UnknownRequestHandler unless a subclass maps the id, then runs it. When the query
 * has CloseSession=1, the session is abandoned afterwards, even if the handler threw.
 */
using System.Web;

namespace RequestHandling
{
    public class BaseRequestDispatcher : IHttpHandler
    {
        public BaseRequestDispatcher()
        {

        }

        /// <summary>
        /// Returning true lets ASP.NET reuse one instance across requests, so subclasses must keep
        /// no per-request state in fields.
        /// </summary>
        public bool IsReusable
        {
            get { return true; }
        }

        protected int GetRequestID(HttpContext context)
        {
            int requestId = 0;
            int.TryParse(context.Request.QueryString["ReqId"], out requestId);

            return requestId;
        }

        protected bool CloseSession(HttpContext context)
        {
            return (context.Request.QueryString["CloseSession"] == "1");
        }

        protected virtual RequestHandler GetRequestHandler(int ReqID)
        {
            return new UnknownRequestHandler();
        }

        public virtual void ProcessRequest(HttpContext context)
        {
            RequestHandler reqHandler = GetRequestHandler(GetRequestID(context));
            try
            {
                reqHandler.HandleRequest(context);
            }
            finally
            {
                if (CloseSession(context))
                {
                    ReposSession.TReposSession.ReposSession().TheSession.Abandon();
                }
            }
        }
    }
}

/*
 * Serves a file for one HTTP request. The session's request analyzer turns the query string into a
 * repository file. The session then sends it, taking HasThumbInQuery from the analyzer after the
 * analysis has run. A CloseSession=1 query abandons the session afterwards. IRequiresSessionState
 * gives the handler read-write session access.
 */
using System.Web;
using System.Web.SessionState;
using Repository;

namespace RequestHandling
{
    public class GetFileHttpHandler : IHttpHandler, IRequiresSessionState
    {
        public GetFileHttpHandler()
        {
        }

        /// <summary>
        /// True, so one instance may serve several requests; the handler holds no fields.
        /// </summary>
        public bool IsReusable
        {
            get { return true; }
        }

        public void ProcessRequest(HttpContext context)
        {
            TRepFile repFile = ReposSession.TReposSession.ReposSession().SimRequestAnalyzer.AnalyzeThis(context.Request.QueryString, false);
            ReposSession.TReposSession.ReposSession().SendFile(repFile, ReposSession.TReposSession.ReposSession().SimRequestAnalyzer.HasThumbInQuery);
            if (context.Request.QueryString["CloseSession"] == "1")
                ReposSession.TReposSession.ReposSession().TheSession.Abandon();
        }
    }
}

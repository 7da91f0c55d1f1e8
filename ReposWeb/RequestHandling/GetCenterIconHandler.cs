/*
 * Serves an HTTP request that needs session state by calling SendImage on the current session,
 * which writes the response itself.
 */
#region using

using System.Web;
using System.Web.SessionState;
using ReposSession;

#endregion

namespace RequestHandling
{
    public class GetCenterIconHandler : IHttpHandler, IRequiresSessionState
    {
        public bool IsReusable
        {
            get { return true; }
        }

        public void ProcessRequest(HttpContext context)
        {
            TReposSession.ReposSession().SendImage();
        }
    }
}

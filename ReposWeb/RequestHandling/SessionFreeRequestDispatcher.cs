/*
 * A dispatcher without session state that serves only AuthModeRequest; every other ReqId falls
 * back to the base class's UnknownRequestHandler.
 */
using System.Web;

namespace RequestHandling
{
    public class SessionFreeRequestDispatcher : BaseRequestDispatcher
    {
        public SessionFreeRequestDispatcher()
        {

        }

        protected override RequestHandler GetRequestHandler(int ReqID)
        {
            switch ((RequestID)ReqID)
            {
                case RequestID.AuthModeRequest:
                    return new AuthModeRequestHandler();
                default:
                    return base.GetRequestHandler(ReqID);
            }
        }
    }
}

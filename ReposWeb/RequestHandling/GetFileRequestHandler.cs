/*
 * Serves a file request: the session's request analyzer turns the query string into a repository
 * file, and the session sends it, as a thumbnail when the analyzer reports one.
 */
using System;
using System.Web;

namespace RequestHandling
{
   public  class GetFileRequestHandler:RequestHandler 
    {
        public GetFileRequestHandler()
            : base() { }

        public override void HandleRequest(System.Web.HttpContext context)
        {
            Repository.TRepFile AFile;
            try
            {
                AFile = ReposSession.TReposSession.ReposSession().SimRequestAnalyzer.AnalyzeThis(context.Request.QueryString, false);
                ReposSession.TReposSession.ReposSession().SendFile(AFile, ReposSession.TReposSession.ReposSession().SimRequestAnalyzer.HasThumbInQuery);
            }
            catch (Exception ex)
            {
                // Any failure, including one in SendFile, becomes a file-retrieval request error
                // that carries the exception message.
                RequestProcessor.RequestException.GenerateRequestException(RequestErrorIds.ErrorInRetrievingFile, ex.Message);
            }
        }
    }
}

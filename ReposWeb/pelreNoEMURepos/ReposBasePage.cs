/*
 * Picks the master page for every page built on this base by the repository's header kind: 0 gives
 * the plain master, 1 the icon master and any other value the banner master. Without a container
 * or repository, the plain master is used.
 */
using System;
using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using ReposSession;


namespace pelreNoEMURepos
{
public class ReposBasePage : System.Web.UI.Page
{
    protected override void OnPreInit(EventArgs e)
    {
        string AMasterPageFile = "ReposMasterPage.master";
        if (TReposSession.ReposSession() != null && TReposSession.ReposSession().SimRep != null)
        {
            switch (TReposSession.ReposSession().SimRep.HeaderKind)
            {
                case 0:
                    AMasterPageFile = "ReposMasterPage.master";
                    break;
                case 1:
                    AMasterPageFile = "ReposMasterPageIcon.master";
                    break;
                default:
                    AMasterPageFile = "ReposMasterPageBanner.master";
                    break;
            }
        }

        // ASP.NET accepts a MasterPageFile change only up to PreInit, so it is set before
        // base.OnPreInit.
        this.MasterPageFile = AMasterPageFile;
        base.OnPreInit(e);
    }
}
}

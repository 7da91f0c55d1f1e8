/*
 * Keeps one user's web session for a repository site. Almost every property reads or writes a
 * named slot of the ASP.NET session and falls back to a default when the slot is empty, and the
 * static ReposSession accessors fetch the wrapper object stored under "Container". Initialize must
 * run first, because it creates the single SqlConnection and SqlCommand that every later query
 * reuses, replacing CommandText and parameters each time. processSessionUser then takes either the
 * Windows path (identity lookup, group fallback, broker login, security filter) or the basic path,
 * which only records the URL until BasicAuthenticate checks a password.
 */
using System;
using System.Web;
using System.Web.SessionState;
using System.Data.SqlClient;
using System.Xml;
using System.Collections.Generic;
using System.Configuration;
using System.Security.Cryptography;
using System.Security.Principal;
using Lucene.Net.Index;
using Lucene.Net.Search;
using Lucene.Net.Search.VectorHighlight;
using RequestProcessor;
using XPBroker;
using Repository;
using WebPageView;

namespace ReposSession
{
    /// <summary>
    /// Only m_LoggedInToComPlus lives in the object itself; all other state sits in the session, so
    /// two wrappers over one session share it.
    /// </summary>
    public class TReposSession
    {
        public HttpSessionState TheSession;
        /// <summary>
        /// Set from Broker.SessionID after each LogInToComPlus and cleared by LogOutFromComPlus; it
        /// is not stored in the session, so a new wrapper over the same session starts at false.
        /// </summary>
        private bool m_LoggedInToComPlus = false;


        [System.Runtime.InteropServices.DllImport("Ole32.dll")]
        static public extern uint CoInitializeSecurity(
            IntPtr PSECURITY_DESCRIPTOR,
            Int32 cAuthSvc,
            IntPtr SOLE_AUTHENTICATION_SERVICE,
            IntPtr pReserved1,
            uint dwAuthnLevel,
            uint dwImpLevel,
            IntPtr pAuthList,
            uint dwCapabilities,
            IntPtr pReserved3);

        /// <summary>
        /// Reference-typed slots such as this one are cast directly and read as null until
        /// Initialize or a caller fills them.
        /// </summary>
        public RequestAnalyzer.TRequestAnalyzer SimRequestAnalyzer
        {
                get { return (RequestAnalyzer.TRequestAnalyzer)(TheSession["SimRequestAnalyzer"]); }
                set { TheSession["SimRequestAnalyzer"] = value; }
        }

        public HttpApplication WebApplication
        {
            get { return HttpContext.Current.ApplicationInstance; }
        }

        /// <summary>
        /// The one command shared by the queries below; each call replaces its CommandText, so a
        /// text set by one method is gone after the next call.
        /// </summary>
        public SqlCommand SqlCmd
        {
                get { return (SqlCommand)(TheSession["SqlCmd"]); }
                set { TheSession["SqlCmd"] = value; }
        }

        public SqlConnection SqlConn
        {
                get { return (SqlConnection)(TheSession["SqlConnection"]); }
                set { TheSession["SqlConnection"] = value; }
        }

        public SqlDataAdapter SqlAdapterRep
        {
            get { return (SqlDataAdapter)(TheSession["SqlAdapter"]); }
            set { TheSession["SqlAdapter"] = value; }
        }

        public TRepository SimRep
        {
            get { return (TRepository)(TheSession["SimRep"]); }
            set { TheSession["SimRep"] = value; }
        }

        /// <summary>
        /// Reads as an empty string, never null, while the slot is unset.
        /// </summary>
        public String UserName
        {
            get
            {
                if (TheSession["UserName"] != null)
                    return (String)(TheSession["UserName"]);
                else
                    return String.Empty;
            }
            set { TheSession["UserName"] = value; }
        }

        /// <summary>
        /// Zero when unset; MakeUserSecurityWhereClause treats any value at or below zero as having
        /// no profile and builds no filter.
        /// </summary>
        public int UserId
        {
            get
            {
                if (TheSession["UserId"] != null)
                    return (int)TheSession["UserId"];
                else
                    return 0;
            }
            set { TheSession["UserId"] = value; }
        }

        /// <summary>
        /// Zero when unset, and forced back to zero when an IP limit fails or the broker login
        /// yields no session.
        /// </summary>
        public int UserAcc
        {
            get
            {
                if (TheSession["UserAcc"] != null)
                    return (int)TheSession["UserAcc"];
                else
                    return 0;
            }
            set { TheSession["UserAcc"] = value; }
        }

        /// <summary>
        /// An unset slot reads as false, here and in the similar boolean properties below, except
        /// langIsFarsi.
        /// </summary>
        public bool UserCanSearchFromWeb
        {
            get { return TheSession["UserCanSearchFromWeb"] != null && (bool)TheSession["UserCanSearchFromWeb"]; }
            set { TheSession["UserCanSearchFromWeb"] = value; }
        }

        public string UserSecurityWhereClause
        {
            get
            {
                if (TheSession["UserSecurityWhereClause"] != null)
                    return (string)(TheSession["UserSecurityWhereClause"]);
                else
                    return String.Empty;
            }
            set { TheSession["UserSecurityWhereClause"] = value; }
        }

        public bool IsGuest
        {
            get { return TheSession["IsGuest"] != null && (bool)TheSession["IsGuest"]; }
            set { TheSession["IsGuest"] = value; }
        }

        /// <summary>
        /// The language of the fallback message comes from the static ReposSession(), the container
        /// of the current request, not from TheSession, so the getter needs a current request whose
        /// session holds the container.
        /// </summary>
        public string LastErr
        {
            get
            {
                if (TheSession["LastErr"] != null)
                    return (string)(TheSession["LastErr"]);
                else if (ReposSession().langIsFarsi)
                    return "خطای پيش بيني نشده.";
                else
                    return "Unknown Error.";
            }
            set { TheSession["LastErr"] = value; }
        }

        public string LastErrURL
        {
            get
            {
                if (TheSession["LastErrURL"] != null)
                    return (string)(TheSession["LastErrURL"]);
                else
                    return "";
            }
            set { TheSession["LastErrURL"] = value; }
        }

        public XMLBroker Broker
        {
                get { return (XMLBroker)(TheSession["Broker"]); }
                set { TheSession["Broker"] = value; }
        }

        public String RedirectAddress
        {
            get { return (String)TheSession["RedirectAddress"]; }
            set { TheSession["RedirectAddress"] = value; }
        }

        /// <summary>
        /// Unlike the other flags, an unset slot reads as true, so Farsi is the language until
        /// something stores false.
        /// </summary>
        public Boolean langIsFarsi
        {
            get
            {
                object o = TheSession["langIsFarsi"];

                if (o == null)
                    return true;

                else
                    return (Boolean)o;

            }
            set
            {
                TheSession["langIsFarsi"] = value;
            }

        }


        public string HomePageUrl
        {
            get
            {
                if (TheSession["HomePageUrl"] != null)
                    return (string)(TheSession["HomePageUrl"]);
                else
                    return String.Empty;
            }
            set { TheSession["HomePageUrl"] = value; }
        }

        public Boolean HideMenu
        {
            get
            {
                object o = TheSession["HideMenu"];

                if (o == null)
                    return false;
                else
                    return (Boolean)o;

            }
            set
            {
                TheSession["HideMenu"] = value;
            }
        }

        public Boolean IsLogingIn
        {
            get
            {
                object o = TheSession["IsLogingIn"];

                if (o == null)
                    return false;

                else
                    return (Boolean)o;

            }
            set
            {
                TheSession["IsLogingIn"] = value;
            }
        }

        public int LoginFailCount
        {
            get
            {
                if (TheSession["LoginFailCount"] != null)
                    return (int)TheSession["LoginFailCount"];
                else
                    return 0;
            }
            set { TheSession["LoginFailCount"] = value; }
        }

        /// <summary>
        /// Null until Initialize stores a new empty list, which also discards any earlier entries.
        /// </summary>
        public List<SearchHolder> SearchHolder
        {
            get
            {
                if (TheSession["SearchHolder"] != null)
                    return (List<SearchHolder>)TheSession["SearchHolder"];
                else
                    return null;
            }
            set { TheSession["SearchHolder"] = value; }
        }

        public bool IsSessionValid
        {
            get { return TheSession["IsSessionValid"] != null && (bool)TheSession["IsSessionValid"]; }
            set { TheSession["IsSessionValid"] = value; }
        }

        public string SessionStartURL
        {
            get { if (TheSession["SessionStartURL"] == null) return ""; return (string)(TheSession["SessionStartURL"]); }
            set { TheSession["SessionStartURL"] = value; }
        }

        public string BasicUserLoginURL
        {
            get { if (TheSession["BasicUserLoginURL"] == null) return ""; return (string)(TheSession["BasicUserLoginURL"]); }
            set { TheSession["BasicUserLoginURL"] = value; }
        }

        public WPVFileInformation WPVFileInfo
        {
                get { return (WPVFileInformation)(TheSession["WPVFileInfo"]); }
                set { TheSession["WPVFileInfo"] = value; }
        }

        /// <summary>
        /// Null until ResetSigniture has run for this session.
        /// </summary>
        public string Signiture
        {
            get { return (string)(TheSession["Signiture"]); }
            set { TheSession["Signiture"] = value; }
        }

        /// <summary>
        /// Joins four random parts of 1 to 999 as decimal text with no padding, so the result has 4
        /// to 12 digits; parts 7, 512, 999 and 1 give "75129991".
        /// </summary>
        public void ResetSigniture()
        {
            using (RNGCryptoServiceProvider rnd = new RNGCryptoServiceProvider())
            {
                Signiture = NextSigniturePart(rnd) + NextSigniturePart(rnd) + NextSigniturePart(rnd) + NextSigniturePart(rnd);
            }
        }

        private static string NextSigniturePart(RNGCryptoServiceProvider rnd)
        {
            byte[] buffer = new byte[4];
            rnd.GetBytes(buffer);
            // Four random bytes form an unsigned int; modulo 999 gives 0 to 998, and adding 1
            // gives 1 to 999, e.g. 1000 % 999 + 1 = 2.
            return (BitConverter.ToUInt32(buffer, 0) % 999 + 1).ToString();
        }

        /// <param name="ASession">Should be in the form of HttpContext.Current.Session</param>
        public TReposSession(HttpSessionState ASession)
        {
            // Only stores the session; the SQL objects, repository and analyzer exist only after
            // Initialize.
            TheSession = ASession;
        }

        public void Initialize()
        {
            // Every SQL object shares this one connection, and it is not opened here; the query
            // methods open it when they find it closed.
            String TheSimReposConnectionString = ConfigurationManager.ConnectionStrings["_ReposXP_DefaultConnectionString"].ConnectionString;
            SqlConn = new SqlConnection(TheSimReposConnectionString);
            SqlCmd = new SqlCommand();
            SqlCmd.Connection = SqlConn;

            this.SqlAdapterRep = new SqlDataAdapter();
            this.SqlAdapterRep.SelectCommand = new SqlCommand();
            this.SqlAdapterRep.SelectCommand.Connection = this.SqlConn;
            this.SqlAdapterRep.UpdateCommand = new SqlCommand();
            this.SqlAdapterRep.UpdateCommand.Connection = this.SqlConn;
            this.SqlAdapterRep.DeleteCommand = new SqlCommand();
            this.SqlAdapterRep.DeleteCommand.Connection = this.SqlConn;
            this.SqlAdapterRep.InsertCommand = new SqlCommand();
            this.SqlAdapterRep.InsertCommand.Connection = this.SqlConn;
            
            // TRepository is handed the same connection and adapter that this class uses.
            SimRep = new TRepository(SqlConn, SqlAdapterRep);
            SimRequestAnalyzer = new RequestAnalyzer.TRequestAnalyzer(this);

            this.SearchHolder = new List<SearchHolder>();
        }

        /// <summary>
        /// A guest session takes the process-wide GuestBroker and logs it in only while its
        /// SessionID is 0, so later guests reuse the first login. Any other user gets a broker of
        /// its own, which is logged in every time.
        /// </summary>
        public void LogInToComPlus()
        {
            try
            {
                if (IsGuest)
                {
                    Broker = XMLBroker.GuestBroker;
                    if (Broker.SessionID == 0)
                        Broker.LogIn(SqlConn.Database, System.Environment.MachineName, ApplicationConsts._RepositoryXpApplicationId, ApplicationConsts._RepositoryXpApplicationVersion);
                }
                else
                {
                    Broker = new XMLBroker();
                    Broker.LogIn(SqlConn.Database, System.Environment.MachineName, ApplicationConsts._RepositoryXpApplicationId, ApplicationConsts._RepositoryXpApplicationVersion);
                }
            }
            finally
            {
                // This runs even when LogIn throws. The login counts only if the broker now has a
                // positive SessionID; otherwise the access level drops to zero before any
                // exception propagates.
                m_LoggedInToComPlus = (Broker.SessionID > 0);

                if (!m_LoggedInToComPlus)
                    UserAcc = 0;
            }
        }

        /// <summary>
        /// Guests skip LogOut, which leaves the shared GuestBroker logged in for other guests; the
        /// flag is cleared in all cases.
        /// </summary>
        public void LogOutFromComPlus()
        {
            if (m_LoggedInToComPlus && !IsGuest)
                Broker.LogOut();

            m_LoggedInToComPlus = false;
        }

        /// <summary>
        /// Returns null outside a request or when the request has no session; an unset "Container"
        /// slot also gives null.
        /// </summary>
        public static TReposSession ReposSession()
        {
            if (HttpContext.Current != null && HttpContext.Current.Session != null)
                return (TReposSession)HttpContext.Current.Session["Container"];
            else
                return null;
        }

        public static TReposSession ReposSession(HttpSessionState ASession)
        {
            return ((TReposSession)ASession["Container"]);
        }

        /// <summary>
        /// The name comes from the Windows identity that the current thread runs as, not from
        /// anything the client sends.
        /// </summary>
        private void processWindowsUser()
        {
            // Translate the User's Id to Username
            UserName = WindowsIdentity.GetCurrent().Name;
        }

        /// <summary>
        /// Records the path. For a path that contains default.aspx, index.aspx or getfile.aspx in
        /// any case, it also marks a login in progress and keeps the full raw URL, query string
        /// included, as the place to return to.
        /// </summary>
        private void processBasicUser()
        {
            string AUrl = WebApplication.Request.Url.AbsolutePath;
            BasicUserLoginURL = AUrl;

            // A match must start past position 0. AbsolutePath begins with "/", so a contained
            // name always qualifies, and so does any longer name ending in it, such as
            // mydefault.aspx.
            bool Default = (AUrl.ToLower().IndexOf("default.aspx") >= 1);
            bool Index = (AUrl.ToLower().IndexOf("index.aspx") >= 1);
            bool GetFile = (AUrl.ToLower().IndexOf("getfile.aspx") >= 1);

            if (Default || Index || GetFile)
            {
                IsLogingIn = true;
                RedirectAddress = WebApplication.Request.RawUrl;
            }
        }

        /// <summary>
        /// Looks the user up by name first and falls back to Windows group membership only when
        /// that fails; if both fail, the lookup's own message is thrown. An IP restriction reported
        /// by whichever check succeeded also throws, so a normal return means access was granted.
        /// </summary>
        private void setWindowsUserAccess()
        {
            String AnErrMSg = "";
            bool AnIPIsRestricted = false;

            if (!FindWindowsUser(UserName, ref AnIPIsRestricted, ref AnErrMSg))
            {
                if (!ProcessUserIsInGroup(ref AnIPIsRestricted))
                    throw new Exception(AnErrMSg);
            }

            if (AnIPIsRestricted)
                throw new Exception("شما اجازه دسترسی به سيستم را از مکان (IP) فعلی نداريد.");
        }

        public bool IsCallingFromAnonymousPath()
        {
            string ACalledPath = HttpContext.Current.Request.Path.ToUpper();
            string AnAnonymousPath = SimRep.ServerPathInDb;

            if (AnAnonymousPath[AnAnonymousPath.Length - 1] != '/')
                AnAnonymousPath = AnAnonymousPath + "/";

            int i = AnAnonymousPath.LastIndexOf('/');
            int j = i - 1;
            while (AnAnonymousPath[j] != '/')
                j--;

            AnAnonymousPath = AnAnonymousPath.Substring(j, i - j + 1).ToUpper();
            return (ACalledPath.IndexOf(AnAnonymousPath) < 0);
        }

        /// <summary>
        /// Windows authentication, or a request outside the stored path segment, takes the full
        /// Windows path. The steps run in this order because the access check needs UserName, the
        /// broker choice needs IsGuest, and the filter needs the UserId set during the check.
        /// Otherwise only the login URL is recorded, and BasicAuthenticate must do the rest.
        /// </summary>
        public void processSessionUser()
        {
            if (SimRep.AuthenticationMode == TAuthenticationMode.authWindows || IsCallingFromAnonymousPath())
            {
                processWindowsUser();
                setWindowsUserAccess();
                LogInToComPlus();
                MakeUserSecurityWhereClause();
            }
            else
                processBasicUser();
        }

        /// <summary>
        /// Compares the client address with the range one octet at a time, most significant first,
        /// with each bound packed big-endian into an int. Comparison1 is client minus start and
        /// Comparison2 is client minus end; each is recomputed only while it is still zero, so the
        /// first differing octet decides. Below start or above end returns false, strictly inside
        /// both returns true early, and both bounds are inclusive. Only the first four address
        /// bytes are read.
        /// </summary>
        private bool UserIPIsInRange(int AStartIP, int AnEndIP)
        {
            byte[] UserIP = System.Net.IPAddress.Parse(WebApplication.Request.UserHostAddress).GetAddressBytes();

            byte B1 = (byte)((AStartIP & 0xFF000000) >> 24);
            byte B2 = (byte)((AnEndIP & 0xFF000000) >> 24);

            int Comparison1 = UserIP[0] - B1;
            int Comparison2 = UserIP[0] - B2;

            if (Comparison1 < 0 || Comparison2 > 0)
                return false;

            if (Comparison1 > 0 && Comparison2 < 0) // The Whole IP is in Range
                return true;

            B1 = (byte)((AStartIP & 0x00FF0000) >> 16);
            B2 = (byte)((AnEndIP & 0x00FF0000) >> 16);

            if (Comparison1 == 0)
                Comparison1 = UserIP[1] - B1;

            if (Comparison2 == 0)
                Comparison2 = UserIP[1] - B2;

            if (Comparison1 < 0 || Comparison2 > 0)
                return false;

            if (Comparison1 > 0 && Comparison2 < 0) // The Whole IP is in Range
                return true;

            B1 = (byte)((AStartIP & 0x0000FF00) >> 8);
            B2 = (byte)((AnEndIP & 0x0000FF00) >> 8);

            if (Comparison1 == 0)
                Comparison1 = UserIP[2] - B1;

            if (Comparison2 == 0)
                Comparison2 = UserIP[2] - B2;

            if (Comparison1 < 0 || Comparison2 > 0)
                return false;

            if (Comparison1 > 0 && Comparison2 < 0) // The Whole IP is in Range
                return true;

            B1 = (byte)((AStartIP & 0x000000FF));
            B2 = (byte)((AnEndIP & 0x000000FF));

            if (Comparison1 == 0)
                Comparison1 = UserIP[3] - B1;

            if (Comparison2 == 0)
                Comparison2 = UserIP[3] - B2;

            if (Comparison1 < 0 || Comparison2 > 0)
                return false;

            if (Comparison1 > 0 && Comparison2 < 0) // The Whole IP is in Range
                return true;

            // Reached only when the client address equals the start or end bound, which counts as
            // inside.
            return true;
        }

        /// <summary>
        /// Loads the profile row for the name through a parameter. It returns false with a Farsi or
        /// English message when the name is missing or the profile is not a system user. Otherwise
        /// it copies access, web-search right, id and guest flag into the session and returns true
        /// even when the IP limit fails, signalling that only through AnIPIsRestricted and a zero
        /// UserAcc.
        /// </summary>
        public bool FindWindowsUser(String AUserName, ref bool AnIPIsRestricted, ref string AnErrMsg)
        {
            AnIPIsRestricted = false;
            AnErrMsg = "";

            SqlCmd.CommandText = "Select upr_Access, upr_IsSystemUser, upr_CanSearchOnWeb, upr_ID, upr_IsGuest, upr_IPLimitIsEnabled, upr_StartIP, upr_EndIP From _UserProfiles where upr_Name = @UserName";
            SqlCmd.Parameters.Clear();
            SqlCmd.Parameters.AddWithValue("@UserName", AUserName);

            if (SqlCmd.Connection.State == System.Data.ConnectionState.Closed)
                SqlCmd.Connection.Open();

            SqlDataReader SDR = SqlCmd.ExecuteReader();
            // Clearing right after the reader opens leaves the shared command without parameters
            // for the next caller.
            SqlCmd.Parameters.Clear();
            try
            {
                if (!SDR.HasRows)
                {
                    if (ReposSession().langIsFarsi)
                        AnErrMsg = "کد کاربري وارد شده وجود ندارد: " + AUserName;
                    else
                        AnErrMsg = "Username is not valid.: " + AUserName;

                    return false;
                }

                // Column indices follow the select list: 0 access, 1 system-user flag, 2 web
                // search, 3 id, 4 guest, 5 IP limit on, 6 and 7 the range.
                SDR.Read();

                if (!SDR.GetBoolean(1))
                {
                    if (ReposSession().langIsFarsi)
                        AnErrMsg = "اين کاربر به عنوان کاربر ويندوز تعريف نشده است.: " + AUserName;
                    else
                        AnErrMsg = "This user is not defined as windows user.: " + AUserName;

                    return false;
                }

                UserName = AUserName;
                UserAcc = SDR.GetInt32(0);
                UserCanSearchFromWeb = SDR.GetBoolean(2);
                UserId = SDR.GetInt32(3);
                IsGuest = SDR.GetBoolean(4);

                if (SDR.GetBoolean(5) && !UserIPIsInRange(SDR.GetInt32(6), SDR.GetInt32(7)))
                {
                    AnIPIsRestricted = true;
                    UserAcc = 0;
                }

                // With a Redirect key in the query, the target is the raw URL text between the
                // first "'|" and the first "|'"; for "/a.aspx?Redirect=1&to='|/b.aspx|'" it is
                // "/b.aspx". When "|'" is missing or comes before the opening marker, the target
                // is empty and no redirect happens. Response.Redirect with one argument ends the
                // response, and the finally still closes the reader.
                if (WebApplication.Request.QueryString.Get("Redirect") != null)
                {
                    String AQueryString = WebApplication.Request.RawUrl;
                    int i = AQueryString.IndexOf("'|") + 2;
                    int k = AQueryString.IndexOf("|'");
                    AQueryString = (k < i) ? "" : AQueryString.Substring(i, k - i);

                    if (!String.IsNullOrEmpty(AQueryString) && IsLocalRedirectTarget(AQueryString))
                        WebApplication.Response.Redirect(AQueryString);
                }
            }
            finally
            {
                SDR.Close();
                SDR.Dispose();
            }

            return true;
        }

        /// <summary>
        /// Allows a target only if it has no control characters and either parses as an absolute
        /// http or https URL on the current request's host, or is relative with no leading "//",
        /// "/\" or "\" and no colon. "/docs/x.aspx" passes; "//other/x" and "javascript:x" do not.
        /// </summary>
        private bool IsLocalRedirectTarget(string AUrl)
        {
            foreach (char c in AUrl)
                if (char.IsControl(c))
                    return false;

            Uri AUri;
            if (Uri.TryCreate(AUrl, UriKind.Absolute, out AUri))
                return (AUri.Scheme == Uri.UriSchemeHttp || AUri.Scheme == Uri.UriSchemeHttps) &&
                       String.Equals(AUri.Host, WebApplication.Request.Url.Host, StringComparison.OrdinalIgnoreCase);

            return !AUrl.StartsWith("//") && !AUrl.StartsWith("/\\") && !AUrl.StartsWith("\\") && AUrl.IndexOf(':') < 0;
        }

        /// <summary>
        /// Walks the system group profiles in database order and takes the first one whose name is
        /// a role of the current Windows identity, copying access, web-search right and id; IsGuest
        /// is left as it was. An IP limit failure zeroes UserAcc but still returns true. The
        /// command runs without opening the connection; in setWindowsUserAccess, FindWindowsUser
        /// has opened it just before.
        /// </summary>
        public bool ProcessUserIsInGroup(ref bool AnIPIsRestricted)
        {
            AnIPIsRestricted = false;
            SqlCmd.CommandText = "Select upr_Name, upr_Access, upr_CanSearchOnWeb, upr_ID, upr_IPLimitIsEnabled, upr_StartIP, upr_EndIP From _UserProfiles " +
                     "Where upr_IsSystemUser = 1 and upr_IsGroup= 1 and upr_Name Is Not Null";
            SqlCmd.Prepare();
            SqlDataReader SDR = SqlCmd.ExecuteReader();

            try
            {
                if (!SDR.HasRows)
                    return false;

                WindowsPrincipal CurSimWindowsTypePrinciple;
                WindowsIdentity CurSimWindowsTypeIdentity = WindowsIdentity.GetCurrent();
                while (SDR.Read())
                {
                    // Get the current authenticated user.
                    CurSimWindowsTypePrinciple = new WindowsPrincipal(CurSimWindowsTypeIdentity);

                    if (CurSimWindowsTypePrinciple.IsInRole(SDR.GetString(0)))
                    {
                        UserAcc = SDR.GetInt32(1);
                        UserCanSearchFromWeb = SDR.GetBoolean(2);
                        UserId = SDR.GetInt32(3);

                        if (SDR.GetBoolean(4) && !UserIPIsInRange(SDR.GetInt32(5), SDR.GetInt32(6)))
                        {
                            AnIPIsRestricted = true;
                            UserAcc = 0;
                        }

                        return true;
                    }
                }
            }
            finally
            {
                SDR.Close();
                SDR.Dispose();
            }

            return false;
        }

        /// <summary>
        /// Checks a name and password against the profile row and returns false without setting any
        /// flag when the name is unknown or the password differs. A NULL stored password matches
        /// only an empty one, by exact case-sensitive comparison. Unlike the Windows lookup, an IP
        /// limit failure rejects the login. The profile values are stored only after both checks
        /// pass; then the broker login runs, and a broker failure is reported through AServerIsDown
        /// and its message, not thrown.
        /// </summary>
        public bool BasicAuthenticate(String AUserName, String APass, ref bool AServerIsDown, ref string AServerIsDownMsg, ref bool AnIPIsRestricted)
        {
            AServerIsDown = false;
            AServerIsDownMsg = String.Empty;
            AnIPIsRestricted = false;

            SqlCmd.CommandText = "Select upr_Password, upr_Access, upr_CanSearchOnWeb, upr_Id, upr_IsGuest, upr_IPLimitIsEnabled, upr_StartIP, upr_EndIP From _UserProfiles where upr_Name = @UserName";
            SqlCmd.Parameters.Clear();
            SqlCmd.Parameters.AddWithValue("@UserName", AUserName);

            if (SqlCmd.Connection.State == System.Data.ConnectionState.Closed)
                SqlCmd.Connection.Open();

            SqlDataReader SDR = SqlCmd.ExecuteReader();
            SqlCmd.Parameters.Clear();
            string APassInDb;
            try
            {
                if (!SDR.HasRows)
                    return false;

                SDR.Read();

                if (SDR.IsDBNull(0))
                    APassInDb = "";
                else
                    APassInDb = SDR.GetString(0);

            if (APassInDb != APass)
                    return false;

                if (SDR.GetBoolean(5) && !UserIPIsInRange(SDR.GetInt32(6), SDR.GetInt32(7)))
                {
                    AnIPIsRestricted = true;
                    UserAcc = 0;
                    return false;
                }

                UserName = AUserName;
                UserAcc = SDR.GetInt32(1);
                UserCanSearchFromWeb = SDR.GetBoolean(2);
                UserId = SDR.GetInt32(3);
                IsGuest = SDR.GetBoolean(4);
                try
                {
                    LogInToComPlus();
                }
                catch (Exception ex)
                {
                    AServerIsDown = true;
                    AServerIsDownMsg = ex.Message;
                    return false;
                }
            }
            finally
            {
                SDR.Close();
                SDR.Dispose();
            }

            // Runs after the finally has closed the reader, because it opens another reader on the
            // same shared command and connection.
            MakeUserSecurityWhereClause();

            return true;
        }

        /// <summary>
        /// Builds a SQL condition on do_* columns from the detail rows of the user's profile and of
        /// its group, ordered by access type. Each row's non-null department, kind, type and type
        /// group are ANDed together. A row of type 0 is ORed into the allowed list, which starts by
        /// allowing objects with no department; any other non-null type is added to the rejected
        /// list as a NOT. Rows with a NULL access type are ignored.
        /// </summary>
        public void MakeUserSecurityWhereClause()
        {
            SqlDataReader SDR;
            String AConditionForAcceptedAccess = "(do_Dept is null)";
            String AConditionForRejectedAccess = "";
            UserSecurityWhereClause = "";

            if (UserId <= 0)
                return;

            SqlCmd.CommandText = "select upd_Dept, upd_ContentKind, upd_ContentType, upd_ContentTypeGroup, upd_AccType from _UserProfileDetails, _UserProfiles " +
                                   "where (upr_Id = " + UserId.ToString() + ") and ((upd_Profile = upr_Id) or (upd_Profile = upr_Group)) order by upd_AccType";
            if (SqlCmd.Connection.State == System.Data.ConnectionState.Closed)
                SqlCmd.Connection.Open();

            SDR = SqlCmd.ExecuteReader();

            try
            {
                if (SDR.HasRows)
                {
                    String ACondition;
                    while (SDR.Read())
                    {
                        ACondition = "";
                        if (!SDR.IsDBNull(0))
                            ACondition = ACondition + " and (do_Dept is not null) and (do_Dept = " + SDR.GetInt32(0).ToString() + ")";

                        if (!SDR.IsDBNull(1))
                            ACondition = ACondition + " and (do_ContentKind is not null) and (do_ContentKind = " + SDR.GetInt32(1).ToString() + ")";

                        if (!SDR.IsDBNull(2))
                            ACondition = ACondition + " and (do_ContentType is not null) and (do_ContentType = " + SDR.GetInt32(2).ToString() + ")";

                        if (!SDR.IsDBNull(3))
                            ACondition = ACondition + " and (do_ContentType is not null) and (do_ContentType in (select cnt_ID from _ContentTypes where cnt_Group = " + SDR.GetInt32(3).ToString() + "))";

                        // Strips the leading " and " (five characters) so the row condition starts
                        // with its first test.
                        if (!String.IsNullOrEmpty(ACondition))
                            ACondition = ACondition.Substring(5);

                        if (!SDR.IsDBNull(4))
                        {
                            if (SDR.GetInt32(4) == 0)
                            {
                                // A type-0 row with no criteria lets everything through (1=1); a
                                // rejecting row with no criteria, below, blocks everything (1=0).
                                if (String.IsNullOrEmpty(ACondition))
                                    AConditionForAcceptedAccess = AConditionForAcceptedAccess + " or (1=1)";
                                else
                                    AConditionForAcceptedAccess = AConditionForAcceptedAccess + " or (" + ACondition + ")";
                            }
                            else
                            {
                                if (String.IsNullOrEmpty(ACondition))
                                    AConditionForRejectedAccess = AConditionForRejectedAccess + " and (1=0)";
                                else
                                    AConditionForRejectedAccess = AConditionForRejectedAccess + " and (not (" + ACondition + "))";
                            }
                        }
                    }
                }
            }
            finally
            {
                SDR.Close();
                SDR.Dispose();
            }

            if (!String.IsNullOrEmpty(AConditionForRejectedAccess))
                AConditionForRejectedAccess = AConditionForRejectedAccess.Substring(5);

            // With no rows the result is "((do_Dept is null))". Rows (Dept 3, type 0) and
            // (ContentKind 7, type 1) give "(((do_Dept is null) or ((do_Dept is not null) and
            // (do_Dept = 3))) and ((not ((do_ContentKind is not null) and (do_ContentKind =
            // 7)))))".
            if (String.IsNullOrEmpty(AConditionForRejectedAccess))
                UserSecurityWhereClause = "(" + AConditionForAcceptedAccess + ")";
            else
                UserSecurityWhereClause = "((" + AConditionForAcceptedAccess + ") and (" + AConditionForRejectedAccess + "))";
        }

        /// <summary>
        /// True when the object with this id exists and, if a security condition has been built,
        /// passes it; an empty condition checks existence only.
        /// </summary>
        public bool UserHasQueryAccess(int ADOKey)
        {
            SqlCmd.CommandText = "select do_ID from _DigitalObjects where (do_Id = " + ADOKey.ToString() + ")";
            if (!String.IsNullOrEmpty(UserSecurityWhereClause))
                SqlCmd.CommandText += " and " + UserSecurityWhereClause;

            if (SqlCmd.Connection.State == System.Data.ConnectionState.Closed)
                SqlCmd.Connection.Open();

            SqlDataReader SDR = SqlCmd.ExecuteReader();
            try
            {
                return SDR.HasRows;
            }
            finally
            {
                SDR.Close();
                SDR.Dispose();
            }
        }

        public string FindAnonymousUserName()
        {
            byte[] UserIP = System.Net.IPAddress.Parse(WebApplication.Request.UserHostAddress).GetAddressBytes();

            uint UserIPInInt = 0;
            for (int i = 0; i <= 3; i++)
                UserIPInInt = UserIPInInt * 256 + UserIP[i];

            SqlCmd.CommandText = "select upr_Name from _UserProfiles where (upr_IsSystemUser=0) and (IsNull(upr_Password, '')= '') and (upr_IPLimitIsEnabled=1) and (" + UserIPInInt.ToString() +
                                 " >= (case when upr_StartIP>=0 then upr_StartIP else 4294967296+upr_StartIP end)) and (" + UserIPInInt.ToString() +
                                 " <= (case when upr_EndIP>=0 then upr_EndIP else 4294967296+upr_EndIP end))";
            SqlCmd.Prepare();
            SqlDataReader SDR = SqlCmd.ExecuteReader();

            try
            {
                if (!SDR.HasRows)
                    return "";

                SDR.Read();

                if (SDR.IsDBNull(0))
                    return "";
                else
                    return SDR.GetString(0);
            }
            finally
            {
                SDR.Close();
                SDR.Dispose();
            }
        }

        /// <summary>
        /// Writes only the access log entry, taking the guest flag from the current request's
        /// container.
        /// </summary>
        public void OnlyLogAccess(TRepFile AFile, int ALogKind)
        {
            SimRep.LogAccess(UserId, AFile.FileID, DateTime.Now, WebApplication.Request.UserHostAddress, AFile.Size, ReposSession().IsGuest, ALogKind);
        }

        /// <summary>
        /// A file with a content URL is logged as a download and answered with a redirect, which
        /// ends the response. Otherwise the body is written here, with headers built from the file
        /// record, and logged afterwards as a file or thumbnail download.
        /// </summary>
        public void SendFile(TRepFile AFile, bool ASendThumb)
        {
            if (!String.IsNullOrEmpty(AFile.FileContentUrl))
            {
                SimRep.LogAccess(UserId, AFile.FileID, DateTime.Now, WebApplication.Request.UserHostAddress, AFile.Size, ReposSession().IsGuest, LogKindConsts.DownloadFile);

                WebApplication.Response.Redirect(AFile.FileContentUrl);
                return;
            }

            WebApplication.Response.ClearContent();

            String AContentDisposition = ReposSession().SimRep.getFileDispositionString(AFile.ContentType);
            // Thumbnails keep the file name with ".JPG" appended; an empty name leaves the
            // repository's disposition string unchanged.
            if (!String.IsNullOrEmpty(AFile.FileName))
            {
                if (ASendThumb)
                    AContentDisposition = AContentDisposition + ";FileName=" + AFile.FileName + ".JPG";
                else
                    AContentDisposition = AContentDisposition + ";FileName=" + AFile.FileName + AFile.Extension;
            }

            WebApplication.Response.AddHeader("Content-Disposition", AContentDisposition);
            // Content-Length and the write below both use AFile.Size, so FileData must hold at
            // least that many bytes, for a file or a thumbnail.
            WebApplication.Response.AddHeader("Content-Length", AFile.Size.ToString());
            WebApplication.Response.AddHeader("Accept-Ranges", "bytes");

            String AContentType;
            if (ASendThumb)
                AContentType = "IMAGE/JPEG";
            else
                AContentType = AFile.ExtensionToFileType();

            if (!String.IsNullOrEmpty(AContentType))
                WebApplication.Response.ContentType = AContentType;

            WebApplication.Response.OutputStream.Write(AFile.FileData, 0, AFile.Size);

            int ALogKind;
            if (ASendThumb) ALogKind = LogKindConsts.DownloadThumbnail; else ALogKind = LogKindConsts.DownloadFile;

            SimRep.LogAccess(UserId, AFile.FileID, DateTime.Now, WebApplication.Request.UserHostAddress, AFile.Size, ReposSession().IsGuest, ALogKind);
        }

        /// <summary>
        /// Header kind 1 sends the center icon and kind 2 the center banner. Any other kind, or a
        /// null image, writes nothing and lets the page carry on; when an image is sent,
        /// Response.End stops the rest of the request.
        /// </summary>
        public void SendImage()
        {
            byte[] AnImage = null;

            if (ReposSession().SimRep.HeaderKind == 1)
                AnImage = ReposSession().SimRep.CenterIcon;
            else if (ReposSession().SimRep.HeaderKind == 2)
                AnImage = ReposSession().SimRep.CenterBanner;

            if (AnImage != null)
            {
                WebApplication.Response.ClearContent();
                WebApplication.Response.Charset = string.Empty;
                WebApplication.Response.Cache.SetCacheability(HttpCacheability.NoCache);
                WebApplication.Response.ContentType = "";

                // Send it to require content type of client
                WebApplication.Response.BinaryWrite(AnImage);
                WebApplication.Response.Flush();
                WebApplication.Response.End();
            }
        }
    }

    /// <summary>
    /// Each holder starts with new, empty SearchResult and SearchQuery objects, so its properties
    /// are non-null unless a caller sets null.
    /// </summary>
    public class SearchHolder
    {
        protected int _searchkey;
        public int SearchKey
        {
            get { return _searchkey; }
            set { _searchkey = value; }
        }


        public RequestProcessor.SearchResult SearchResults
        {
            get { return _searchResults; }
            set { _searchResults = value; }
        }
        public SearchQuery SearchQuerys
        {
            get { return _searchQuerys; }
            set { _searchQuerys = value; }
        }

        protected RequestProcessor.SearchResult _searchResults = new RequestProcessor.SearchResult();
        protected SearchQuery _searchQuerys = new SearchQuery();

    }

    public class SearchQuery : IEquatable<SearchQuery>
    {
        protected string _reqXMLText;
        public string ReqXMLText
        {
            get { return _reqXMLText; }
            set { _reqXMLText = value; }
        }
        protected XmlNodeList _reqQuery;
        public XmlNodeList ReqQuery
        {
            get { return _reqQuery; }
            set { _reqQuery = value; }
        }

        protected int _startIndex;
        public int StartIndex
        {
            get { return _startIndex; }
            set { _startIndex = value; }
        }
        /// <summary>
        /// Two queries are equal when their ReqQuery lists hold the same outer XML in any order,
        /// with each node of the other list matched at most once; ReqXMLText and StartIndex are
        /// ignored. [A,B,A] equals [A,A,B], but [A,A,B] against [A,B,B] matches only two nodes and
        /// is unequal. Both node lists, and other, must be non-null.
        /// </summary>
        public bool Equals(SearchQuery other)
        {
            int AEqNodesCount = 0;
            if (_reqQuery.Count != other._reqQuery.Count) return false;

            List<XmlNode> AMatchedNodes = new List<XmlNode>();
            foreach (XmlNode node1 in _reqQuery)
            {
                foreach (XmlNode node2 in other._reqQuery)
                {
                    // Matched nodes are tracked by reference, so duplicates in the other list pair
                    // up one to one.
                    if (node1.OuterXml == node2.OuterXml && !AMatchedNodes.Contains(node2))
                    {
                        AMatchedNodes.Add(node2);
                        AEqNodesCount++;
                        break;
                    }
                }
            }
            if (AEqNodesCount == other._reqQuery.Count) return true;
            return false;
        }
    }
}

using System;
using System.Collections.Specialized;
using System.Data.SqlClient;
using ReposSession;
using RepositoryWebConsts;

namespace UserAccess
{
    /// <summary>
    /// Decides the signed-in user's access to one file from the rows of _UserProfileDetails of the
    /// user and the user's group, with the same rules that TReposSession.MakeUserSecurityWhereClause
    /// applies to searches: upd_AccType 0 allows, 1 denies, 2 gives limited access.
    /// </summary>
    public class TUserAccessManager
    {
        private SqlConnection FConnection;
        private NameValueCollection FExtraQueryString = new NameValueCollection();

        /// <summary>
        /// The user's access level when the analyzer was made.
        /// </summary>
        public int AccKey { get; set; }

        /// <summary>
        /// Parameters added to every analyzed file request; none are needed for full access.
        /// </summary>
        public NameValueCollection ExtraQueryString { get { return FExtraQueryString; } }

        public void Init(Encapsulator.TEncapsulator AnEncapsulator, SqlConnection AConnection)
        {
            FConnection = AConnection;
        }

        private SqlCommand NewCommand(string ACommandText)
        {
            if (FConnection.State == System.Data.ConnectionState.Closed)
                FConnection.Open();
            return new SqlCommand(ACommandText, FConnection);
        }

        /// <summary>
        /// A denying row wins over a limiting one, which wins over an allowing one; with no matching
        /// row a file without a department is allowed. ADetailId is the limiting row's upd_ID.
        /// </summary>
        public TAccTypes RequestFileAccess(int AContentType, int AContentKind, int ADept, int ADOId, out int ADetailId)
        {
            ADetailId = 0;
            int AUserId = TReposSession.ReposSession().UserId;
            if (AUserId <= 0)
                return TAccTypes.atAllow;

            bool AllowRow = false, LimitRow = false;
            using (SqlCommand cmd = NewCommand("select upd_ID, upd_AccType from _UserProfileDetails, _UserProfiles " +
                "where (upr_Id = @UserId) and ((upd_Profile = upr_Id) or (upd_Profile = upr_Group)) and (upd_AccType is not null)" +
                " and ((upd_Dept is null) or (upd_Dept = @Dept)) and ((upd_ContentKind is null) or (upd_ContentKind = @Kind))" +
                " and ((upd_ContentType is null) or (upd_ContentType = @Type))" +
                " and ((upd_ContentTypeGroup is null) or (upd_ContentTypeGroup in (select cnt_Group from _ContentTypes where cnt_ID = @Type)))"))
            {
                cmd.Parameters.AddWithValue("@UserId", AUserId);
                cmd.Parameters.AddWithValue("@Dept", ADept);
                cmd.Parameters.AddWithValue("@Kind", AContentKind);
                cmd.Parameters.AddWithValue("@Type", AContentType);
                using (SqlDataReader SDR = cmd.ExecuteReader())
                    while (SDR.Read())
                        switch ((TAccTypes)SDR.GetInt32(1))
                        {
                            case TAccTypes.atAllow: AllowRow = true; break;
                            case TAccTypes.atLimited:
                                if (!LimitRow) ADetailId = SDR.GetInt32(0);
                                LimitRow = true;
                                break;
                            default: return TAccTypes.atDeny;
                        }
            }
            if (LimitRow)
                return TAccTypes.atLimited;
            return (AllowRow || ADept == 0) ? TAccTypes.atAllow : TAccTypes.atDeny;
        }

        /// <summary>
        /// Throws the localized refusal unless the user has full access to the whole file; a guest
        /// reaches thumbnails only, and a user whose access level (the session's, AccKey is read
        /// before sign-in) is below 1 nothing. With limited access the request is turned to the page
        /// viewer (cmd=WPV, which the analyzer then runs alone), whose handler applies the limits.
        /// </summary>
        public void CheckFileAccessbiltiy(int AFileID)
        {
            TReposSession ASession = TReposSession.ReposSession();
            FExtraQueryString.Clear();
            if (ASession.IsGuest)
                throw new Exception(String.Format(ASession.langIsFarsi ? Msgs.sGuestAccessLimited : Msgs.sEGuestAccessLimited, ASession.UserName));
            if (ASession.UserAcc < 1)
                throw new Exception(ASession.langIsFarsi ? Msgs.sAccDenied : Msgs.sEAccDenied);

            int AType = 0, AKind = 0, ADept = 0, ADetailId;
            using (SqlCommand cmd = NewCommand("select do_ContentType, do_ContentKind, do_Dept from _DigitalObjects where do_ID = @ID"))
            {
                cmd.Parameters.AddWithValue("@ID", AFileID);
                using (SqlDataReader SDR = cmd.ExecuteReader())
                    if (SDR.Read())
                    {
                        if (!SDR.IsDBNull(0)) AType = SDR.GetInt32(0);
                        if (!SDR.IsDBNull(1)) AKind = SDR.GetInt32(1);
                        if (!SDR.IsDBNull(2)) ADept = SDR.GetInt32(2);
                    }
            }
            TAccTypes AnAccess = RequestFileAccess(AType, AKind, ADept, AFileID, out ADetailId);
            if (AnAccess == TAccTypes.atLimited)
                FExtraQueryString["cmd"] = "WPV";
            else if (AnAccess != TAccTypes.atAllow)
                throw new Exception(ASession.langIsFarsi ? Msgs.sAccDenied : Msgs.sEAccDenied);
        }

        /// <summary>
        /// Reads the page viewer's limits from the limiting row; false when the row is missing.
        /// </summary>
        public bool UserHasWPVLimitedAccess(int ADetailId, out int AQuality, out int ADepth, out int ASecurityKind,
            out int ASecurityParam, out bool AnAllowAnnotation, out int ADuration, out int AVSSecurityKind, out int AVSSecurityParam)
        {
            AQuality = 1; ADepth = 8; ASecurityKind = 0; ASecurityParam = 0; AnAllowAnnotation = false;
            ADuration = 0; AVSSecurityKind = 0; AVSSecurityParam = 0;
            using (SqlCommand cmd = NewCommand("select upd_WPVQuality, upd_WPVDepth, upd_WPVSecurityKind, upd_WPVSecurityParam, " +
                "upd_WPVAllowAnnotation, upd_Duration, upd_VSSecurityKind, upd_VSSecurityParam from _UserProfileDetails where upd_ID = @ID"))
            {
                cmd.Parameters.AddWithValue("@ID", ADetailId);
                using (SqlDataReader SDR = cmd.ExecuteReader())
                {
                    if (!SDR.Read())
                        return false;
                    AQuality = SDR.GetInt32(0);
                    ADepth = SDR.GetInt32(1);
                    ASecurityKind = SDR.GetInt32(2);
                    ASecurityParam = SDR.GetInt32(3);
                    AnAllowAnnotation = SDR.GetBoolean(4);
                    ADuration = SDR.GetInt32(5);
                    AVSSecurityKind = SDR.GetInt32(6);
                    AVSSecurityParam = SDR.GetInt32(7);
                }
            }
            return true;
        }
    }
}

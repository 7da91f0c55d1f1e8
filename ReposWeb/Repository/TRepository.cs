/*
 * Reads and writes digital-object rows in a SQL Server database, along with their page-view word
 * index and notes, access logs and content-type dispositions, and holds service settings loaded
 * when an instance is created. The constructor stores a connection and a data adapter, then fills
 * settings from _obbera_SysInf, the mount-point map, the _WebTemplate display settings and a
 * remotely fetched BCUrl, in that order. Every query reuses one of the adapter's four command
 * objects by overwriting its CommandText, and each method closes its reader before returning, so
 * the next call finds the command free. PrepareConn opens the shared connection on demand, and
 * this class never closes it. The page-view searches build their SQL into the shared SelectCommand
 * and then hand off to _DoSearchWebPageView, which turns the hits into comma-separated text scaled
 * to a requested page width.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using System.Collections.Generic;
using System.Drawing;
using System.Text;
using System.Web;
using System.Web.UI;
using System.Net;
using System.Xml;
using WebPageView;

namespace Repository
{
    /// <summary>
    /// Callers must supply an adapter whose SelectCommand, InsertCommand, UpdateCommand and
    /// DeleteCommand already exist and run on the given connection, because the methods only set
    /// CommandText and parameters before executing. Those command objects are shared by every
    /// method, so two calls on one instance must not run at the same time.
    /// </summary>
    public class TRepository
    {
        /// <summary>
        /// Starts as an empty string, so TempFolder returns an empty string rather than null when
        /// _obbera_SysInf has no row and GetSysInf returns early.
        /// </summary>
        private String FTempFolder = String.Empty;

        /// <summary>
        /// آدرس مورد استفاده در سرويس
        /// </summary>
        public string RealServerUrl;
        /// <summary>
        /// آدرس حقیقی سرور
        /// </summary>
        public string RealServerAddr;
        /// <summary>
        /// جهت ثبت تاريخچه فعاليت هاي انجام شده بر روي پايگاه هستند
        /// </summary>
        public bool LogIsEnabled;
        /// <summary>
        /// Read from nsasys_LogGuestIsEnabled, and a NULL column leaves it false. LogAccess checks
        /// it only for guest entries, and only after LogIsEnabled is true.
        /// </summary>
        public bool LogGuestIsEnabled;
        /// <summary>
        /// آدرس سرويس در پایگاه
        /// </summary>
        public string ServerPathInDb;
        /// <summary>
        /// These four strings come from nsasys_SimorghBrokerURL, nsasys_SimorghServerName,
        /// nsasys_SimorghUserName and nsasys_SimorghPassword. GetSysInf turns a NULL column into an
        /// empty string rather than null.
        /// </summary>
        public string SimorghBrokerUrl;
        public string SimorghServerName;
        public string SimorghBrokerUID;
        public string SimorghBrokerPWD;
        /// <summary>
        /// Comes from nsasys_DOSecurityInheritable, and a NULL column gives false.
        /// </summary>
        public bool DOSecurityInheritable;
        /// <summary>
        /// CenterName is read from nsasys_Name and CenterEName from nsasys_OtherName; each is empty
        /// when its column is NULL.
        /// </summary>
        public string CenterName;
        public string CenterEName;
        /// <summary>
        /// Comes from nsasys_WPVIsEmbed. Unlike most settings it has no else branch, so a NULL
        /// column leaves the default false.
        /// </summary>
        public bool WPVIsEmbed;
        /// <summary>
        /// Base folder put in front of stored page-view file names in GetWebPageViewInfo. GetSysInf
        /// adds a trailing backslash when the path is not empty, so plain concatenation with a file
        /// name gives a full path.
        /// </summary>
        public string WPVPath;
        /// <summary>
        /// Set by GetBrainCenterInfo from the remote XML response. It becomes empty after any
        /// failure there, and stays unchanged (null on first construction) when the response is
        /// empty or lacks the expected node.
        /// </summary>
        public string BCUrl;
        /// <summary>
        /// RealFileValidity and IndexSleepTime come from nsasys_RealFileValidity and
        /// nsasys_IndexSleepTime; a NULL column leaves them at 0.
        /// </summary>
        public int RealFileValidity;
        public int IndexSleepTime;

        /// <summary>
        /// Supplies the command objects that every query here reuses. Each call overwrites its
        /// CommandText, so no method depends on text left by another, except the hand-off from the
        /// search methods into _DoSearchWebPageView.
        /// </summary>
        private SqlDataAdapter FDataAdapter;
        /// <summary>
        /// PrepareConn opens it lazily before each command. Nothing in this class closes it, so its
        /// lifetime belongs to whoever created it.
        /// </summary>
        private SqlConnection FConnection;
        /// <summary>
        /// Written only by GetSysInf through IntToAuthMode, with authBasic when the column is NULL;
        /// the public property is read-only.
        /// </summary>
        private TAuthenticationMode FAuthenticationMode;
        /// <summary>
        /// FIndexPath and FIndexTopCount mirror nsasys_IndexPath and nsasys_IndexTopCount and stay
        /// null and 0 when those columns are NULL. They are exposed read-only through IndexPath and
        /// IndexTopCount.
        /// </summary>
        private string FIndexPath;
        private int FIndexTopCount;


        // رشته هاي ارتباطي لازم براي بازگشايي ارتباط با پايگاه داده

        public SqlConnection Connection
        {
            get
            {
                return FConnection;
            }
            // Only stores the reference. PrepareConn opens this object, so the adapter's commands
            // must be bound to the same connection for that opening to help them.
            set
            {
                FConnection = value;
            }
        }

        public SqlDataAdapter DataAdapter
        {
            get
            {
                return FDataAdapter;
            }
            // Replacing the adapter sends every later query to its commands, which must already be
            // attached to Connection.
            set
            {
                FDataAdapter = value;
            }
        }
        /// <summary>
        /// Filled from nsasys_TempFolder by GetSysInf. It is empty when the column is NULL or no
        /// settings row exists.
        /// </summary>
        public string TempFolder
        {
            get
            {
                return FTempFolder;
            }

            set
            {
                FTempFolder = value;
            }
        }

        /// <summary>
        /// Derived from nsasys_AutheMode: 0 gives authBasic, any other number gives authWindows,
        /// and NULL gives authBasic.
        /// </summary>
        public TAuthenticationMode AuthenticationMode
        {
            get
            {
                return FAuthenticationMode;
            }
        }
        
        //-----------
        public int HeaderKind
        {
            // HeaderKind and the template values below are loaded once by GetWebTemplate from the
            // first _WebTemplate row; NULL integer columns become 0.
            get
            {
                return m_HeaderKind;
            }

            set
            {
                m_HeaderKind = value;
            }
        }

        /// <summary>
        /// Raw image bytes from wtp_CenterIcon, or null when the column is NULL or there is no
        /// template row. CenterBanner works the same way for wtp_CenterBanner.
        /// </summary>
        public byte[] CenterIcon
        {
            get
            {
                return m_CenterIcon;
            }

            set
            {
                m_CenterIcon = value;
            }
        }

        public byte[] CenterBanner
        {
            get
            {
                return m_CenterBanner;
            }

            set
            {
                m_CenterBanner = value;
            }
        }

        /// <summary>
        /// Comes from wtp_BriefDescKind and is paired with BriefFields, which names the columns for
        /// the brief view.
        /// </summary>
        public int BriefDescKind
        {
            get
            {
                return m_BriefDescKind;
            }

            set
            {
                m_BriefDescKind = value;
            }
        }
        public string BriefFields
        {
            get
            {
                // A null or empty stored list falls back to the built-in list below, so the getter
                // returns a non-empty list unless a caller set one. GetWebTemplate stores
                // String.Empty for a NULL wtp_BriefFields, which lands in this fallback.
                if (!String.IsNullOrEmpty(m_BriefFields))
                {
                    return m_BriefFields;
                }
                // Default brief column list. FullFields, TreeHeaderFields and TreeMainFields use
                // the same list with do_Notes added at the end.
                return "do_ID, do_ParentKey, do_GUID, do_FileName, do_Extension, do_Size, do_ContentType, do_ContentKind, do_Dept, do_Description, do_Tag, do_Code, do_Level, do_CreateDate, do_ModifiedDate, do_GUID, do_BrainCenterId, do_version, do_versiondesc, do_url, do_wpvPageCount, do_wpvDuration";
            }

            set
            {
                m_BriefFields = value;
            }
        }

        public int FullDescKind
        {
            get
            {
                return m_FullDescKind;
            }

            set
            {
                m_FullDescKind = value;
            }
        }

        public string FullFields
        {
            get
            {
                // Same fallback rule as BriefFields: null or empty stored text returns the default
                // list that ends in do_Notes.
                if (!String.IsNullOrEmpty(m_FullFields))
                {
                    return m_FullFields;
                }
                return "do_ID, do_ParentKey, do_GUID, do_FileName, do_Extension, do_Size, do_ContentType, do_ContentKind, do_Dept, do_Description, do_Tag, do_Code, do_Level, do_CreateDate, do_ModifiedDate, do_GUID, do_BrainCenterId, do_version, do_versiondesc, do_url, do_wpvPageCount, do_wpvDuration, do_Notes";
            }

            set
            {
                m_FullFields = value;
            }
        }
        public int TreeHeaderDescKind
        {
            get
            {
                return m_TreeHeaderDescKind;
            }

            set
            {
                m_TreeHeaderDescKind = value;
            }
        }

        public string TreeHeaderFields
        {
            get
            {
                // Falls back like FullFields when wtp_TreeHeaderFields was NULL or empty.
                if (!String.IsNullOrEmpty(m_TreeHeaderFields))
                {
                    return m_TreeHeaderFields;
                }
                return "do_ID, do_ParentKey, do_GUID, do_FileName, do_Extension, do_Size, do_ContentType, do_ContentKind, do_Dept, do_Description, do_Tag, do_Code, do_Level, do_CreateDate, do_ModifiedDate, do_GUID, do_BrainCenterId, do_version, do_versiondesc, do_url, do_wpvPageCount, do_wpvDuration, do_Notes";
            }

            set
            {
                m_TreeHeaderFields = value;
            }
        }

        /// <summary>
        /// Comes from wtp_TreeListDescKind. Unlike the other tree settings it has no field list to
        /// go with it.
        /// </summary>
        public int TreeListDescKind
        {
            get
            {
                return m_TreeListDescKind;
            }

            set
            {
                m_TreeListDescKind = value;
            }
        }

        public int TreeMainDescKind
        {
            get
            {
                return m_TreeMainDescKind;
            }

            set
            {
                m_TreeMainDescKind = value;
            }
        }

        public string TreeMainFields
        {
            get
            {
                // Falls back to the default list ending in do_Notes when wtp_TreeMainFields was
                // NULL or empty.
                if (!String.IsNullOrEmpty(m_TreeMainFields))
                {
                    return m_TreeMainFields;
                }
                return "do_ID, do_ParentKey, do_GUID, do_FileName, do_Extension, do_Size, do_ContentType, do_ContentKind, do_Dept, do_Description, do_Tag, do_Code, do_Level, do_CreateDate, do_ModifiedDate, do_GUID, do_BrainCenterId, do_version, do_versiondesc, do_url, do_wpvPageCount, do_wpvDuration, do_Notes";
            }

            set
            {
                m_TreeMainFields = value;
            }
        }
        //=========
        private int m_HeaderKind;
        /// <summary>
        /// Backing fields for the template properties, written only by GetWebTemplate and the
        /// property setters. Before a template row is read, the byte arrays are null and the field
        /// lists trigger the getters' defaults.
        /// </summary>
        private byte[] m_CenterIcon;
        private byte[] m_CenterBanner;
        private int m_BriefDescKind;
        private string m_BriefFields;
        private int m_FullDescKind;
        private string m_FullFields;
        private int m_TreeHeaderDescKind;
        private string m_TreeHeaderFields;
        private int m_TreeListDescKind;
        private int m_TreeMainDescKind;
        private string m_TreeMainFields;

        /// <summary>
        /// دريافت اطلاعات از جدول تنظيمات وب
        /// </summary>
        void GetWebTemplate()
        {
            // The column order in this SELECT sets the ordinals 0 to 11 read below, so a new
            // column must go at the end or every later index must shift with it.
            FDataAdapter.SelectCommand.CommandText = "SELECT wtp_HeaderKind, wtp_CenterIcon, wtp_CenterBanner, wtp_BriefDescKind,"
                 + "wtp_BriefFields, wtp_FullDescKind, wtp_FullFields, wtp_TreeHeaderDescKind, wtp_TreeHeaderFields,"
                 + "wtp_TreeListDescKind, wtp_TreeMainDescKind, wtp_TreeMainFields FROM _WebTemplate";
            // The SELECT text is set before the connection is prepared because the command object
            // is shared with the other loaders.
            PrepareConn();
            SqlDataReader LDataReader = FDataAdapter.SelectCommand.ExecuteReader();
            try
            {
                // With no template row, every m_ field keeps its prior value (zero or null), so
                // the getters return their defaults. When several rows exist, only the first is
                // read.
                if (!LDataReader.Read())
                    return;
                // Each column is checked for NULL before a typed getter, because GetInt32 and
                // GetString throw SqlNullValueException on a NULL value. NULL maps to 0, null or
                // String.Empty.
                if (!LDataReader.IsDBNull(0))
                {
                    m_HeaderKind = LDataReader.GetInt32(0);
                }
                else
                {
                    m_HeaderKind = 0;
                }
                if (!LDataReader.IsDBNull(1))
                {
                    m_CenterIcon = (Byte[])LDataReader.GetValue(1);
                }
                else
                {
                    m_CenterIcon = null;
                }
                if (!LDataReader.IsDBNull(2))
                {
                    m_CenterBanner = (Byte[])LDataReader.GetValue(2);
                }
                else
                {
                    m_CenterBanner = null;
                }
                if (!LDataReader.IsDBNull(3))
                {
                    m_BriefDescKind = LDataReader.GetInt32(3);
                }
                else
                {
                    m_BriefDescKind = 0;
                }
                if (!LDataReader.IsDBNull(4))
                {
                    m_BriefFields = LDataReader.GetString(4);
                }
                else
                {
                    m_BriefFields = String.Empty;
                }
                if (!LDataReader.IsDBNull(5))
                {
                    m_FullDescKind = LDataReader.GetInt32(5);
                }
                else
                {
                    m_FullDescKind = 0;
                }
                if (!LDataReader.IsDBNull(6))
                {
                    m_FullFields = LDataReader.GetString(6);
                }
                else
                {
                    m_FullFields = String.Empty;
                }
                if (!LDataReader.IsDBNull(7))
                {
                    m_TreeHeaderDescKind = LDataReader.GetInt32(7);
                }
                else
                {
                    m_TreeHeaderDescKind = 0;
                }
                if (!LDataReader.IsDBNull(8))
                {
                    m_TreeHeaderFields = LDataReader.GetString(8);
                }
                else
                {
                    m_TreeHeaderFields = String.Empty;
                }
                if (!LDataReader.IsDBNull(9))
                {
                    m_TreeListDescKind = LDataReader.GetInt32(9);
                }
                else
                {
                    m_TreeListDescKind = 0;
                }
                if (!LDataReader.IsDBNull(10))
                {
                    m_TreeMainDescKind = LDataReader.GetInt32(10);
                }
                else
                {
                    m_TreeMainDescKind = 0;
                }
                if (!LDataReader.IsDBNull(11))
                {
                    m_TreeMainFields = LDataReader.GetString(11);
                }
                else
                {
                    m_TreeMainFields = String.Empty;
                }
            }
            finally
            {
                // The finally block also runs on the early return above, so the reader is closed
                // before the constructor's next loader reuses the command.
                LDataReader.Close();
                LDataReader.Dispose();
            }

        }

        public int AddFile(TRepFile AFileInfo)
        {
            // do_ModifiedDate and do_CreateDate both get the web server's current local time
            // formatted as yyyy/MM/dd HH:mm:ss. The trailing Select @Res = @@Identity runs in the
            // same batch as the insert, so @Res gets the identity from this statement's session.
            String LCommandText = "Insert Into _DigitalObjects (do_ParentKey, do_FileName, do_Size, do_Extension, "
                + "do_Description, "
                + "do_Bin, do_ModifiedDate, do_CreateDate, do_Version, "
                + "do_VersionDesc, do_VersionCollection, do_ContentType, do_ContentKind, do_Dept, do_Code, do_Level) " +
                " values(" + DBUtils.CmdBldr.NullIfEmpty(AFileInfo.ParentKey)
                    + ", " + DBUtils.CmdBldr.AddQouted(AFileInfo.FileName)
                    + ", " + AFileInfo.Size.ToString()
                    + ", " + DBUtils.CmdBldr.NullIfEmpty(AFileInfo.Extension)
                    + ", " + DBUtils.CmdBldr.NullIfEmpty(AFileInfo.Description)
                    + ", @FileData, "
                    + DBUtils.CmdBldr.AddQouted(DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss")) + ", "
                    + DBUtils.CmdBldr.AddQouted(DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss"))
                    + ", " + DBUtils.CmdBldr.NullIfEmpty(AFileInfo.Version)
                    + ", " + DBUtils.CmdBldr.NullIfEmpty(AFileInfo.VersionDesc)
                    + ", " + DBUtils.CmdBldr.NullIfEmpty(AFileInfo.VersionCollection)
                    + ", " + DBUtils.CmdBldr.NullIfEmpty(AFileInfo.ContentType)
                    + ", " + DBUtils.CmdBldr.NullIfEmpty(AFileInfo.ContentKind)
                    + ", " + DBUtils.CmdBldr.NullIfEmpty(AFileInfo.Dept)                                        
                    + ", " + DBUtils.CmdBldr.NullIfEmpty(AFileInfo.Code)
                    + ", " + DBUtils.CmdBldr.NullIfEmpty(AFileInfo.Level)
                    + ") "+ " Select @Res = @@Identity";

            // Clearing the shared InsertCommand's parameters removes anything a previous AddFile
            // or LogAccess left, so indexes 0 and 1 below refer to @FileData and @Res.
            SqlCommand LCommand = this.DataAdapter.InsertCommand;

            LCommand.CommandText = LCommandText;
            LCommand.Parameters.Clear();
            // The declared size is AFileInfo.Size. SqlParameter.Size caps how much of a
            // variable-length value is sent, so Size must be at least the byte length of FileData.
            LCommand.Parameters.Add("@FileData", SqlDbType.Image, AFileInfo.Size);
            // @Res is a 4-byte output parameter, and its value exists only after ExecuteNonQuery
            // returns.
            SqlParameter LNewFileIDParam = LCommand.Parameters.Add("@Res", SqlDbType.Int, 4);
            LNewFileIDParam.Direction = ParameterDirection.Output;
            
            LCommand.Parameters[0].Value = AFileInfo.FileData;
            PrepareConn();
            LCommand.Prepare();
            LCommand.ExecuteNonQuery();
            // Reads @Res at index 1 and unboxes it as an int; a row inserted with identity 1057
            // returns 1057.
            return (int)LCommand.Parameters[1].Value;
        }

        /// <summary>
        /// این تابع شناسه یک سند را از شناسه عمومی گرفته و بر می گرداند
        /// </summary>
        /// <param name="AGuid">شناسه عمومی فایل</param>
        /// <returns>شناسه فایل</returns>
        public int GetFileIdFromGuid(String AGuid, bool langIsFarsi)
        {
            // Looks up do_ID by do_Guid through a parameter; a null AGuid is sent as an empty
            // string rather than NULL.
            this.DataAdapter.SelectCommand.CommandText = "Select do_ID from _DigitalObjects where do_Guid = @Guid";
            this.DataAdapter.SelectCommand.Parameters.Clear();
            this.DataAdapter.SelectCommand.Parameters.AddWithValue("@Guid", AGuid ?? string.Empty);
            PrepareConn();
            SqlDataReader LDataReader = this.DataAdapter.SelectCommand.ExecuteReader();
            try
            {
                // HasRows tells whether any row matched without moving the reader. No match raises
                // an Exception with a Farsi message when langIsFarsi is true, and an English one
                // otherwise.
                if (!LDataReader.HasRows)
                {
                    if (langIsFarsi)
                    {
                        throw new Exception("فايل يافت نشد. عبارت شناسايي درج شده درست نيست.");
                    }
                    else
                    {
                        throw new Exception("File was not found (Invalid GUID).");
                    }
                }

                // Read moves to the first row, so if several rows share the GUID only the first
                // do_ID is returned.
                LDataReader.Read();
                return LDataReader.GetInt32(0);
            }
            finally
            {
                LDataReader.Close();
                LDataReader.Dispose();
            }

        }

        public void DeleteFile(TRepFile AFileInfo, bool langIsFarsi)
        {
            // Overload that deletes by AFileInfo.FileID and ignores every other property.
            DeleteFile(AFileInfo.FileID, langIsFarsi);
        }

        public void DeleteFile(int AFileID, bool langIsFarsi)
        {
            // The id is an int, so its text is concatenated straight into the DELETE.
            this.DataAdapter.DeleteCommand.CommandText = "Delete from _DigitalObjects where do_Id = "
                                        + AFileID.ToString();
            PrepareConn();
            // ExecuteNonQuery returns the affected row count. A count of 0 means no row had that
            // id, and it is reported as an Exception in the requested language.
            if (this.DataAdapter.DeleteCommand.ExecuteNonQuery() < 1)
            {
                String msg;
                if (langIsFarsi)
                {
                    msg = "فايل مورد نظر يافت نشد.";
                }
                else
                {
                    msg = "ّFile Not Found.";
                }
                throw new Exception(msg);
            }
        }

        /// <summary>
        /// Maps the stored integer to a mode: 0 gives authBasic, and every other value, such as 1
        /// or -3, gives authWindows.
        /// </summary>
        protected TAuthenticationMode IntToAuthMode(int AnAuthInt)
        {
            switch (AnAuthInt)
            {
                case 0 :
                    return TAuthenticationMode.authBasic;                    
                default:
                    return TAuthenticationMode.authWindows;
            }
        }

        /// <summary>
        /// Loads one _DigitalObjects row by id into a TRepFile. With AGetFile false, only
        /// descriptive columns are selected. With AGetFile true, the thumbnail, the binary and
        /// do_URL are added, and AGetThumbOnly swaps the binary for IsNull(do_Thumbnail, do_Bin),
        /// which yields the thumbnail when present and the full file otherwise.
        /// </summary>
        public TRepFile GetFileInfo(int AFileID, bool AGetFile, bool AGetThumbOnly, bool langIsFarsi)
        {
            TRepFile FileInfo = null;
            SqlDataReader LDataReader;
            SqlCommand LSelectCommand = FDataAdapter.SelectCommand;
            // This list includes do_FreeText, which SearchFiles does not select. The optional
            // columns come after do_wpvDuration in the order thumbnail, binary, URL.
            LSelectCommand.CommandText = "Select do_ID, do_ParentKey, do_FileName, do_Size, do_Extension, do_Description, "
                             + "do_ModifiedDate, do_CreateDate, do_Version, do_VersionDesc, do_VersionCollection, do_ContentType, do_ContentKind, do_Dept, do_FreeText, do_Code, do_Level, do_wpvPageCount, do_wpvDuration ";
            if (AGetFile)
            {
                if (AGetThumbOnly)
                {
                    LSelectCommand.CommandText = LSelectCommand.CommandText + ", do_Thumbnail, IsNull(do_Thumbnail, do_Bin), do_URL ";
                }
                else
                {
                    LSelectCommand.CommandText = LSelectCommand.CommandText + ", do_Thumbnail, do_Bin, do_URL ";
                }
            }
            // Only the integer id is appended. Parameters is cleared because the shared
            // SelectCommand may still hold parameters from GetFileIdFromGuid, GetExtendDODesc or a
            // page-view search.
            LSelectCommand.CommandText = LSelectCommand.CommandText + " From _DigitalObjects where do_Id = " + AFileID.ToString();
            LSelectCommand.Parameters.Clear();

            PrepareConn();
            LDataReader = DataAdapter.SelectCommand.ExecuteReader();
            try
            {
                // HasRows checks for a match without moving the reader, so TRepFile receives the
                // reader still before its first row.
                if (!LDataReader.HasRows)
                {
                    String msg;

                    if (langIsFarsi)
                    {
                        msg = "فايل مورد نظر يافت نشد.";
                    }
                    else
                    {
                        msg = "ّFile Not Found.";
                    }
                    throw new Exception(msg);
                }
                // The reader is closed in the finally block right after this constructor returns,
                // so TRepFile must take everything it needs from the reader while it is being
                // built.
                FileInfo = new TRepFile(LDataReader, AGetFile, AGetThumbOnly);

            }
            catch (Exception ex)
            {
                // Any failure, including the not-found message above or an error while building
                // TRepFile, comes out as a plain Exception that carries only the original message
                // text.
                FileInfo = null;
                throw new Exception(ex.Message);
            }
            finally
            {
                {
                    LDataReader.Close();
                    LDataReader = null;
                }
            }
            return FileInfo;
        }

        /// <summary>
        /// Loads the service settings from the first row of _obbera_SysInf into the public fields
        /// and the private F fields. It runs once, from the constructor, before the other loaders.
        /// Columns 0 to 19 are read by position in the order of the SELECT below.
        /// </summary>
        private void GetSysInf()
        {
            FDataAdapter.SelectCommand.CommandText = "Select nsasys_TempFolder, nsasys_LogIsEnabled, nsasys_RealServerAddr, nsasys_RealServerUrl, "
            + "nsasys_AutheMode, nsasys_IndexPath, nsasys_IndexTopCount, nsasys_RealFileValidity,"
            + "nsasys_IndexSleepTime, nsasys_LogGuestIsEnabled, nsasys_ReposSrvrURL, nsasys_SimorghBrokerURL,"
            + "nsasys_SimorghServerName, nsasys_SimorghUserName, nsasys_SimorghPassword,"
            + "nsasys_DOSecurityInheritable, nsasys_Name, nsasys_OtherName, nsasys_WPVIsEmbed, nsasys_WPVPath"              
            + " from _obbera_SysInf";                
            PrepareConn();
            SqlDataReader LDataReader = FDataAdapter.SelectCommand.ExecuteReader();
            try
            {
                // With no settings row, every field keeps its default: FTempFolder empty, strings
                // null, flags false, numbers 0, and FAuthenticationMode at its enum default.
                if (!LDataReader.Read())
                    return;

                if (!LDataReader.IsDBNull(0))
                {
                    FTempFolder = LDataReader.GetString(0);
                }
                else
                {
                    FTempFolder = "";
                }

                // nsasys_LogIsEnabled is read without a NULL check, so the column must hold a
                // value. GetBoolean throws SqlNullValueException on NULL, which stops the
                // constructor.
                LogIsEnabled = LDataReader.GetBoolean(1);
                if (!LDataReader.IsDBNull(2))
                {
                    RealServerAddr = LDataReader.GetString(2);
                }
                else
                {
                    RealServerAddr = "";
                }
                if (!LDataReader.IsDBNull(3))
                {
                    RealServerUrl = LDataReader.GetString(3);
                }
                else
                {
                    RealServerUrl = "";
                }

                // A stored 0 gives authBasic and any other number gives authWindows; NULL also
                // gives authBasic.
                if (!LDataReader.IsDBNull(4))
                {
                    FAuthenticationMode = IntToAuthMode(LDataReader.GetInt32(4));
                }
                else
                {
                    FAuthenticationMode = TAuthenticationMode.authBasic;
                }
                // Columns 5 to 10 have no else branch, so a NULL leaves the field as it was, which
                // at construction time is null, 0 or false.
                if (!LDataReader.IsDBNull(5))
                {
                    FIndexPath = LDataReader.GetString(5);
                }
                if (!LDataReader.IsDBNull(6))
                {
                    FIndexTopCount = LDataReader.GetInt32(6);
                }
                if (!LDataReader.IsDBNull(7))
                {
                    RealFileValidity = LDataReader.GetInt32(7);
                }
                if (!LDataReader.IsDBNull(8))
                {
                    IndexSleepTime = LDataReader.GetInt32(8);
                }
                if (!LDataReader.IsDBNull(9))
                {
                    LogGuestIsEnabled = LDataReader.GetBoolean(9);
                }                
                if (!LDataReader.IsDBNull(10))
                {
                    ServerPathInDb = LDataReader.GetString(10);
                    // One trailing slash is removed so later code can add its own separator:
                    // "srv/files/" becomes "srv/files". Only one is removed, so "srv/files//"
                    // becomes "srv/files/".
                    if (ServerPathInDb.EndsWith("/"))
                        ServerPathInDb = ServerPathInDb.Substring(0, ServerPathInDb.Length - 1);
                }
                if (!LDataReader.IsDBNull(11))
                {
                    SimorghBrokerUrl = LDataReader.GetString(11);
                }
                else
                {
                    SimorghBrokerUrl = string.Empty;
                }
                if (!LDataReader.IsDBNull(12))
                {
                    SimorghServerName = LDataReader.GetString(12);
                }
                else
                {
                    SimorghServerName = string.Empty;
                }
                if (!LDataReader.IsDBNull(13))
                {
                    SimorghBrokerUID = LDataReader.GetString(13);
                }
                else
                {
                    SimorghBrokerUID = string.Empty;
                }
                if (!LDataReader.IsDBNull(14))
                {
                    SimorghBrokerPWD = LDataReader.GetString(14);
                }
                else
                {
                    SimorghBrokerPWD = string.Empty;
                }
                if (!LDataReader.IsDBNull(15))
                {
                    DOSecurityInheritable = LDataReader.GetBoolean(15);
                }
                else
                {
                    DOSecurityInheritable = false;
                }
                if (!LDataReader.IsDBNull(16))
                {
                    CenterName = LDataReader.GetString(16);
                }
                else
                {
                    CenterName = string.Empty;
                }
                if (!LDataReader.IsDBNull(17))
                {
                    CenterEName = LDataReader.GetString(17);
                }
                else
                {
                    CenterEName = string.Empty;
                }
                if (!LDataReader.IsDBNull(18))
                {
                    WPVIsEmbed = LDataReader.GetBoolean(18);
                }
                if (!LDataReader.IsDBNull(19))
                {
                    WPVPath = LDataReader.GetString(19);
                    // A non-empty path gets a trailing backslash so GetWebPageViewInfo can join a
                    // file name directly: "pages" becomes "pages\", "pages\" is kept, and an empty
                    // string stays empty.
                    if (!string.IsNullOrEmpty(WPVPath) && !WPVPath.EndsWith("\\"))
                        WPVPath = WPVPath + "\\";
                }
                else
                {
                    WPVPath = string.Empty;
                }
            }
            finally
            {
                LDataReader.Close();
                LDataReader.Dispose();
            }
        }

        /// <summary>
        /// Returns the page-view metadata of one file through out parameters and works out a file
        /// path for its pages. When do_wpvFileName is empty but do_wpvBin holds data, the bytes are
        /// written to a new file named from RealServerAddr and the file id, and that name is
        /// returned. Otherwise the stored name is prefixed with WPVPath.
        /// </summary>
        public void GetWebPageViewInfo(int AFileId, out string AFileDesc, out int APageWidth, out int APageHeight, out int APageCount, out int ADetailKind, out int ADuration, out string AFileName, out int AColorDepth, out string AFileCode)
        {
            AFileDesc = string.Empty;
            APageWidth = 0;
            APageHeight = 0;
            APageCount = 0;
            ADetailKind = 0;
            ADuration = 0;
            AFileName = string.Empty;
            // These defaults are returned when no row matches or a column is NULL: empty strings,
            // zeros, and a colour depth of 24.
            AColorDepth = 24;
            AFileCode = string.Empty;
            FDataAdapter.SelectCommand.CommandText = "select do_Description, do_wpvPageWidth, do_wpvPageHeight, do_wpvPageCount, do_wpvDetailKind, do_wpvDuration, do_wpvFileName,"
            + " do_wpvBin, do_wpvColorDepth, do_Code from _DigitalObjects where do_Id="
                                        + AFileId.ToString();
            PrepareConn();
            SqlDataReader LDataReader = FDataAdapter.SelectCommand.ExecuteReader();
            try
            {
                // Rows are read in a loop, so if more than one row matched, the last row's values
                // win. With no row, the defaults above stand.
                while (LDataReader.Read())
                {
                    if (!LDataReader.IsDBNull(0))
                    {
                        AFileDesc = LDataReader.GetString (0);
                    }
                    if (!LDataReader.IsDBNull(1))
                    {
                        APageWidth = LDataReader.GetInt32(1);
                    }
                    if (!LDataReader.IsDBNull(2))
                    {
                        APageHeight = LDataReader.GetInt32(2);
                    }
                    if (!LDataReader.IsDBNull(3))
                    {
                        APageCount = LDataReader.GetInt32(3);
                    }
                    if (!LDataReader.IsDBNull(4))
                    {
                        ADetailKind = LDataReader.GetInt32(4);
                    }
                    if (!LDataReader.IsDBNull(5))
                    {
                        ADuration = LDataReader.GetInt32(5);
                    }
                    if (!LDataReader.IsDBNull(6))
                    {
                        AFileName = LDataReader.GetString(6);
                    }
                    // The binary is extracted only when no file name was stored; a stored name is
                    // treated as relative to WPVPath.
                    if (String.IsNullOrEmpty(AFileName))
                    {
                        if (!LDataReader.IsDBNull(7))
                        {
                            Byte[] LBin = (Byte[])LDataReader.GetValue(7);
                            string extn = "";
                            // ADuration was set from column 5 of this same row just above, so the
                            // extension follows it: a duration of 90 gives .MP4, while 0 or NULL
                            // gives .TIFF.
                            if (ADuration > 0)
                                extn = ".MP4";
                            else
                                extn = ".TIFF";
                            // FileProcessingTools.TFileProcessor.GetUnExistenceFileName receives
                            // RealServerAddr, the file id as text and the chosen extension. An
                            // empty result skips the write, and AFileName is then returned empty.
                            AFileName = FileProcessingTools.TFileProcessor.GetUnExistenceFileName(RealServerAddr, AFileId.ToString(), extn);
                            if (!String.IsNullOrEmpty(AFileName))
                            {
                                FileProcessingTools.TFileProcessor.SaveBufToFile(LBin, AFileName);
                            }
                        }
                    }
                    else
                    {
                        // With WPVPath "pages\" and a stored name "12.tif", the result is
                        // "pages\12.tif"; an empty WPVPath returns the stored name unchanged.
                        AFileName = WPVPath + AFileName;                        
                    }
                    if (!LDataReader.IsDBNull(8))
                    {
                        AColorDepth = LDataReader.GetInt32(8);
                    }
                    if (!LDataReader.IsDBNull(9))
                    {
                        AFileCode = LDataReader.GetString(9);
                    }
                }
            }
            finally
            {
                LDataReader.Close();
                LDataReader.Dispose();
            }
        }

        /// <summary>
        /// Runs the scalar function dbo.nsf_ExtendDODescription with ADOCode as a parameter (null
        /// is sent as an empty string) and returns its text through AnExtendDODesc.
        /// </summary>
        public void GetExtendDODesc(string ADOCode, out string AnExtendDODesc)
        {
            AnExtendDODesc = string.Empty;
            FDataAdapter.SelectCommand.CommandText = "select dbo.nsf_ExtendDODescription(@DOCode)";
            FDataAdapter.SelectCommand.Parameters.Clear();
            FDataAdapter.SelectCommand.Parameters.AddWithValue("@DOCode", ADOCode ?? string.Empty);
            PrepareConn();
            SqlDataReader LDataReader = FDataAdapter.SelectCommand.ExecuteReader();
            try
            {
                // No row or a NULL result leaves AnExtendDODesc as the empty string set at the
                // start.
                if (LDataReader.Read() && !LDataReader.IsDBNull(0))
                {
                    AnExtendDODesc = LDataReader.GetString(0);
                }
            }
            finally
            {
                LDataReader.Close();
                LDataReader.Dispose();
            }            
        }

        public bool IsWebPageViewContentSearchable(int AFileId)
        {
            // Returns true when _WPVWordIndex holds at least one entry of any kind for the file;
            // top 1 limits the query to a single row.
            FDataAdapter.SelectCommand.CommandText = "select top 1 wpvw_DigitalObject from _WPVWordIndex where wpvw_DigitalObject="
                                    + AFileId.ToString();
            PrepareConn();
            SqlDataReader LDataReader = FDataAdapter.SelectCommand.ExecuteReader();
            try
            {
                return LDataReader.HasRows;
            }
            finally
            {
                LDataReader.Close();
                LDataReader.Dispose();
            }
        }

        public bool IsWebPageViewKeywordSearchable(int AFileId)
        {
            // Returns true only when some index entry of the file is joined to a _WPVNotes row
            // through wpvn_WordIndex = wpvw_Key, so a file with words but no notes returns false.
            FDataAdapter.SelectCommand.CommandText = "select top 1 wpvw_DigitalObject"
                         + " from _WPVWordIndex inner join _WPVNotes on wpvw_Key=wpvn_WordIndex where wpvw_DigitalObject="
                         + AFileId.ToString();
            PrepareConn();
            SqlDataReader LDataReader = FDataAdapter.SelectCommand.ExecuteReader();
            try
            {
                return LDataReader.HasRows;
            }
            finally
            {
                LDataReader.Close();
                LDataReader.Dispose();
            }
        }

        /// <summary>
        /// Runs whatever SelectCommand text and parameters the caller prepared and turns each hit
        /// into ",page,x0,y0,x1,y1,word". The caller's SELECT must return page number, four
        /// coordinates, kind, display kind and word at ordinals 0 to 7, all non-NULL, because typed
        /// getters are used without checks.
        /// </summary>
        private string _DoSearchWebPageView(int APageWidth)
        {
            StringBuilder LRes = new StringBuilder("");
            PrepareConn();
            SqlDataReader LDataReader = FDataAdapter.SelectCommand.ExecuteReader();
            try
            {
                while (LDataReader.Read())
                {
                    int LPageNumber = LDataReader.GetInt32(0);
                    int LX0 = LDataReader.GetInt32(1);
                    int LY0 = LDataReader.GetInt32(2);
                    int LX1 = LDataReader.GetInt32(3);
                    int LY1 = LDataReader.GetInt32(4);
                    int LKind = LDataReader.GetInt32(5);
                    int LDisplayKind = LDataReader.GetInt32(6);
                    string LWord = LDataReader.GetString(7);
                    // Kind 0 entries are written with their stored coordinates unscaled and an
                    // empty word.
                    if (LKind == 0)
                    {
                        LRes.AppendFormat(",{0},{1},{2},{3},{4},{5}", LPageNumber, LX0, LY0, LX1, LY1, "");
                    }
                    else if (LDisplayKind == 2)
                    {
                        // Other kinds are scaled from a 4096-unit page to APageWidth pixels, Y
                        // included, using integer arithmetic. With width 800, X0 of 2048 gives
                        // 2048*800/4096 = 400, and X0 of 1000 gives 195. Display kind 2 also
                        // carries the word text.
                        LRes.AppendFormat(",{0},{1},{2},{3},{4},{5}", LPageNumber, LX0 * APageWidth / 4096, LY0 * APageWidth / 4096, LX1 * APageWidth / 4096, LY1 * APageWidth / 4096, LWord);
                    }
                    else
                    {
                        // The remaining display kinds get the same scaling but an empty word, so
                        // the client receives the box without a caption.
                        LRes.AppendFormat(",{0},{1},{2},{3},{4},{5}", LPageNumber, LX0 * APageWidth / 4096, LY0 * APageWidth / 4096, LX1 * APageWidth / 4096, LY1 * APageWidth / 4096, "");
                    }
                }
            }
            finally
            {
                LDataReader.Close();
                LDataReader.Dispose();
            }
            // The result starts with a comma whenever at least one hit exists, for example
            // ",3,400,120,480,140,"; no hits give an empty string.
            return LRes.ToString();
        }

        /// <summary>
        /// Finds index words of one file that begin with any of the search words, either at the
        /// start of wpvw_Word or right after a space inside it. The hits are returned in the
        /// _DoSearchWebPageView format.
        /// </summary>
        public string SearchWebPageViewByContent(int AFileId, string AContentTerm, int APageWidth)
        {
            if (String.IsNullOrEmpty(AContentTerm))
            {
                return string.Empty;
            }
            string LRealContentTerm = AContentTerm.Trim();
            if (String.IsNullOrEmpty(LRealContentTerm))
            {
                return string.Empty;
            }
            // A term with spaces also searches its joined form: "ab cde" becomes "ab cde abcde".
            if (LRealContentTerm.IndexOf(" ") >= 0)
            {
                string LContentTerm2 = LRealContentTerm.Replace(" ", "");
                LRealContentTerm = LRealContentTerm + " " + LContentTerm2;
            }
            String[] LContentWords = LRealContentTerm.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            bool MultiExists = LContentWords.Length > 1;
            int minLen = 2;
            StringBuilder LCondText = new StringBuilder("");
            FDataAdapter.SelectCommand.Parameters.Clear();
            int LParamIndex = 0;
            foreach (String LContentWord in LContentWords)
            {
                // When more than one word results, words of two characters or fewer are dropped,
                // so "ab cde abcde" searches only cde and abcde. A lone short word such as "ab" is
                // still searched.
                if ((!MultiExists) || (LContentWord.Length > minLen))
                {
                    if (LCondText.Length > 0)
                    {
                        LCondText.Append(" or ");
                    }
                    string LParamName = "@w" + LParamIndex.ToString();
                    LParamIndex++;
                    FDataAdapter.SelectCommand.Parameters.AddWithValue(LParamName, LContentWord.Trim());
                    // Each kept word gets its own parameter (@w0, @w1 and so on) and two LIKE
                    // tests, and the tests for different words are joined by or.
                    LCondText.AppendFormat("(wpvw_Word like {0} + '%') or (wpvw_Word like '% ' + {0} + '%')", LParamName);
                }
            }
            // When every word is too short, as in "a b" expanding to "a b ab", no condition is
            // built and an empty string is returned without querying.
            if (LCondText.Length == 0)
            {
                return string.Empty;
            }
            // The text is set after the parameters were added, and _DoSearchWebPageView then runs
            // this exact SelectCommand, so nothing may touch the command in between.
            FDataAdapter.SelectCommand.CommandText = "Select wpvw_PageNumber, wpvw_X0, wpvw_Y0, wpvw_X1, wpvw_Y1, wpvw_Kind, wpvw_DisplayKind, wpvw_Word"
                         + " from _WPVWordIndex where wpvw_DigitalObject="
                         + AFileId.ToString() + " and (" + LCondText + ")";
            return _DoSearchWebPageView(APageWidth);            
        }

        /// <summary>
        /// Uses the same term expansion and short-word rule as SearchWebPageViewByContent, but the
        /// LIKE tests run against note text in _WPVNotes. The hits are the index entries those
        /// notes are attached to.
        /// </summary>
        public string SearchWebPageViewByKeyword(int AFileId, string AKeywordTerm, int APageWidth)
        {
            if (String.IsNullOrEmpty(AKeywordTerm))
            {
                return string.Empty;
            }
            string LRealKeywordTerm = AKeywordTerm.Trim();
            if (String.IsNullOrEmpty(LRealKeywordTerm))
            {
                return string.Empty;
            }
            if (LRealKeywordTerm.IndexOf(" ") >= 0)
            {
                string LKeywordTerm2 = LRealKeywordTerm.Replace(" ", "");
                LRealKeywordTerm = LRealKeywordTerm + " " + LKeywordTerm2;
            }
            String[] LKeywordWords = LRealKeywordTerm.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            bool MultiExists = LKeywordWords.Length > 1;
            int minLen = 2;
            StringBuilder LCondText = new StringBuilder("");
            FDataAdapter.SelectCommand.Parameters.Clear();
            int LParamIndex = 0;
            foreach (String LKeywordWord in LKeywordWords)
            {
                if ((!MultiExists) || (LKeywordWord.Length > minLen))
                {
                    if (LCondText.Length > 0)
                    {
                        LCondText.Append(" or ");
                    }
                    string LParamName = "@w" + LParamIndex.ToString();
                    LParamIndex++;
                    FDataAdapter.SelectCommand.Parameters.AddWithValue(LParamName, LKeywordWord.Trim());
                    LCondText.AppendFormat("(wpvn_Note like {0} + '%') or (wpvn_Note like '% ' + {0} + '%')", LParamName);
                }
            }
            if (LCondText.Length == 0)
            {
                return string.Empty;
            }
            // Kind 0 entries are excluded here, so every keyword hit is scaled by
            // _DoSearchWebPageView.
            FDataAdapter.SelectCommand.CommandText = "Select wpvw_PageNumber, wpvw_X0, wpvw_Y0, wpvw_X1, wpvw_Y1, wpvw_Kind, wpvw_DisplayKind, wpvw_Word"
             + " from _WPVWordIndex where (wpvw_DigitalObject="
             + AFileId.ToString() + ") and (wpvw_Kind <> 0) and (wpvw_Key in "
             + "(select wpvn_WordIndex from _WPVNotes where " + LCondText + "))";            
            return _DoSearchWebPageView(APageWidth);
        }

        /// <summary>
        /// Returns the manual hint labels of one page as a count followed by ",x0,y0,x1,y1,word"
        /// groups, scaled from 4096 units to APageWidth. The kind and display kind filters come
        /// from the WPVLabel constants.
        /// </summary>
        public string LoadWebPageViewHintLabels(int AFileId, int APageNumber, int APageWidth)
        {
            FDataAdapter.SelectCommand.CommandText = "Select wpvw_X0, wpvw_Y0, wpvw_X1, wpvw_Y1, wpvw_Word"
                        + " from _WPVWordIndex where (wpvw_DigitalObject="
                        + AFileId.ToString() + ") and (wpvw_PageNumber = "
                        + APageNumber.ToString() + ") and (wpvw_Kind = "
                        + (WPVLabel.WPVLabelKind_ManualLabel).ToString() + ") "
                        + " and (wpvw_DisplayKind = "
                        + (WPVLabel.WPVLabelDisplayKind_HintDisplay).ToString() + ")";
            StringBuilder LRes = new StringBuilder("");
            int LCount = 0;
            PrepareConn();
            SqlDataReader LDataReader = FDataAdapter.SelectCommand.ExecuteReader();
            try
            {
                while (LDataReader.Read())
                {

                    int LX0 = LDataReader.GetInt32(0);
                    int LY0 = LDataReader.GetInt32(1);
                    int LX1 = LDataReader.GetInt32(2);
                    int LY1 = LDataReader.GetInt32(3);
                    String LWord = LDataReader.GetString(4);
                    // Unlike the search output, there is no page number or kind here, so each
                    // group has five fields. Rows must have non-NULL coordinates and word.
                    LRes.AppendFormat(",{0},{1},{2},{3},{4}", LX0 * APageWidth / 4096, LY0 * APageWidth / 4096, LX1 * APageWidth / 4096, LY1 * APageWidth / 4096, LWord);
                    LCount++;
                }
            }
            finally
            {
                LDataReader.Close();
                LDataReader.Dispose();
            }            
            // The row count is inserted at the very front, so two labels give
            // "2,x0,y0,x1,y1,word,x0,..." and none gives "0".
            LRes.Insert(0, LCount);
            return LRes.ToString();
        }

        /// <summary>
        /// Lists index entries of one file as unscaled WPVLabel objects, ordered by page and then
        /// by vertical position. A negative APageNumber means all pages, and a mask of 0 or less
        /// means no filter on that attribute.
        /// </summary>
        public List<WPVLabel> SearchWPVLabels(int AFileId, int APageNumber, int AKindMask, int ADisplayKindMask)
        {
            List<WPVLabel> LRes = new List<WPVLabel>();
            String LCondPageNumber = string.Empty;
            if (APageNumber >= 0)
            {
                LCondPageNumber = " and (wpvw_PageNumber = " + APageNumber.ToString() + ")";
            }
            String LCondKind = string.Empty;
            if (AKindMask > 0)
            {                
                // Each set bit i among bits 0 to 15 adds i to an IN list: AKindMask 5 (binary 101)
                // yields "wpvw_Kind in (0,2)". A positive mask needs at least one of these low 16
                // bits, because otherwise the list stays empty and Substring(1) throws
                // ArgumentOutOfRangeException.
                for (int i = 0; i < 16; i++)
                {
                    if ((AKindMask & (1 << i)) != 0)
                    {
                        LCondKind = LCondKind + "," + i.ToString();
                    }
                }                     
                // Substring(1) drops the comma added before the first value.
                LCondKind = " and (wpvw_Kind in (" + LCondKind.Substring(1) + "))";
            }

            String LCondDisplayKind = string.Empty;
            if (ADisplayKindMask > 0)
            {
                // The display-kind mask becomes its own IN list by the same bit rule and the same
                // low-16-bit requirement.
                for (int i = 0; i < 16; i++)
                {
                    if ((ADisplayKindMask & (1 << i)) != 0)
                    {
                        LCondDisplayKind = LCondDisplayKind + "," + i.ToString();
                    }
                }
                LCondDisplayKind = " and (wpvw_DisplayKind in (" + LCondDisplayKind.Substring(1) + "))";
            }
            FDataAdapter.SelectCommand.CommandText = "Select wpvw_Word, wpvw_PageNumber, wpvw_X0, wpvw_Y0, wpvw_X1, wpvw_Y1, wpvw_Kind, wpvw_DisplayKind"
             + " from _WPVWordIndex where (wpvw_DigitalObject="
             + AFileId.ToString() + ")" + LCondPageNumber + LCondKind + LCondDisplayKind + " order by wpvw_PageNumber, wpvw_Y0";            
            PrepareConn();
            SqlDataReader LDataReader = FDataAdapter.SelectCommand.ExecuteReader();
            try
            {
                while (LDataReader.Read())
                {
                    // The WPVLabel constructor takes the word first, then page, four coordinates,
                    // kind and display kind, matching the column order of the SELECT.
                    LRes.Add(new WPVLabel(LDataReader.GetString(0), LDataReader.GetInt32(1), LDataReader.GetInt32(2), LDataReader.GetInt32(3), LDataReader.GetInt32(4), LDataReader.GetInt32(5), LDataReader.GetInt32(6), LDataReader.GetInt32(7)));
                }
            }
            finally
            {
                LDataReader.Close();
                LDataReader.Dispose();
            }
            return LRes;
        }

        /// <summary>
        /// Maps upper-case mount-point names to their URLs. GetMountPoints fills it during
        /// construction, and FindMountPoint and CompleteMountURL read it.
        /// </summary>
        public Dictionary<string, string> MountPoints;

        private void GetMountPoints()
        {
            FDataAdapter.SelectCommand.CommandText = "Select mp_Name, mp_URL from _MountPoints";            
            PrepareConn();
            SqlDataReader LDataReader = FDataAdapter.SelectCommand.ExecuteReader();
            try
            {
                // The dictionary is created only after ExecuteReader succeeds, inside the try
                // block.
                MountPoints = new Dictionary<string, string>();
                string LName;
                string LURL;
                while (LDataReader.Read())
                {
                    if (!LDataReader.IsDBNull(0))
                    {
                        LName = LDataReader.GetString(0);
                    }
                    else
                    {
                        LName = "";
                    }
                    if (!LDataReader.IsDBNull(1))
                    {
                        LURL = LDataReader.GetString(1);
                    }
                    else
                    {
                        LURL = "";
                    }
                    // Names are stored in upper case so FindMountPoint can match in any case, and
                    // NULL names or URLs become "". Two rows whose names differ only in case, such
                    // as Docs and DOCS, make Dictionary.Add throw ArgumentException and stop
                    // construction.
                    MountPoints.Add(LName.ToUpper(), LURL);
                }
            }
            finally
            {
                LDataReader.Close();
                LDataReader.Dispose();
            }

        }
        public string FindMountPoint(string AName)
        {
            string LRes;
            // Upper-cases the requested name the same way as the keys. An unknown name returns "",
            // which CompleteMountURL treats as no match. AName must not be null.
            if (MountPoints.TryGetValue(AName.ToUpper(), out LRes))
            {
                return LRes;
            }
            return "";
        }
        /// <summary>
        /// Rewrites a URL whose first segment names a mount point: with DOCS mapped to "srv/files",
        /// "docs/a/b" becomes "srv/files/a/b/". A URL without '/', or whose first segment is not a
        /// mount point, is returned unchanged.
        /// </summary>
        public string CompleteMountURL(string AURL)
        {
            int LPos = AURL.IndexOf('/');
            if (LPos < 0)
                return AURL;
            string LName = AURL.Substring(0, LPos);
            string LPageName = FindMountPoint(LName);
            if (String.IsNullOrEmpty(LPageName))
                return AURL;
            if (!LPageName.EndsWith("/"))
                LPageName = LPageName + "/";
            LPageName = LPageName + AURL.Substring(LPos + 1);
            // The rewritten result always ends with '/', which is added here even when the
            // remainder was a file name.
            if (!LPageName.EndsWith("/"))
                LPageName = LPageName + "/";
            return LPageName; 
        }

        /// <summary>
        /// Stores the adapter and connection, then loads settings, mount points, the web template
        /// and the remote BCUrl in that order, each loader reusing the shared SelectCommand.
        /// Database errors from the first three loaders escape the constructor. GetBrainCenterInfo
        /// catches its own failures but still waits for its network request.
        /// </summary>
        public TRepository(SqlConnection ACnn, SqlDataAdapter ADataAdapter)
        {
            FDataAdapter = ADataAdapter;
            Connection = ACnn;
            GetSysInf();
            GetMountPoints();
            GetWebTemplate();
            GetBrainCenterInfo();
        }

        public int IndexTopCount
        {
            // Read-only view of nsasys_IndexTopCount; it is 0 when the column was NULL.
            get
            {
                return FIndexTopCount;
            }
        }

        public string IndexPath
        {
            // Holds nsasys_IndexPath, or null when that column was NULL.
            get
            {
                return FIndexPath;
            }
        }

        //---------------
        public void GetBrainCenterInfo()
        {
            // Fetches an XML document from a fixed remote service and takes BCUrl from the
            // _DATA/_URLS/_DISPLAYREFREC path under the root element. Any exception from the
            // request, the read or the XML parsing is caught and leaves BCUrl empty.
            string Lres = string.Empty;
            WebRequest req = HttpWebRequest.Create("http://bc.library.example/BCSERVICE/Main.asp");
            try
            {
                WebResponse resp = req.GetResponse();
                try
                {
                    StreamReader LStreamReader = new StreamReader(resp.GetResponseStream());
                    Lres = LStreamReader.ReadToEnd();
                    if (!String.IsNullOrEmpty(Lres))
                    {
                        XmlDocument LXMLDoc = new XmlDocument();
                        // With XmlResolver set to null, LoadXml does not fetch external resources
                        // such as DTDs that the response refers to.
                        LXMLDoc.XmlResolver = null;
                        LXMLDoc.LoadXml(Lres);
                        // SelectSingleNode works from the document element, so the root's own name
                        // is not part of the path. A missing node leaves BCUrl unchanged.
                        XmlNode LURLNode = LXMLDoc.DocumentElement.SelectSingleNode("_DATA/_URLS/_DISPLAYREFREC");
                        if (LURLNode != null)
                        {
                            BCUrl = LURLNode.InnerText;
                        }
                    }
                }
                finally
                {
                    // The response is closed even when parsing throws, and that exception then
                    // reaches the outer catch.
                    resp.Close();
                }
            }
            catch
            {
                BCUrl = string.Empty;
            }
        }

        /// <summary>
        /// با استفاده از این تابع ليست فعاليت هاي که توسط سرويس بر روي پايگاه انجام مي شوند ذخيره مي گردد
        /// </summary>
        /// <param name="AUserID">شماره کاربر</param>
        /// <param name="ADigitalObject">شناسه سند</param>
        /// <param name="ADate">تاريخ انجام فعاليت</param>
        /// <param name="AnIPAddress">آدرس آی پی</param>
        /// <returns>در صورت موفقيت آميز بودن تابع برگردانده مي شود</returns>
        public bool LogAccess(int AUserID, int ADigitalObject, 
                             DateTime ADate, string AnIPAddress, long ASize, Boolean isGuest, int AKind)
        {
            //بررسي اجازه ثبت فعاليت و همچنين مهمان يا کاربر عادي بودن کاربر
            if (!LogIsEnabled || isGuest && !LogGuestIsEnabled)
            {
                // Logging is skipped and false is returned when LogIsEnabled is off, or for a
                // guest when LogGuestIsEnabled is off. && binds tighter than ||, so a non-guest is
                // logged whenever LogIsEnabled is true.
                return false;
            }
            SqlCommand LInsertCommand = this.DataAdapter.InsertCommand;
            // All values are written into the SQL text: ADate formatted as yyyy/MM/dd HH:mm:ss,
            // the IP address through DBUtils.CmdBldr.NullIfEmpty, and isGuest as 1 or 0 through
            // Convert.ToUInt32.
            LInsertCommand.CommandText = "Insert into _AccessLogs(alg_User, alg_DigitalObject, alg_Date, alg_IPAddress, "
                                        + "alg_TransferSize, alg_WasGuest, alg_Kind) Values("
                                        + AUserID.ToString() + ", " + ADigitalObject.ToString() + ", "
                                        + DBUtils.CmdBldr.AddQouted(ADate.ToString("yyyy/MM/dd HH:mm:ss")) + ", "
                                        + DBUtils.CmdBldr.NullIfEmpty(AnIPAddress) + ", "
                                        + ASize.ToString() + ", "
                                        + (Convert.ToUInt32(isGuest)).ToString() + ", "
                                        + AKind.ToString() + ")";
            // Clearing removes the @FileData and @Res parameters that AddFile may have left on the
            // shared InsertCommand.
            LInsertCommand.Parameters.Clear();
            PrepareConn();
            LInsertCommand.Prepare();
            // Returns true only when exactly one row was inserted.
            return (LInsertCommand.ExecuteNonQuery() == 1);
        }

        /// <summary>
        /// ايجاد اتصاب از طريق اين تابع به پايگاه داده صورت مي گيرد
        /// </summary>
        protected void PrepareConn()
        {
            // Only a Closed connection is opened. An already open one is reused as it is, and
            // nothing here closes it afterwards.
            if (Connection.State == ConnectionState.Closed)
            {
                Connection.Open();
            }
        }


        /// <summary>
        /// با استفاده از تابع اسناد درخواستي بر اساس شرط مورد نظر انتخاب مي شوند
        /// </summary>
        /// <param name="AWhereClause">شرط مورد نظر</param>
        /// <param name="AGetFiles">جهت بارگذاري فايل از پايگاه</param>
        /// <param name="AGetThumbOnly">جهت بارگذاري عکس مينياتوري</param>
        /// <returns>به مانند TRepFile فاياهاي جستجو شده بر مي گردند</returns>
        public TRepFile[] SearchFiles(string AWhereClause, bool AGetFiles, bool AGetThumbOnly)
        {
            // FileList stays null until the first row, so a search with no matches returns null,
            // not an empty array.
            TRepFile[] FileList = null;
            SqlDataReader LDataReader;
            int LOrdinalIndex;
                        
            int i = 0;
            SqlCommand LSelectCommand = FDataAdapter.SelectCommand;

            LSelectCommand.CommandText = "Select do_ID, do_ParentKey, do_FileName, do_Size, do_Extension, do_Description, "
                             + "do_ModifiedDate, do_CreateDate, do_Version, do_VersionDesc, do_VersionCollection, do_ContentType, do_ContentKind, do_Dept, do_Code, do_Level, do_wpvPageCount, do_wpvDuration ";
            if (AGetFiles)
            {
                if (AGetThumbOnly)
                {
                    // In thumbnail mode, the first extra column is the thumbnail when present and
                    // the full binary otherwise, and it fills FileData below.
                    LSelectCommand.CommandText = LSelectCommand.CommandText + ", IsNull(do_Thumbnail, do_Bin), do_Thumbnail ";
                }
                else
                {
                    LSelectCommand.CommandText = LSelectCommand.CommandText + ", do_Bin, do_Thumbnail ";
                }
            }
            LSelectCommand.CommandText = LSelectCommand.CommandText + " From _DigitalObjects ";
            // AWhereClause is appended as raw SQL after " Where ". An empty string selects every
            // row, and null throws NullReferenceException on Length.
            if (AWhereClause.Length > 0)
            {
                LSelectCommand.CommandText = LSelectCommand.CommandText + " Where " + AWhereClause;
            }

            LSelectCommand.Parameters.Clear();
            PrepareConn();

            LDataReader = DataAdapter.SelectCommand.ExecuteReader();
            try
            {
                while (LDataReader.Read())
                {
                    // The array grows by one per row through Array.Resize, which also creates it
                    // on the first row: three rows resize it to 1, 2 and then 3 elements.
                    Array.Resize(ref FileList, i + 1);
                    FileList[i] = new TRepFile();

                    //ID
                    LOrdinalIndex = LDataReader.GetOrdinal("do_ID");
                    // Each column is found by name with GetOrdinal and skipped when NULL, so the
                    // TRepFile keeps its constructor defaults for missing values.
                    if (LDataReader[LOrdinalIndex] != DBNull.Value)
                    {
                        FileList[i].FileID = LDataReader.GetInt32(LOrdinalIndex);
                    }

                    //FileName
                    LOrdinalIndex = LDataReader.GetOrdinal("do_FileName");
                    if (LDataReader[LOrdinalIndex] != DBNull.Value)
                    {
                        FileList[i].FileName = LDataReader.GetString(LOrdinalIndex);
                    }

                    //Extension
                    LOrdinalIndex = LDataReader.GetOrdinal("do_Extension");
                    if (LDataReader[LOrdinalIndex] != DBNull.Value)
                    {
                        FileList[i].Extension = LDataReader.GetString(LOrdinalIndex);
                    }

                    //Size
                    LOrdinalIndex = LDataReader.GetOrdinal("do_Size");
                    if (LDataReader[LOrdinalIndex] != DBNull.Value)
                    {
                        FileList[i].Size = LDataReader.GetInt32(LOrdinalIndex);
                    }
                    //ParentKey
                    LOrdinalIndex = LDataReader.GetOrdinal("do_ParentKey");
                    if (LDataReader[LOrdinalIndex] != DBNull.Value)
                    {
                        FileList[i].ParentKey = LDataReader.GetInt32(LOrdinalIndex);
                    }
                    //Description
                    LOrdinalIndex = LDataReader.GetOrdinal("do_Description");
                    if (LDataReader[LOrdinalIndex] != DBNull.Value)
                    {
                        FileList[i].Description = LDataReader.GetString(LOrdinalIndex);
                    }

                    //ModifiedDate
                    LOrdinalIndex = LDataReader.GetOrdinal("do_ModifiedDate");
                    if (LDataReader[LOrdinalIndex] != DBNull.Value)
                    {
                        FileList[i].ModifiedDate = LDataReader.GetDateTime(LOrdinalIndex);
                    }

                    //CreateDate
                    LOrdinalIndex = LDataReader.GetOrdinal("do_CreateDate");
                    if (LDataReader[LOrdinalIndex] != DBNull.Value)
                    {
                        FileList[i].CreateDate = LDataReader.GetDateTime(LOrdinalIndex);
                    }

                    //Version
                    LOrdinalIndex = LDataReader.GetOrdinal("do_Version");
                    if (LDataReader[LOrdinalIndex] != DBNull.Value)
                    {
                        FileList[i].Version = LDataReader.GetInt32(LOrdinalIndex);
                    }

                    //VersionDesc
                    LOrdinalIndex = LDataReader.GetOrdinal("do_VersionDesc");
                    if (LDataReader[LOrdinalIndex] != DBNull.Value)
                    {
                        FileList[i].VersionDesc = LDataReader.GetString(LOrdinalIndex);
                    }

                    //VersionCollection
                    LOrdinalIndex = LDataReader.GetOrdinal("do_VersionCollection");
                    if (LDataReader[LOrdinalIndex] != DBNull.Value)
                    {
                        FileList[i].VersionCollection = LDataReader.GetInt32(LOrdinalIndex);
                    }

                    //Code
                    LOrdinalIndex = LDataReader.GetOrdinal("do_Code");
                    if (LDataReader[LOrdinalIndex] != DBNull.Value)
                    {
                        FileList[i].Code = LDataReader.GetString(LOrdinalIndex);
                    }
                    //Level
                    LOrdinalIndex = LDataReader.GetOrdinal("do_Level");
                    if (LDataReader[LOrdinalIndex] != DBNull.Value)
                    {
                        FileList[i].Level = LDataReader.GetInt32(LOrdinalIndex);
                    }
                    //do_wpvPageCount
                    LOrdinalIndex = LDataReader.GetOrdinal("do_wpvPageCount");
                    if (LDataReader[LOrdinalIndex] != DBNull.Value)
                    {
                        FileList[i].WPVPageCount = LDataReader.GetInt32(LOrdinalIndex);
                    }

                    //do_wpvDuration
                    LOrdinalIndex = LDataReader.GetOrdinal("do_wpvDuration");
                    if (LDataReader[LOrdinalIndex] != DBNull.Value)
                    {
                        FileList[i].WPVDuration = LDataReader.GetInt32(LOrdinalIndex);
                    }

                    // FileData and Thumbnail
                    FileList[i].FileData = null;
                    FileList[i].ThumbnailData = null;
                    // FileData and ThumbnailData were just reset to null, so without AGetFiles
                    // neither holds data.
                    if (AGetFiles)
                    {
                        //Thumbnail
                        LOrdinalIndex = LDataReader.GetOrdinal("do_Thumbnail");
                        // The binary is read at the ordinal just before do_Thumbnail. This works
                        // because the SELECT above places do_Bin or the IsNull expression
                        // immediately before do_Thumbnail, and swapping those two columns would
                        // break it.
                        if (!LDataReader.IsDBNull(LOrdinalIndex))
                        {
                            FileList[i].ThumbnailData = (byte[])LDataReader.GetValue(LOrdinalIndex);
                        }

                        //Bin
                        if (!LDataReader.IsDBNull(LOrdinalIndex - 1))
                        {
                            FileList[i].FileData = (byte[])LDataReader.GetValue(LOrdinalIndex - 1);
                        }
                    }
                    i++;
                }
            }
            finally
            {
                {
                    LDataReader.Close();
                    LDataReader = null;
                }
            }
            return FileList;
        }

        /// <summary>
        /// مشخصات و محتوي فايل داير در پايگاه داده به روز مي شود
        /// </summary>
        /// <param name="AFileInfo">مشخصات فايل</param>
        public void UpdateFile(TRepFile AFileInfo)
        {
            // Overwrites an existing row by do_ID: parent, name, size, extension, description,
            // code, level, binary and the three version columns, with do_ModifiedDate set to the
            // current local time. do_CreateDate and the content type, content kind and department
            // columns keep their values.
            String updateCommand = "update _DigitalObjects set do_ParentKey = " + DBUtils.CmdBldr.NullIfEmpty(AFileInfo.ParentKey)
                                + ", do_FileName = " + DBUtils.CmdBldr.NullIfEmpty(AFileInfo.FileName)
                                + ", do_Size = " + DBUtils.CmdBldr.NullIfEmpty(AFileInfo.Size)
                                + ", do_Extension = " + DBUtils.CmdBldr.NullIfEmpty(AFileInfo.Extension)
                                + ", do_Description = " + DBUtils.CmdBldr.NullIfEmpty(AFileInfo.Description)
                                + ", do_Code = " + DBUtils.CmdBldr.NullIfEmpty(AFileInfo.Code)
                                + ", do_Level = " + DBUtils.CmdBldr.NullIfEmpty(AFileInfo.Level)
                                + ", do_Bin = " + "@FileData"
                                + ", do_ModifiedDate = " + DBUtils.CmdBldr.AddQouted(DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss"))
                                + ", do_Version = " + DBUtils.CmdBldr.NullIfEmpty(AFileInfo.Version)
                                + ", do_VersionDesc = " + DBUtils.CmdBldr.NullIfEmpty(AFileInfo.VersionDesc)
                                + ", do_VersionCollection = " + DBUtils.CmdBldr.NullIfEmpty(AFileInfo.VersionCollection)
                                + " " + "Where do_ID = " + AFileInfo.FileID.ToString();
            
            SqlCommand LUpdateCommand = this.DataAdapter.UpdateCommand;
            LUpdateCommand.CommandText = updateCommand;
            LUpdateCommand.Parameters.Clear();
            // The new bytes go in as @FileData with AFileInfo.Size as the declared size, so Size
            // must cover the full length of FileData.
            LUpdateCommand.Parameters.Add("@FileData", SqlDbType.Image, AFileInfo.Size);
            LUpdateCommand.Parameters[0].Value = AFileInfo.FileData;
            PrepareConn();
            LUpdateCommand.Prepare();
            // Unlike DeleteFile, the affected row count is not checked here, so an id with no
            // matching row completes without an error.
            LUpdateCommand.ExecuteNonQuery();
        }

        /// <summary>
        /// This function gets a content type key and return him a file disposition string
        /// in order to determine how to display this file in clients.
        /// </summary>
        /// <param name="fileContentKey">Like 1=FOLDER, 2=TEXT. This is primary key of _ContentTypes table.</param>
        /// <returns>A string like "Attachment" or "Inline" that determines the disposition of this file.</returns>
        public String getFileDispositionString(int fileContentKey)
        {
            // Looks up cnt_Disposition for a _ContentTypes key, which is concatenated as an
            // integer.
            String query = "select cnt_Disposition from _ContentTypes where cnt_Id = " + fileContentKey;
            SqlCommand LSelectCommand = this.DataAdapter.SelectCommand;
            LSelectCommand.CommandText = query;
            PrepareConn();
            SqlDataReader LDataReader = LSelectCommand.ExecuteReader();
            try
            {
                // An unknown key returns "Inline" without reading further.
                if (!LDataReader.HasRows)
                {
                    return "Inline";
                }
                LDataReader.Read();
                // A stored 0 maps to "Attachment" and 1 to "Inline". A NULL value makes GetInt32
                // throw SqlNullValueException.
                int disposition = LDataReader.GetInt32(0);
                switch(disposition)
                {
                    case 0:
                        return "Attachment";
                    case 1:
                        return "Inline";
                    default:
                        break;
                }
            }
            finally
            {
                LDataReader.Close();
                LDataReader.Dispose();
            }
            // Any other disposition number, such as 2, leaves the switch and returns an empty
            // string after the reader is closed.
            return "";
        }
    }
}

/*
 * Carries one repository file in memory: its metadata, its content bytes in FileData with their
 * count in Size, and an optional thumbnail in ThumbnailData. An instance is filled either from the
 * current row of a SqlDataReader, which loads bytes and thumbnail only when asked, or from a disk
 * file through FromFile. Both constructors copy 21 content-type strings from
 * RepositoryConsts.TheContentTypes, and ExtensionToFileType picks from them by extension.
 * TFileProcessor edits FileData and Size together and uses IsImage to decide which files it
 * decodes as pictures.
 */
using System;
using System.Data;
using System.IO;
using System.Data.SqlClient;

using Repository.Consts;

namespace Repository
{
    /// <summary>
    /// Summary description for TRepFile.
    /// </summary>
    [Serializable]
    public class TRepFile
    {
        /// <summary>
        /// The strings start as String.Empty, and the reader constructor overwrites them only for
        /// non-null columns.
        /// </summary>
        private String FFileOwner = String.Empty;
        private DateTime FModifiedTime;
        private String FFileName = String.Empty;
        private String FExtension = String.Empty;
        private String FDescription = String.Empty;
        private String FVersionDesc = String.Empty;
        private String FFileContentUrl = String.Empty;
        private String FCode = String.Empty;
        private String FBrainCenterId = String.Empty;

        private Int32 FFileID;
        /// <summary>
        /// FFileData holds the raw content. FSize is stored separately and is not derived from the
        /// array, so code that replaces one must set the other.
        /// </summary>
        private Byte[] FFileData;
        /// <summary>
        /// Optional small picture. When it is non-empty, TFileProcessor uses it instead of
        /// FFileData as the thumbnail source.
        /// </summary>
        private Byte[] FThumbnailData;
        private Int32 FSize;
        private Int32 FParentKey;
        private DateTime FModifiedDate;
        private DateTime FCreateDate;
        private Int32 FVersion;
        /// <summary>
        /// Per-instance copy of the content-type strings, indexed 0..20 by ExtensionToFileType.
        /// </summary>
        private String[] FContentTypes;
        //اگر عدد مخالف صفر باشد نشان از مجمع ورژن است
        private Int32 FVersionCollection;
        private Int32 FDept;
        private Int32 FContentKind;
        private Int32 FContentType;

        /// <summary>
        /// Unlike the string fields above it has no initializer, so it is null until set.
        /// </summary>
        private String FFreeText;
        //-----------------------
        private Int32 FLevel;
        /// <summary>
        /// The reader constructor fills only page count and duration from the WPV group; width,
        /// height, color depth and detail kind stay 0 unless set.
        /// </summary>
        private Int32 FWPVPageWidth;
        private Int32 FWPVPageHeight;
        private Int32 FWPVPageCount;
        private Int32 FWPVColorDepth;
        private Int32 FWPVDetailKind;
        private Int32 FWPVDuration;
        //---------
        public String FileOwner
        {
            get { return this.FFileOwner; }
            set { this.FFileOwner = value; }
        }
        //---------
        public DateTime ModifiedTime
        {
            get { return this.FModifiedTime; }
            set { this.FModifiedTime = value; }
        }
        //---------
        public String FileName
        {
            get { return this.FFileName; }
            set { this.FFileName = value; }
        }
        //---------
        public Int32 FileID
        {
            get { return this.FFileID; }
            set { this.FFileID = value; }
        }
        //---------
        public Int32 Size
        {
            // Size does not follow FileData.Length automatically. After a row is read without file
            // bytes, it can be non-zero while FileData is null.
            get { return this.FSize; }
            set { this.FSize = value; }
        }
        //---------
        public String Extension
        {
            get { return this.FExtension; }
            set { this.FExtension = value; }
        }
        //---------
        public Int32 ParentKey
        {
            get { return this.FParentKey; }
            set { this.FParentKey = value; }
        }
        //---------
        public String Description
        {
            get { return this.FDescription; }
            set { this.FDescription = value; }
        }
        //---------
        public DateTime ModifiedDate
        {
            get { return this.FModifiedDate; }
            set { this.FModifiedDate = value; }
        }
        //---------
        public DateTime CreateDate
        {
            get { return this.FCreateDate; }
            set { this.FCreateDate = value; }
        }
        //---------
        public Int32 Version
        {
            get { return this.FVersion; }
            set { this.FVersion = value; }
        }
        //---------
        public String VersionDesc
        {
            get { return this.FVersionDesc; }
            set { this.FVersionDesc = value; }
        }
        //---------
        public Int32 VersionCollection
        {
            get { return this.FVersionCollection; }
            set { this.FVersionCollection = value; }
        }
        //---------
        public Byte[] FileData
        {
            get { return this.FFileData; }
            set { this.FFileData = value; }
        }
        //---------
        public Byte[] ThumbnailData
        {
            get { return this.FThumbnailData; }
            set { this.FThumbnailData = value; }
        }
        //---------
        public Boolean HasFileData
        {
            get
            {
                // A null array and a zero-length array both count as no data.
                return ((this.FFileData != null) && (this.FFileData.Length > 0));
            }
        }
        //---------
        public Boolean HasThumbnailData
        {
            get
            {
                // Thumbnail and ThumpnailUpTo test this before decoding ThumbnailData.
                return ((this.FThumbnailData != null) && (this.FThumbnailData.Length > 0));
            }
        }
        //---------
        public Int32 Dept
        {
            get { return this.FDept; }
            set { this.FDept = value; }
        }
        //---------
        public Int32 ContentKind
        {
            get { return this.FContentKind; }
            set { this.FContentKind = value; }
        }
        //---------
        public Int32 ContentType
        {
            get { return this.FContentType; }
            set { this.FContentType = value; }
        }
        //---------
        public String FileContentUrl
        {
            get { return this.FFileContentUrl; }
            set { this.FFileContentUrl = value; }
        }
        //---------
        public String FreeText
        {
            get { return this.FFreeText; }
            set { this.FFreeText = value; }
        }
        //---------
        
        public String Code
        {
            get { return this.FCode; }
            set { this.FCode = value; }
        }
        //--------------------------------------------
        public Int32 Level
        {
            get { return this.FLevel; }
            set { this.FLevel = value; }
        }
        //--------------------------------------------
        public String BrainCenterId
        {
            get { return this.FBrainCenterId; }
            set { this.FBrainCenterId = value; }
        }
        //----------------------
        public Int32 WPVPageWidth
        {
            get
            {
                return FWPVPageWidth;
            }
            set
            {
                FWPVPageWidth = value;
            }
        }
        //
        public Int32 WPVPageHeight
        {
            get
            {
                return FWPVPageHeight;
            }
            set
            {
                FWPVPageHeight = value;
            }
        }
        //
        public Int32 WPVPageCount
        {
            get
            {
                return FWPVPageCount;
            }
            set
            {
                FWPVPageCount = value;
            }
        }
        //
        public Int32 WPVColorDepth
        {
            get
            {
                return FWPVColorDepth;
            }
            set
            {
                FWPVColorDepth = value;
            }
        }
        //
        public Int32 WPVDetailKind
        {
            get
            {
                return FWPVDetailKind;
            }
            set
            {
                FWPVDetailKind = value;
            }
        }
        //
        public Int32 WPVDuration
        {
            get
            {
                return FWPVDuration;
            }
            set
            {
                FWPVDuration = value;
            }
        }
        //----------------------------------
        public TRepFile() : base() 
        { 
            // Fills FContentTypes so ExtensionToFileType works on a new instance.
            this.InitRepFileContentTypes();
        }
        
        //-------------------------------------------------------
        public TRepFile(SqlDataReader AReader,
                        Boolean AGetFile,
                        Boolean AGetThumbOnly)
        {
            // Content types are set before the row check, so ExtensionToFileType works even when
            // the reader returns nothing.
            this.InitRepFileContentTypes();
            // The constructor advances the reader itself, so callers pass a reader before its
            // first Read, and only that first row is used.
            AReader.Read();
            // With no rows, every field keeps its default value; for example, FileID is 0.
            if (!AReader.HasRows)
            {
                return;
            }
            Int32 FIndex;

            // Each column is found by name through GetOrdinal, which throws
            // IndexOutOfRangeException when the query lacks it, so every do_ column read here must
            // be in the select list. A DBNull value leaves the field at its default.
            FIndex = AReader.GetOrdinal("do_ID");
            if (AReader[FIndex] != DBNull.Value)
            {
                this.FileID = AReader.GetInt32(FIndex);
            }
            //
            FIndex = AReader.GetOrdinal("do_FileName");
            if (AReader[FIndex] != DBNull.Value)
            {
                this.FileName = AReader.GetString(FIndex);
            }
            //
            FIndex = AReader.GetOrdinal("do_Extension");
            if (AReader[FIndex] != DBNull.Value)
            {
                this.Extension = AReader.GetString(FIndex);
            }
            //
            FIndex = AReader.GetOrdinal("do_Size");
            if (AReader[FIndex] != DBNull.Value)
            {
                this.Size = AReader.GetInt32(FIndex);
            }
            //
            FIndex = AReader.GetOrdinal("do_ParentKey");
            if (AReader[FIndex] != DBNull.Value)
            {
                this.FParentKey = AReader.GetInt32(FIndex);
            }
            //
            FIndex = AReader.GetOrdinal("do_Description");
            if (AReader[FIndex] != DBNull.Value)
            {
                this.FDescription = AReader.GetString(FIndex);
            }
            //
            FIndex = AReader.GetOrdinal("do_ModifiedDate");
            if (AReader[FIndex] != DBNull.Value)
            {
                this.FModifiedDate = AReader.GetDateTime(FIndex);
            }
            //
            FIndex = AReader.GetOrdinal("do_CreateDate");
            if (AReader[FIndex] != DBNull.Value)
            {
                this.CreateDate = AReader.GetDateTime(FIndex);
            }
            //
            FIndex = AReader.GetOrdinal("do_Version");
            if (AReader[FIndex] != DBNull.Value)
            {
                this.FVersion = AReader.GetInt32(FIndex);
            }
            //
            FIndex = AReader.GetOrdinal("do_VersionDesc");
            if (AReader[FIndex] != DBNull.Value)
            {
                this.FVersionDesc = AReader.GetString(FIndex);
            }
            //
            FIndex = AReader.GetOrdinal("do_VersionCollection");
            if (AReader[FIndex] != DBNull.Value)
            {
                this.FVersionCollection = AReader.GetInt32(FIndex);
            }
            //
            FIndex = AReader.GetOrdinal("do_ContentType");
            if (AReader[FIndex] != DBNull.Value)
            {
                this.FContentType = AReader.GetInt32(FIndex);
            }
            //
            FIndex = AReader.GetOrdinal("do_ContentKind");
            if (AReader[FIndex] != DBNull.Value)
            {
                this.FContentKind = AReader.GetInt32(FIndex);
            }
            //
            FIndex = AReader.GetOrdinal("do_Dept");
            if (AReader[FIndex] != DBNull.Value)
            {
                this.FDept = AReader.GetInt32(FIndex);
            }
            //
            FIndex = AReader.GetOrdinal("do_FreeText");
            if (AReader[FIndex] != DBNull.Value)
            {
                this.FFreeText = AReader.GetString(FIndex);
            }
            //
            FIndex = AReader.GetOrdinal("do_Code");
            if (AReader[FIndex] != DBNull.Value)
            {
                this.Code = AReader.GetString(FIndex);
            }
            //
            FIndex = AReader.GetOrdinal("do_Level");
            if (AReader[FIndex] != DBNull.Value)
            {
                this.Level = AReader.GetInt32(FIndex);
            }
            //-------------------------------------------
            FIndex = AReader.GetOrdinal("do_wpvPageCount");
            if (AReader[FIndex] != DBNull.Value)
            {
                this.WPVPageCount = AReader.GetInt32(FIndex);
            }
            //
            FIndex = AReader.GetOrdinal("do_wpvDuration");
            if (AReader[FIndex] != DBNull.Value)
            {
                this.WPVDuration = AReader.GetInt32(FIndex);
            }
            //---------------------------------------------
            this.FileData = null;
            this.ThumbnailData = null;
            this.FFileContentUrl = "";
            if (AGetFile)
            {
                // Only do_Thumbnail is looked up by name. The file bytes and the content URL are
                // read at the next two ordinals, so the query must list do_Thumbnail, the file
                // data column and the URL column in that order.
                FIndex = AReader.GetOrdinal("do_Thumbnail");
                if (!AReader.IsDBNull(FIndex))
                {
                    // The binary columns are cast straight to byte arrays, so they must hold
                    // binary data.
                    this.ThumbnailData = (Byte[])AReader.GetValue(FIndex);
                }
                if (!AReader.IsDBNull(FIndex + 1))
                {
                    this.FileData = (Byte[])AReader.GetValue(FIndex + 1);
                }
                if (AReader[FIndex + 2] != DBNull.Value)
                {
                    this.FFileContentUrl = AReader.GetString(FIndex + 2);
                }
            }
        }
        //-------------------------------------------------------
        public void InitRepFileContentTypes()
        {
            // Copies indices 0 to 20, so RepositoryConsts.TheContentTypes needs at least 21
            // entries or an IndexOutOfRangeException follows. Calling this again resets the copy.
            this.FContentTypes = new String[21];

            for (Int32 FIndex = 0; FIndex <= 20; FIndex++)
            {
                this.FContentTypes[FIndex] = RepositoryConsts.TheContentTypes[FIndex];
            }//for
        }
        //--------------------------------------------------------
        public String ExtensionToFileType()
        {
            String __Result = "";
            if (this.FExtension.Length < 1)
            {
                return __Result;
            }
            // Upper-casing and appending '.' lets each test search a dot-separated list while
            // matching only whole entries: '.htm' becomes '.HTM.', which is found in
            // '.HTML.HTM.VHTML.', while '.ht' becomes '.HT.' and matches nothing. The first list
            // that matches wins, in the order written, and no match leaves the result at its
            // initial value.
            String __PreTypeExt = this.FExtension.ToUpper() + '.';
            if (".HTML.HTM.VHTML.".IndexOf(__PreTypeExt) >= 0)
            {
                __Result = this.FContentTypes[0];
            }
            else if (".TXT.TEXT.".IndexOf(__PreTypeExt) >= 0)
            {
                __Result = this.FContentTypes[1];
            }
            else if (".JPG.JPEG.".IndexOf(__PreTypeExt) >= 0)
            {
                __Result = this.FContentTypes[2];
            }
            else if (".GIF.".IndexOf(__PreTypeExt) >= 0)
            {
                __Result = this.FContentTypes[3];
            }
            else if (".TIFF.TIF.".IndexOf(__PreTypeExt) >= 0)
            {
                __Result = this.FContentTypes[4];
            }
            else if (".BMP.BITMAP.".IndexOf(__PreTypeExt) >= 0)
            {
                __Result = this.FContentTypes[5];
            }
            else if (".WAV.".IndexOf(__PreTypeExt) >= 0)
            {
                __Result = this.FContentTypes[6];
            }
            else if (".MID.MIDI.".IndexOf(__PreTypeExt) >= 0)
            {
                __Result = this.FContentTypes[7];
            }
            else if (".MP3.".IndexOf(__PreTypeExt) >= 0)
            {
                __Result = this.FContentTypes[8];
            }
            else if (".RA.".IndexOf(__PreTypeExt) >= 0)
            {
                __Result = this.FContentTypes[9];
            }
            else if (".MPG.MPEG.MPE.".IndexOf(__PreTypeExt) >= 0)
            {
                __Result = this.FContentTypes[10];
            }
            else if (".MPV2.MP2V.".IndexOf(__PreTypeExt) >= 0)
            {
                __Result = this.FContentTypes[11];
            }
            else if (".AVI.".IndexOf(__PreTypeExt) >= 0)
            {
                __Result = this.FContentTypes[12];
            }
            else if (".QT.MOV.".IndexOf(__PreTypeExt) >= 0)
            {
                __Result = this.FContentTypes[13];
            }
            else if (".RAM.RM.".IndexOf(__PreTypeExt) >= 0)
            {
                __Result = this.FContentTypes[14];
            }
            else if (".PDF.".IndexOf(__PreTypeExt) >= 0)
            {
                __Result = this.FContentTypes[15];
            }
            else if (".RTF.".IndexOf(__PreTypeExt) >= 0)
            {
                __Result = this.FContentTypes[16];
            }
            else if (".DOC.".IndexOf(__PreTypeExt) >= 0)
            {
                // '.docx' becomes '.DOCX.', which is not in '.DOC.', so it gets no type.
                __Result = this.FContentTypes[17];
            }
            else if (".XLS.XLC.XLL.XLM.XLW.".IndexOf(__PreTypeExt) >= 0)
            {
                __Result = this.FContentTypes[18];
            }
            else if (".PPT.PPS.".IndexOf(__PreTypeExt) >= 0)
            {
                __Result = this.FContentTypes[19];
            }
            else if (".PNG.".IndexOf(__PreTypeExt) >= 0)
            {
                // PNG maps to index 20 here, but IsImage returns false for '.png', so
                // TFileProcessor handles such a file as a non-picture.
                __Result = this.FContentTypes[20];
            }
            return __Result;
        }
        //--------------------------------------------------------
        public static void FromFile(TRepFile ARepFile, String AFileName)
        {
            // FileShare.ReadWrite lets the file be read while another process still has it open
            // for writing.
            using ( FileStream FFileStream = new FileStream(AFileName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                // FileName keeps the extension: 'C:\in\a.jpg' gives FileName 'a.jpg' and Extension
                // '.jpg'.
                ARepFile.FileName = Path.GetFileName(AFileName);
                ARepFile.Extension = Path.GetExtension(AFileName);
                // Convert.ToInt32 throws OverflowException for files over Int32.MaxValue bytes.
                // The buffer is sized from the same value, so Size equals FileData.Length.
                ARepFile.FSize = Convert.ToInt32(FFileStream.Length);
                Byte[] BufferedData = new Byte[ARepFile.FSize];
                FFileStream.Read(BufferedData, 0, (Int32)FFileStream.Length);
                ARepFile.FileData = BufferedData;
                
                // Any thumbnail from earlier content is dropped, so the next Thumbnail call uses
                // the new bytes.
                ARepFile.ThumbnailData = null;
                FFileStream.Close();
            }
        }
        //--------------------------------------------------------
        public static TRepFile FromFile(String AFileName)
        {
            // The default constructor fills the content types before loading.
            TRepFile __Result = new TRepFile();
            FromFile(__Result, AFileName);
            return __Result;
        }
        //--------------------------------------------------------
        public Boolean IsImage()
        {
            // The test is case-insensitive. These are the same ten extensions that
            // TFileProcessor.ExtensionToImageFormat maps by name, and anything else, such as
            // '.png' or '.tif', is not treated as a picture.
            switch (this.FExtension.ToLower())
            {
                case ".jpg": return (true);
                case ".jpeg": return (true);
                case ".bmp": return (true);
                case ".gif": return (true);
                case ".wmf": return (true);
                case ".emf": return (true);
                case ".tiff": return (true);
                case ".exif": return (true);
                case ".icon": return (true);
                case ".ico": return (true);
                default: return (false);
            }
        }
    }
}

/*
 * Plain data holders for search output. ResultFields is a set of public flags plus a count, one
 * flag per field a result can carry. QueryResult is one result record: its key and score come from
 * its constructor, and its other fields are set afterwards through pass-through properties.
 * Neither class validates or derives anything.
 */
using System;
using System.Web;

namespace RequestProcessor
{
    /// <summary>
    /// All members are public fields with no constructor logic, so every flag starts false and
    /// fieldsCount starts at 0. Nothing in this class ties fieldsCount to how many flags are set.
    /// </summary>
    public class ResultFields
    {
        public bool hasId;
        public bool hasGUID;
        public bool hasFileName;
        public bool hasExtension;
        public bool hasSize;
        public bool hasDescription;
        public int fieldsCount;
        public bool hasContentType;
        public bool hasContentKind;
        public bool hasDept;
        public bool hasTag;
        public bool hasCode;
        public bool hasLevel;
        public bool hasCreateDate;
        public bool hasModifiedDate;
        public bool hasLevelName;
        public bool hasLevelEngName;
        public bool hasBrainCenterId;
        public bool hasVersion;
        public bool hasVersionDesc;
        public bool hasProcessDesc;
        public bool hasUrl;
        public bool hasNote;
        public bool hasWPVPageWidth;
        public bool hasWPVPageHeight;
        public bool hasWPVPageCount;
        public bool hasWPVColorDepth;
        public bool hasWPVDetailKind;
        public bool hasWPVDuration;
    }

    /// <summary>
    /// Every property reads and writes its backing field directly with no checks, so null strings,
    /// negative sizes and any DateTime are accepted.
    /// </summary>
    public class QueryResult
    {
        /// <summary>
        /// Until assigned, the remaining fields keep their defaults: null for strings, 0 for
        /// numbers and DateTime.MinValue for the two dates.
        /// </summary>
        private int m_Key;
        private int m_ParentKey;
        private float m_Score;
        private string m_Guid;
        private string m_FileName;
        private string m_Extension;
        private long m_Size;
        private string m_Description;
        private string m_ProcessDesc;
        private int m_ContentType;
        private int m_ContentKind;
        private int m_Dept;
        private string m_Tag;
        private string m_Code;
        private int m_Level;
        private DateTime m_CreateDate;
        private DateTime m_ModifiedDate;
        private string m_LevelName;
        private string m_LevelEngName;
        private string m_BrainCenterId;
        private string m_Version;
        private string m_VersionDesc;
        private string m_url;

        private int m_WPVPageWidth;
        private int m_WPVPageHeight;
        private int m_WPVPageCount;
        private int m_WPVColorDepth;
        private int m_WPVDetailKind;
        private int m_WPVDuration;

        /// <summary>
        /// ContentKind, ContentType and Dept are int codes stored exactly as given.
        /// </summary>
        public int ContentKind
        {
            get
            { return m_ContentKind; }
            set
            { m_ContentKind = value; }
        }
        public int ContentType
        {
            get
            { return m_ContentType; }
            set
            { m_ContentType = value; }
        }
        public int Dept
        {
            get
            { return m_Dept; }
            set
            { m_Dept = value; }
        }

        /// <summary>
        /// Only key and score are required, and Key and Score stay writable afterwards.
        /// </summary>
        public QueryResult(int key, float score)
        {
            m_Key = key;
            m_Score = score;
        }
        public string Url
        {
            get
            { return m_url; }
            set
            { m_url = value; }
        }
        public int Key
        {
            get
            { return m_Key; }
            set
            { m_Key = value; }
        }
        public int ParentKey
        {
            get
            { return m_ParentKey; }
            set
            { m_ParentKey = value; }
        }
        public float Score
        {
            get
            { return m_Score; }
            set
            { m_Score = value; }
        }
        /// <summary>
        /// Guid is kept as a string, so its format is not checked.
        /// </summary>
        public string Guid
        {
            get
            { return m_Guid; }
            set
            { m_Guid = value; }
        }
        public string BrainCenterId
        {
            get
            { return m_BrainCenterId; }
            set
            { m_BrainCenterId = value; }
        }
        public string Version
        {
            get
            { return m_Version; }
            set
            { m_Version = value; }
        }
        public string VersionDesc
        {
            get
            { return m_VersionDesc; }
            set
            { m_VersionDesc = value; }
        }
        public string FileName
        {
            get
            { return m_FileName; }
            set
            { m_FileName = value; }
        }
        public string Extension
        {
            get
            { return m_Extension; }
            set
            { m_Extension = value; }
        }
        /// <summary>
        /// Size is a long, unlike the other numeric fields, so values above int.MaxValue fit.
        /// </summary>
        public long Size
        {
            get
            { return m_Size; }
            set
            { m_Size = value; }
        }
        public string Description
        {
            get
            { return m_Description; }
            set
            { m_Description = value; }
        }
        /// <summary>
        /// ProcessDescription is the public name for m_ProcessDesc and corresponds to the
        /// hasProcessDesc flag in ResultFields.
        /// </summary>
        public string ProcessDescription
        {
            get
            { return m_ProcessDesc; }
            set
            { m_ProcessDesc = value; }
        }
        public string Tag
        {
            get
            { return m_Tag; }
            set
            { m_Tag = value; }
        }
        public string Code
        {
            get
            { return m_Code; }
            set
            { m_Code = value; }
        }
        public int Level
        {
            get
            { return m_Level; }
            set
            { m_Level = value; }
        }
        public DateTime CreateDate
        {
            get
            { return m_CreateDate; }
            set
            { m_CreateDate = value; }
        }
        public DateTime ModifiedDate
        {
            get
            { return m_ModifiedDate; }
            set
            { m_ModifiedDate = value; }
        }
        /// <summary>
        /// LevelName and LevelEngName sit beside the numeric Level; nothing here keeps the three
        /// consistent.
        /// </summary>
        public string LevelName
        {
            get
            { return m_LevelName; }
            set
            { m_LevelName = value; }
        }
        public string LevelEngName
        {
            get
            { return m_LevelEngName; }
            set
            { m_LevelEngName = value; }
        }
        /// <summary>
        /// The six WPV properties are plain ints that stay 0 unless set, each with a matching
        /// hasWPV flag in ResultFields.
        /// </summary>
        public int WPVPageWidth
        {
            get
            { return m_WPVPageWidth; }
            set
            { m_WPVPageWidth = value; }
        }
        public int WPVPageHeight
        {
            get
            { return m_WPVPageHeight; }
            set
            { m_WPVPageHeight = value; }
        }
        public int WPVPageCount
        {
            get
            { return m_WPVPageCount; }
            set
            { m_WPVPageCount = value; }
        }
        public int WPVColorDepth
        {
            get
            { return m_WPVColorDepth; }
            set
            { m_WPVColorDepth = value; }
        }
        public int WPVDetailKind
        {
            get
            { return m_WPVDetailKind; }
            set
            { m_WPVDetailKind = value; }
        }
        public int WPVDuration
        {
            get
            { return m_WPVDuration; }
            set
            { m_WPVDuration = value; }
        }
    }
}

/*
 * Gathers what the web page viewer needs about one stored file. The constructor records the
 * caller's access, image, security and query settings. It then fills the remaining fields from the
 * session's repository object: description, size, page count, detail kind, duration, searchability
 * and bookmark labels. After that the object is read through properties, and only
 * CurrentPageNumber and Ratio can be changed. Several properties derive their value from
 * FImageFormat, which decides how FImageQuality is read.
 */
using System;
using System.Collections.Generic;
using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using System.Web.UI.HtmlControls;
using ReposSession;

namespace WebPageView
{
    /// <summary>
    /// Summary description for WebPageViewFileInformation
    /// </summary>
    public class WPVFileInformation
    {
        #region Fields

        string FFileID;
        string FFileDesc;
        string FFileName;
        string FFileCode;
        string FFileExtendDesc;
        int FPageCount;
        int FWidth;
        int FHeight;
        int FCurrentPageNumber;
        int FDetailKind; //0-,1-Image,2-Movie,3-Sound,4-NotSpecific
        int FDuration;
        float FRatio;
        UserAccess.TAccTypes FUserAcc;
        bool FIsContentSearchable;
        bool FIsKeywordSearchable;
        
        /// <summary>
        /// Format 0 and the other formats use FImageQuality differently; see ImageQuality and
        /// PNGImageColorDepth.
        /// </summary>
        int FImageFormat;
        int FImageQuality;
        int FSecurityKind;
        int FSecurityParam;

        bool FCorruptionIsEnabled;
        int FCorruptionRatio;

        int FColorDepth;
        
        int FVideoSecurityKind;
        int FVideoSecurityParam;
        
        string FContentQuery;
        string FKeywordQuery;
        
		List<WPVLabel> FBookmarkList;
		
		#endregion Fields

        #region Properties

        public string FileID
        {
            get { return this.FFileID; }
        }

        public string FileDesc
        {
            get { return this.FFileDesc; }
        }

		public string FileExtendDesc
        {
            get { return this.FFileExtendDesc; }
        }
		
		 public string FileCode
        {
            get { return this.FFileCode; }
        }

        public string FileName
        {
            get { return this.FFileName; }
        }

        public int PageCount
        {
            get { return this.FPageCount; }
        }

        public int Width
        {
            get { return this.FWidth; }
        }

        public int Height
        {
            get { return this.FHeight; }
        }

        public int CurrentPageNumber
        {
            get { return this.FCurrentPageNumber; }
            set { this.FCurrentPageNumber = value; }
        }

		public float Ratio
        {
            get { return this.FRatio; }
            set { this.FRatio = value; }
        }

        public UserAccess.TAccTypes UserAcc
        {
            get { return this.FUserAcc; }
        }

        public bool IsContentSearchable
        {
            get { return this.FIsContentSearchable; }
        }

        public bool IsKeywordSearchable
        {
            get { return this.FIsKeywordSearchable; }
        }

        public int ImageFormat
        {
            get { return this.FImageFormat; }
        }

        /// <summary>
        /// Format 0 returns the stored quality, and any other format reports 100.
        /// </summary>
        public int ImageQuality
        {
            get 
            {
                if (FImageFormat == 0)
                    return FImageQuality;
                else
                    return 100;                     
            }
        }

        /// <summary>
        /// Format 0 returns a fixed 24. For other formats the stored FImageQuality value is
        /// returned as the color depth.
        /// </summary>
        public int PNGImageColorDepth
        {
            get
            {
                if (FImageFormat == 0)
                    return 24;
                else
                    return this.FImageQuality;
            }
        }

        public int SecurityKind
        {
            get { return this.FSecurityKind; }
        }

        public int SecurityParam
        {
            get { return this.FSecurityParam; }
        }

        public int VideoSecurityKind
        {
            get { return this.FVideoSecurityKind; }
        }

        public int VideoSecurityParam
        {
            get { return this.FVideoSecurityParam; }
        }

        public bool CorruptionIsEnabled
        {
            get { return this.FCorruptionIsEnabled; }
        }

        public int CorruptionRatio
        {
            get { return this.FCorruptionRatio; }
        }

        /// <summary>
        /// Only format 1 maps to PNG; 0 and every other value map to JPEG.
        /// </summary>
        public string ImageContentType
        {
            get
            {
                if (ImageFormat == 1)
                    return "image/png";
                else
                    return "image/jpeg";
            }
        }

        public int ColorDepth
        {
            get { return this.FColorDepth; }
        }

        /// <summary>
        /// Format 0 uses the file's color depth unchanged. Otherwise the depth is capped by
        /// PNGImageColorDepth, e.g. FColorDepth 24 with FImageQuality 8 under format 1 gives 8.
        /// </summary>
        public int EffectiveColorDepth
        {
            get
            {
                if (FImageFormat == 0)
                    return FColorDepth;
                else
                    return Math.Min(FColorDepth, this.PNGImageColorDepth);
            }
        }

        public int DetailKind
        {
            get { return this.FDetailKind; }
        }

        public int Duration
        {
            get { return this.FDuration; }
        }

        public string ContentQuery
        {
            get { return this.FContentQuery; }
        }

        public string KeywordQuery
        {
            get { return this.FKeywordQuery; }
        }

        public List<WPVLabel> BookmarkList
        {
            get { return this.FBookmarkList; }
        }

        #endregion Properties

        /// <summary>
        /// AFileID must be numeric, since each repository call below converts it with
        /// Convert.ToInt32, which throws otherwise.
        /// </summary>
        public WPVFileInformation(string AFileID, UserAccess.TAccTypes AUserAcc, int AnImageFormat, int AnImageQuality, int ASecurityKind, int ASecurityParam, bool ACorruptionIsEnabled, int ACorruptionRatio, int AVideoSecurityKind, int AVideoSecurityParam, string AContentQuery, string AKeywordQuery)
        {
            FFileID = AFileID;
            FUserAcc = AUserAcc;
            FImageFormat = AnImageFormat;
            FImageQuality = AnImageQuality;
            FSecurityKind = ASecurityKind;
            FSecurityParam = ASecurityParam;
            FCorruptionIsEnabled = ACorruptionIsEnabled;
            FCorruptionRatio = ACorruptionRatio;

            FVideoSecurityKind = AVideoSecurityKind;
            FVideoSecurityParam = AVideoSecurityParam;

            FContentQuery = AContentQuery;
            FKeywordQuery = AKeywordQuery;

            // Fills the description, size, page count, detail kind, duration, name, color depth
            // and code through out parameters. The next call needs FFileCode from here, so the
            // order must stay.
            TReposSession.ReposSession().SimRep.GetWebPageViewInfo(Convert.ToInt32(AFileID), out FFileDesc, out FWidth, out FHeight, out FPageCount, out FDetailKind, out FDuration, out FFileName, out FColorDepth, out FFileCode);
            TReposSession.ReposSession().SimRep.GetExtendDODesc(FFileCode, out this.FFileExtendDesc);
            
            // Ratio starts at 0 and is left for callers to set through the Ratio property.
            FRatio = 0;
            
            FIsContentSearchable = TReposSession.ReposSession().SimRep.IsWebPageViewContentSearchable(Convert.ToInt32(AFileID));
            FIsKeywordSearchable = TReposSession.ReposSession().SimRep.IsWebPageViewKeywordSearchable(Convert.ToInt32(AFileID));
            
            // Bookmarks are the labels of this file selected with the WPVLabel bookmark mask.
            FBookmarkList = TReposSession.ReposSession().SimRep.SearchWPVLabels(Convert.ToInt32(AFileID), -1, WPVLabel.WPVLabelKind_BookMarkMask, 0);            
        }
    }
}

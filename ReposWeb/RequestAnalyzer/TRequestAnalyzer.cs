/*
 * Turns a repository request's query string into a loaded file plus a sequence of processing
 * steps. AnalyzeThis copies the incoming query into FQueryString and lets the Encapsulator add to
 * it if asked. It then loads the file by FileID or FileGuid and applies the access check unless
 * only a thumbnail is wanted. ProcessCommand then parses the cmd list and dispatches each entry to
 * a Process method, which reads its own parameters from the same FQueryString. Redirecting
 * commands write a meta-refresh page and end the response, and FQueryString and FCurrentFile are
 * instance state reused by every call.
 */
using System;
using System.Collections;
using System.Collections.Specialized;
using System.Web;
using System.IO;
using System.Drawing;
using FileProcessingTools;
using Repository;

namespace RequestAnalyzer
{
    public class TRequestAnalyzer
    {
        private NameValueCollection FQueryString;
        public  NameValueCollection RAQueryString           { get { return FQueryString; } }
        /// <summary>
        /// True when any key equal to "cmd" (ignoring case) has a value containing "thumb"
        /// (ignoring case), so "cmd=gray,Thumb" counts. The positional indexer returns all values
        /// of that key joined with commas. The loop does not stop at a match; the result can only
        /// turn true.
        /// </summary>
        public  bool HasThumbInQuery
        {
            get
            {
                bool    vResult = false;
                for (int ii = 0; ii < FQueryString.Count; ii++)
                    if ((FQueryString.AllKeys[ii] != null) && (FQueryString.AllKeys[ii].ToLower() == "cmd") && (FQueryString[ii].ToLower().Contains("thumb")))
                        vResult = true;
                return vResult;
            }
        }
        public int                          QueryCount              { get { return FQueryString == null ? 0 : FQueryString.Count; } }

        /// <summary>
        /// Parses "cmd" into TRepositoryCommands, upper-casing it first so that names match
        /// GetCommand regardless of case; a missing or empty value means GETFILE. Entries are not
        /// trimmed, so " THUMB" or the empty entry in "GRAY,,THUMB" reaches GetCommand and throws.
        /// The list is rebuilt on every read from the current FQueryString.
        /// </summary>
        public ArrayList Commands
        {
            get
            {
                ArrayList   vResult = new ArrayList();
                String      vCommands = FQueryString.Get("cmd");
                
                if (String.IsNullOrEmpty(vCommands))
                    vCommands = "";

                if (vCommands.Length > 0)
                    vCommands = vCommands.ToUpper();
                else
                    vCommands = "GETFILE";

                // The added trailing comma lets the loop emit the last name when it reaches a
                // separator. "GRAY,THUMB" becomes "GRAY,THUMB," and yields two commands; a value
                // already ending in a comma is left as it is.
                if (vCommands[vCommands.Length - 1] != ',')
                    vCommands += ',';

                String  vStrCmd = "";

                for (int ii = 0; ii <= vCommands.Length - 1; ii++)
                {
                    if (vCommands[ii] == ',')
                    {
                        vResult.Add(GetCommand(vStrCmd));
                        vStrCmd = "";
                    }
                    else
                        vStrCmd += vCommands[ii];
                }

                // Thumb overrides every other command: "THUMB,GRAY" ends as just cmdThumb,
                // whatever else was listed.
                bool    vNeedToRemoveWPV = false;
                for (int ii = 0; ii < vResult.Count; ii++)
                    if ((TRepositoryCommands)vResult[ii] == TRepositoryCommands.cmdThumb)
                        vNeedToRemoveWPV = true;

                bool    vNeedToAddWPV = false;
                // WPV entries are removed in place, and ii is decremented so the element shifted
                // into the freed slot is still examined; the PLAYREAL loop below does the same.
                for (int ii = 0; ii < vResult.Count; ii++)
                    if ((TRepositoryCommands)vResult[ii] == TRepositoryCommands.cmdWebPageView)
                    {
                        vResult.RemoveAt(ii);
                        ii--;
                        vNeedToAddWPV = true;
                    }

                bool    vNeedToAddPlayReal = false;
                for (int ii = 0; ii < vResult.Count; ii++)
                    if ((TRepositoryCommands)vResult[ii] == TRepositoryCommands.cmdPlayReal)
                    {
                        vResult.RemoveAt(ii);
                        ii--;
                        vNeedToAddPlayReal = true;
                    }

                // Resulting precedence: "THUMB,WPV" gives [cmdThumb]; "WPV,GRAY" gives
                // [cmdWebPageView] alone; "WPV,PLAYREAL" gives [cmdPlayReal], because WPV is
                // dropped when PLAYREAL is present. "PLAYREAL,GRAY" gives [cmdGray, cmdPlayReal];
                // the play step moves last, and since it redirects and ends the response, nothing
                // after it would run.
                if (vNeedToRemoveWPV)
                {
                    vResult.Clear();
                    vResult.Add(TRepositoryCommands.cmdThumb);
                }
                if (vNeedToAddWPV && !vNeedToRemoveWPV && !vNeedToAddPlayReal)
                {
                    vResult.Clear();
                    vResult.Add(TRepositoryCommands.cmdWebPageView);
                }
                if (vNeedToAddPlayReal && !vNeedToRemoveWPV)
                    vResult.Add(TRepositoryCommands.cmdPlayReal);
                return vResult;
            }
        }
        /// <summary>
        /// Parsed again on every read. A missing, non-numeric or zero FileID leaves 0 from
        /// TryParse, and FileGuid is then resolved through SimRep; with neither present, the read
        /// throws the localized no-file message. For example, "FileID=abc&amp;FileGuid=..." is
        /// looked up by the guid.
        /// </summary>
        public int                          FileID
        {
            get
            {
                int     vResult = 0;
                int.TryParse(FQueryString.Get("FileID"), out vResult);

                if (vResult == 0)
                {
                    String  vFileGuid = FQueryString.Get("FileGuid");

                    if (String.IsNullOrEmpty(vFileGuid))
                        throw new Exception(ReposSession.TReposSession.ReposSession().langIsFarsi ? "هيچ فايلي انتخاب نشده است." : "No File has been selected.");

                    vResult = ReposSession.TReposSession.ReposSession().SimRep.GetFileIdFromGuid(vFileGuid, ReposSession.TReposSession.ReposSession().langIsFarsi);
                }

                return vResult;
            }
        }
        private TRepFile                    FCurrentFile;
        public  TRepFile                    CurrentFile             { get { return FCurrentFile; } }

        private Encapsulator.TEncapsulator  FEncapsulator;
        public  Encapsulator.TEncapsulator  Encapsulator            { get { return FEncapsulator; } set { FEncapsulator = value; } }

        /// <summary>
        /// Target of the last redirect. RedirectResponse sets it, AnalyzeThis clears it before each
        /// ProcessCommand run and afterwards copies it into the returned file's FileContentUrl.
        /// </summary>
        private String                      FResultUrl = String.Empty;

        private UserAccess.TUserAccessManager FUserAccManager;
        public UserAccess.TUserAccessManager UserAccManager         { get { return FUserAccManager; } }

        public void SendMasterPageLogo()
        {
        }

        public TRepFile AnalyzeThis(NameValueCollection AQueryString, bool AnalyzeEncapsulated)
        {
            TRepFile            vResult;

            // The previous request's entries are cleared first, because NameValueCollection.Add
            // appends values. Without this, a repeated key such as cmd would carry the old values
            // joined to the new ones.
            FQueryString.Clear();
            FQueryString.Add(AQueryString);
            // GetQuery receives FQueryString before the thumb test and the file lookup, so
            // anything it puts there counts for both.
            if (AnalyzeEncapsulated) Encapsulator.GetQuery(FQueryString);
            // Read once, before loading: a thumbnail request loads the file in thumb-only mode and
            // skips the file access check below.
            bool                vHasThumbInQuery = HasThumbInQuery;
            GetCurrentFile(vHasThumbInQuery);

            if (!vHasThumbInQuery)
                UserAccManager.CheckFileAccessbiltiy(CurrentFile.FileID);

            // Access-dependent entries are appended after the check. Commands and every Process
            // method read FQueryString afterwards and therefore see them.
            FQueryString.Add(UserAccManager.ExtraQueryString);

            FResultUrl = "";
            ProcessCommand();
            vResult = CurrentFile;
                
            // FileContentUrl is replaced by FResultUrl, which stays empty unless a command went
            // through RedirectResponse.
            vResult.FileContentUrl = FResultUrl;
            return vResult;
        }

        /// <summary>
        /// The Encapsulator is built first, because the access manager's Init receives it together
        /// with the session's SQL connection and user access key.
        /// </summary>
        public TRequestAnalyzer(ReposSession.TReposSession AReposSession)
        {
            this.Encapsulator = new Encapsulator.TEncapsulator();
            this.Encapsulator.Connection = AReposSession.SqlConn;
            this.Encapsulator.DataAdapter = AReposSession.SqlAdapterRep;
            FUserAccManager = new UserAccess.TUserAccessManager();
            FUserAccManager.Init(this.Encapsulator, AReposSession.SqlConn);
            FUserAccManager.AccKey = AReposSession.UserAcc;

            FQueryString = new NameValueCollection();
        }

        ~TRequestAnalyzer()
        {
            this.Encapsulator = null;
            FUserAccManager = null;
        }
        
        /// <summary>
        /// Reads FileID, so this throws when neither FileID nor FileGuid identifies a file. The
        /// thumb flag becomes GetFileInfo's thumb-only argument.
        /// </summary>
        protected void GetCurrentFile(bool AGetThumbOnly)
        {
            FCurrentFile = ReposSession.TReposSession.ReposSession().SimRep.GetFileInfo(FileID, true, AGetThumbOnly, ReposSession.TReposSession.ReposSession().langIsFarsi);
        }

        /// <summary>
        /// Expects the upper-cased names that Commands produces. Any other text, including an empty
        /// entry, throws the localized invalid-command message.
        /// </summary>
        public TRepositoryCommands GetCommand(string AStrCmd)
        {
            switch (AStrCmd)
            {
                case "GETFILE"      : return TRepositoryCommands.cmdGetFile;
                case "FLIPROTATE"   : return TRepositoryCommands.cmdFlipRotate;
                case "THUMB"        : return TRepositoryCommands.cmdThumb;
                case "CONVERT"      : return TRepositoryCommands.cmdConvert;
                case "WRITEIMAGE"   : return TRepositoryCommands.cmdWriteImage;
                case "GRAY"         : return TRepositoryCommands.cmdGray;
                case "RESIZEFILE"   : return TRepositoryCommands.cmdResizeFile;
                case "PLAYREAL"     : return TRepositoryCommands.cmdPlayReal;
                case "WRDSPLTUNT"   : return TRepositoryCommands.cmdWrdSpltUnt;
                case "WRDSPLTPG"    : return TRepositoryCommands.cmdWrdSpltPg;
                case "PDFSPLT"      : return TRepositoryCommands.cmdPDFSplt;
                case "WPV"          : return TRepositoryCommands.cmdWebPageView;
            }
            throw new Exception(ReposSession.TReposSession.ReposSession().langIsFarsi ? "دستور مناسبي فرستاده نشده است." : "No suitable command has been sent.");
        }
        
        /// <summary>
        /// Runs the commands in list order against the same CurrentFile, so "GRAY,FLIPROTATE" greys
        /// the image and then rotates it. A step that redirects ends the response, and later steps
        /// do not run.
        /// </summary>
        protected void ProcessCommand()
        {
            ArrayList vCommands = Commands;
            for (int ii = 0; ii < vCommands.Count; ii++)
            {
                switch ((TRepositoryCommands)vCommands[ii])
                {
                    case TRepositoryCommands.cmdGetFile         :
                        {
                            // A file stored behind a content URL is redirected to its mounted
                            // location. A record without file data is sent to its full-record page
                            // instead.
                            ProcessRedirectedFile();
                            if (!CurrentFile.HasFileData)
                                RedirectResponse("WebUI/FullRecord.aspx?doID=" + CurrentFile.FileID + "&_mode=1");
                            break ;
                        }
                    case TRepositoryCommands.cmdWebPageView     :
                        {
                            // ContentQuery and KeywordQuery are URL-encoded so that each arrives
                            // as a single parameter of the viewer URL, even when it contains & or
                            // =.
                            RedirectResponse("WebPageView.aspx?FileId=" + CurrentFile.FileID + "&ContentQuery=" + HttpUtility.UrlEncode(FQueryString.Get("ContentQuery")) + "&KeywordQuery=" + HttpUtility.UrlEncode(FQueryString.Get("KeywordQuery")));
                            break ;
                        }
                    case TRepositoryCommands.cmdThumb           :
                        {
                            try
                            {
                                ProcessThumb();
                            }
                            catch (Exception ex)
                            {
                                // For a guest, the thumbnail-parameter failure is reported as the
                                // guest restriction. It is recognized by comparing the exact
                                // message text thrown by ProcessThumb, so the two strings must
                                // stay identical.
                                if (ReposSession.TReposSession.ReposSession().IsGuest && (ex.Message == "پارامتر مناسبي براي ايجاد تصوير تغيير اندازه يافته پيدا نشد."))
                                    throw new Exception(ReposSession.TReposSession.ReposSession().langIsFarsi ? String.Format(" کاربر شما({0}) بعنوان يک کاربر مهمان تعريف شده و کاربر مهمان تنها قابليت دسترسی به تصاوير کوچک را دارد.", ReposSession.TReposSession.ReposSession().UserName) : String.Format(" Your username ({0}) is defined as a guest and the guest user just has access to thumbnails.", ReposSession.TReposSession.ReposSession().UserName));
                                else
                                    throw ex;
                            }
                            break;
                        }
                    case TRepositoryCommands.cmdGray            : ProcessGray();                        break;
                    case TRepositoryCommands.cmdFlipRotate      : ProcessFlipRotate();                  break;
                    case TRepositoryCommands.cmdConvert         : ProcessConvert();                     break;
                    case TRepositoryCommands.cmdWriteImage      : ProcessWriteImage();                  break;
                    case TRepositoryCommands.cmdResizeFile      : ProcessResizeFile();                  break;
                    case TRepositoryCommands.cmdPlayReal        : ProcessPlayReal();                    break;
                    case TRepositoryCommands.cmdWrdSpltUnt      : ProcessWrdSpltUnt();                  break;
                    case TRepositoryCommands.cmdWrdSpltPg       : ProcessWrdSpltPg();                   break;
                    case TRepositoryCommands.cmdPDFSplt         : ProcessPDFSplt();                     break;
                }
            }
        }
        
        protected void ProcessThumb()
        {
            int     vThumbXSize, vThumbYSize;
            bool    vThumbByPercent = false;
            bool    vThumbMaking = false;
            
            try
            {
                String[]    vThmModes = FQueryString.GetValues("thmMode");
                if (vThmModes != null)
                {
                    // Each non-empty thmMode is examined in turn. UPTO takes over immediately;
                    // otherwise the last mode decides whether sizes are percentages, so
                    // "thmMode=bypercent&thmMode=x" is not by percent.
                    foreach (String vThmMode in vThmModes)
                        if (!String.IsNullOrEmpty(vThmMode))
                        {
                            if (vThmMode.ToUpper() == "UPTO")
                            {
                                // Every thmMaxSize value produces its own up-to thumbnail. With no
                                // thmMaxSize, GetValues returns null and the foreach throws, so
                                // the catch reports the parameter message. vThumbMaking lets
                                // failures inside ThumpnailUpTo keep their own message instead.
                                foreach (String vMaxSizeStr in FQueryString.GetValues("thmMaxSize"))
                                {
                                    int vMaxSize = Convert.ToInt32(vMaxSizeStr);
                                    vThumbMaking = true;
                                    TFileProcessor.ThumpnailUpTo(CurrentFile, vMaxSize);
                                    vThumbMaking = false;
                                }
                                return ;
                            }
                            else
                                vThumbByPercent = vThmMode.ToUpper() == "BYPERCENT";
                        }
                }
                // Missing sizes become 0. Non-numeric ones throw FormatException, which the catch
                // turns into the parameter message.
                String  vSizeStr = FQueryString.Get("thmXSize");
                if (String.IsNullOrEmpty(vSizeStr))  vSizeStr = "0";
                vThumbXSize = Convert.ToInt32(vSizeStr);

                vSizeStr = FQueryString.Get("thmYSize");
                if (String.IsNullOrEmpty(vSizeStr))  vSizeStr = "0";
                vThumbYSize = Convert.ToInt32(vSizeStr);
            }
            catch
            {
                // A failure of the thumbnail itself keeps its own message.
                if (vThumbMaking)
                    throw;
                // ProcessCommand compares this exact text for guest users.
                throw new Exception("پارامتر مناسبي براي ايجاد تصوير تغيير اندازه يافته پيدا نشد.");
            }
            TFileProcessor.Thumbnail(CurrentFile, vThumbXSize, vThumbYSize, vThumbByPercent);
        }
        
        protected void ProcessConvert()
        {
            String  vCncExt = FQueryString.Get("cnvExt");

            if (!String.IsNullOrEmpty(vCncExt))
                vCncExt = vCncExt.ToUpper();
            else
                throw new Exception(ReposSession.TReposSession.ReposSession().langIsFarsi ? "پسوندي براي تبديل معرفي نشده است." : "Invalid extension for convert.");
            
            // The extension ends up upper-case with a leading dot, so "jpg", "JPG" and ".jpg" all
            // become ".JPG".
            if (vCncExt[0] != '.')
                vCncExt = '.' + vCncExt;
            
            TFileProcessor.ConvertTo(CurrentFile, vCncExt);
        }
        
        protected void ProcessFlipRotate()
        {
            RotateFlipType vRFType;
            String         vRF = FQueryString.Get("RF");

            // Codes are case-insensitive; without RF, the image is rotated 90 degrees.
            if (!String.IsNullOrEmpty(vRF))
                vRF = vRF.ToUpper();
            else
                vRF = "R90FN";

            switch (vRF)
            {
                case "R90FN"    : vRFType = RotateFlipType.Rotate90FlipNone;    break;
                case "R180FN"   : vRFType = RotateFlipType.Rotate180FlipNone;   break;
                case "R270FN"   : vRFType = RotateFlipType.Rotate270FlipNone;   break;
                case "RNFX"     : vRFType = RotateFlipType.RotateNoneFlipX;     break;
                case "R90FX"    : vRFType = RotateFlipType.Rotate90FlipX;       break;
                case "R180FX"   : vRFType = RotateFlipType.Rotate180FlipX;      break;
                case "R270FX"   : vRFType = RotateFlipType.Rotate270FlipX;      break;
                // The FY codes reuse FlipX members, because a vertical flip equals a 180-degree
                // rotation plus a horizontal flip. RNFY maps to Rotate180FlipX, and R90FY to
                // Rotate270FlipX (90 + 180).
                case "RNFY"     : vRFType = RotateFlipType.Rotate180FlipX;      break;
                case "R90FY"    : vRFType = RotateFlipType.Rotate270FlipX;      break;
                case "R180FY"   : vRFType = RotateFlipType.RotateNoneFlipX;     break;
                case "R270FY"   : vRFType = RotateFlipType.Rotate90FlipX;       break;
                default         : throw new Exception(ReposSession.TReposSession.ReposSession().langIsFarsi ? "پارمتر درستي براي چرخش يا تقارن انتخاب نشده است." : "Invalid parameter for rotate or mirroring.");
            }
            TFileProcessor.RotateFlipPic(CurrentFile, vRFType);
        }
        
        protected void ProcessGray()
        {
            TFileProcessor.GrayeScale(CurrentFile);
        }
        
        /// <summary>
        /// Stores the target in FResultUrl, then discards buffered output and writes a page whose
        /// meta refresh loads ANewURL after one second. Response.End finishes the request, so in
        /// ASP.NET the code after a call does not run.
        /// </summary>
        protected void RedirectResponse(String ANewURL)
        {
            FResultUrl = ANewURL;

            HttpContext.Current.Response.Clear();
            HttpContext.Current.Response.Write(String.Format("<Head><META HTTP-EQUIV=\"REFRESH\" CONTENT=\"1;URL={0}\"></Head>" , ANewURL));
            HttpContext.Current.Response.Buffer = true;
            HttpContext.Current.Response.Flush();
            HttpContext.Current.Response.End();
        }
        
        /// <summary>
        /// Does nothing for a file without FileContentUrl. Otherwise SimRep.CompleteMountURL
        /// expands that URL, and the file name and extension are appended to it.
        /// </summary>
        protected void ProcessRedirectedFile()
        {
            if (String.IsNullOrEmpty(CurrentFile.FileContentUrl))
                return ;

            RedirectResponse(ReposSession.TReposSession.ReposSession().SimRep.CompleteMountURL(CurrentFile.FileContentUrl) + CurrentFile.FileName + CurrentFile.Extension);
        }

        /// <summary>
        /// The file is written under the streaming server's address and the access is logged as a
        /// RealPlayer play. Only then is the client redirected to RealServerUrl plus the name and
        /// extension that CurrentFile holds after both TFileProcessor calls.
        /// </summary>
        protected void ProcessPlayReal()
        {
            String   vServer = ReposSession.TReposSession.ReposSession().SimRep.RealServerAddr;
            TFileProcessor.GetUnExistanceFileName(CurrentFile, vServer, true);
            TFileProcessor.SaveToFile(CurrentFile, vServer);
            ReposSession.TReposSession.ReposSession().OnlyLogAccess(CurrentFile, LogKindConsts.PlayWithRealPlayer);

            RedirectResponse(ReposSession.TReposSession.ReposSession().SimRep.RealServerUrl + CurrentFile.FileName + CurrentFile.Extension);
        }
        
        /// <summary>
        /// Missing rsfFrom or rsfLength converts to 0 rather than failing, since Convert.ToInt32 of
        /// null is 0; only non-numeric or out-of-range text reaches the catch. In BYPERCENT mode
        /// only rsfLength is passed, so rsfFrom=10&amp;rsfLength=50 resizes by 50 alone.
        /// </summary>
        protected void ProcessResizeFile()
        {
            int     vRsfFrom, vRsfLength;
            bool    vByPercent;
            
            try
            {
                vRsfFrom = Convert.ToInt32(FQueryString.Get("rsfFrom"));
                vRsfLength = Convert.ToInt32(FQueryString.Get("rsfLength"));

                String  vRsfMode = FQueryString.Get("rsfMode");
                vByPercent = !String.IsNullOrEmpty(vRsfMode) && (vRsfMode.ToUpper() == "BYPERCENT");
            }
            catch
            {
                throw new Exception(ReposSession.TReposSession.ReposSession().langIsFarsi ? "پارامتر مناسبي براي تغيير اندازه فايل پيدا نشد." : "No Suitable parameter was found to resize file.");
            }
            if (vByPercent)
            {
                TFileProcessor.ResizeFile(CurrentFile, vRsfLength);
                return ;
            }
            TFileProcessor.ResizeFile(CurrentFile, vRsfFrom, vRsfLength);
        }
        
        /// <summary>
        /// Missing page numbers convert to 0. An end equal to the start passes the check, so a
        /// single page such as 3 to 3 can be split out into the temp folder.
        /// </summary>
        protected void ProcessWrdSpltPg()
        {
            int     vStartPage = Convert.ToInt32(FQueryString.Get("wrdStartPage"));
            int     vEndPage = Convert.ToInt32(FQueryString.Get("wrdEndPage"));

            if (vEndPage < vStartPage)
                throw new Exception(ReposSession.TReposSession.ReposSession().langIsFarsi ? "شماره صفحه پايان بايد از شماره صفحه آغازين بزرگتر باشد." : "End page number must be greater than start page number.");

            OfficeProcessors.TWordProcessor.SplitWordDocByPage(CurrentFile, vStartPage, vEndPage, ReposSession.TReposSession.ReposSession().SimRep.TempFolder);
        }
        
        /// <summary>
        /// wrdUnitKind must lie between 1 and 4 before IntToWDUnits converts it, and wrdCount must
        /// be at least 1. A missing value converts to 0 and fails the matching check.
        /// </summary>
        protected void ProcessWrdSpltUnt()
        {
            int     vKindInt = Convert.ToInt32(FQueryString.Get("wrdUnitKind")), vCount;

            vCount = Convert.ToInt32(FQueryString.Get("wrdCount"));

            if ((vKindInt < 1) || (vKindInt > 4))
                throw new Exception(ReposSession.TReposSession.ReposSession().langIsFarsi ? "پارامتر 'واحد' به درستي تعيين نگرديده است." : "Unit parameter is not correct.");

            if (vCount < 1)
                throw new Exception(ReposSession.TReposSession.ReposSession().langIsFarsi ? "پارامتر 'تعداد' به درستي تعيين نگرديده است." : "Count parameter is not correct.");

            OfficeProcessors.TWordProcessor.SplitWordDocByUnits(CurrentFile, OfficeProcessors.TWordProcessor.IntToWDUnits(vKindInt), vCount, ReposSession.TReposSession.ReposSession().SimRep.TempFolder);
        }
        
        /// <summary>
        /// Same page rule as the Word split: the end page may equal the start page but may not come
        /// before it.
        /// </summary>
        protected void ProcessPDFSplt()
        {
            int     vStartPage = Convert.ToInt32(FQueryString.Get("pdfStartPage")), vEndPage = Convert.ToInt32(FQueryString.Get("pdfEndPage"));

            if (vEndPage < vStartPage)
                throw new Exception(ReposSession.TReposSession.ReposSession().langIsFarsi ? "شماره صفحه پايان بايد از شماره صفحه آغازين بزرگتر باشد." : "End page number must be greater than start page number.");

            PDFProcessors.Split(CurrentFile, vStartPage, vEndPage, ReposSession.TReposSession.ReposSession().SimRep.TempFolder);
        }
        
        /// <summary>
        /// Draws a picture onto CurrentFile at (droLeft, droTop), taken either from another
        /// repository file named by droDBFileID or from a disk path in droAddr. Every parameter
        /// failure in the try block, including a path outside the temp folder, becomes the single
        /// invalid-parameter message.
        /// </summary>
        protected void ProcessWriteImage()
        {
            int     vLeft, vTop, vSrcMode = 0, vDBFileID = 0;
            String  vDiskFile = "", vDBFileIDStr;

            try
            {
                vLeft = Convert.ToInt32(FQueryString.Get("droLeft"));
                vTop = Convert.ToInt32(FQueryString.Get("droTop"));
                vSrcMode = Convert.ToInt32(FQueryString.Get("droSrc"));
                vDBFileIDStr = FQueryString.Get("droDBFileID");

                if (String.IsNullOrEmpty(vDBFileIDStr))
                {
                    // A missing droAddr decodes to null and fails the StartsWith call, which also
                    // ends in the parameter message.
                    vDiskFile = HttpUtility.UrlDecode(FQueryString.Get("droAddr"));
                    // Only a picture kept in the repository's temporary folder is drawn.
                    String vTempFolder = ReposSession.TReposSession.ReposSession().SimRep.TempFolder;
                    if (!vDiskFile.StartsWith(vTempFolder, StringComparison.OrdinalIgnoreCase))
                        throw new UnauthorizedAccessException();
                    TFileProcessor.CheckInsideBase(vTempFolder, vDiskFile.Substring(vTempFolder.Length));
                }
                else
                    vDBFileID = Convert.ToInt32(vDBFileIDStr);
            }
            catch
            {
                throw new Exception(ReposSession.TReposSession.ReposSession().langIsFarsi ? "پارامتر درستي براي کشيدن تصوير انتخاب نشده است." : "Invalid parameter to draw picture.");
            }

            if (vDBFileID > 0)
            {
                // The drawn file takes the same access check as the requested one; a file the user
                // may see only in the page viewer is not drawn in full either.
                UserAccManager.CheckFileAccessbiltiy(vDBFileID);
                if (UserAccManager.ExtraQueryString.Count > 0)
                    throw new Exception(ReposSession.TReposSession.ReposSession().langIsFarsi ? RepositoryWebConsts.Msgs.sAccDenied : RepositoryWebConsts.Msgs.sEAccDenied);
                TRepFile vTmpRepFile = ReposSession.TReposSession.ReposSession().SimRep.GetFileInfo(vDBFileID, true, false, ReposSession.TReposSession.ReposSession().langIsFarsi);
                // vSrcMode is used only with the repository source; the disk-path overload below
                // takes no mode.
                TFileProcessor.WriteImage(CurrentFile, vTmpRepFile, vLeft, vTop, vSrcMode);
            }
            else
            {
                TFileProcessor.WriteImage(CurrentFile, vDiskFile, vLeft, vTop);
            }
        }
    }
}

/*
 * Serves a session-based document viewer and media streamer over HTTP. A first request with no f
 * parameter checks the user's access to a repository file, stores a WPVFileInformation in the
 * session and redirects to a viewer page. Later requests pick an action by f: file metrics, a
 * rendered page image, search hits, label text or a media stream. Page images come from a native
 * renderer that receives the file name XOR-encrypted by the RC4 routine; the pixels are copied
 * into a bitmap, overlaid with labels and, for search results, highlight boxes, then written as
 * JPEG or PNG. The page and stream limits that InitFile stores restrict what later requests
 * return, so InitFile must run before the f requests.
 */
using System;
using System.Collections.Generic;
using System.Web;
using System.IO;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using System.Text;
using System.Web.SessionState;
using WebPageView;

namespace RequestHandling
{
    /// <summary>
    /// Asks ASP.NET for read-write session state, so the session is available while each request is
    /// handled.
    /// </summary>
    public class WebPageViewHttpHandler : IHttpHandler, System.Web.SessionState.IRequiresSessionState
    {
        #region IHttpHandler Members

        public WebPageViewHttpHandler()
        {
        }

        /// <summary>
        /// Reuse is allowed because the class has no fields; every request gets its state from the
        /// request and the session.
        /// </summary>
        public bool IsReusable
        {
            get { return true; }
        }

        /// <summary>
        /// The equality guard matters when i == j. An XOR swap of a slot with itself would zero it,
        /// and equal values need no swap anyway.
        /// </summary>
        private void SwapBytes(byte[] AnArray, int i, int j)
        {
            if (AnArray[i] != AnArray[j])
            {
                AnArray[i] ^= AnArray[j];
                AnArray[j] ^= AnArray[i];
                AnArray[i] ^= AnArray[j];
            }
        }
        /// <summary>
        /// RC4 Like Byte Buffer Protector
        /// </summary>
        /// <param name="bytes"></param>
        /// <param name="key"></param>
        public void RC4(ref byte[] bytes, byte[] key)
        {
            Byte[] s = new Byte[256];
            Byte[] k = new Byte[256];
            Int32 temp;
            Int32 i;
            for (i = 0; i < 256; i++)
            {
                s[i] = (Byte)i;
                k[i] = key[i % key.GetLength(0)];
            }
            Int32 j = 0;
            for (i = 0; i < 256; i++)
            {
                j = (j + s[i] + k[i]) % 256;
                SwapBytes(s, i, j);
            }
            i = j = 0;
            for (Int32 x = 0; x < bytes.GetLength(0); x++)
            {
                // Each step advances i, moves j by s[i], swaps the two entries and XORs bytes[x]
                // with s[(s[i] + s[j]) % 256].
                i = (i + 1) % 256;
                j = (j + s[i]) % 256;
                SwapBytes(s, i, j);
                temp = (s[i] + s[j]) % 256;
                bytes[x] ^= s[temp];
            }
        }
        /// <summary>
        /// Dispatches on the f parameter. A missing or empty f starts a viewing session through
        /// InitFile. A non-numeric f makes Convert.ToInt32 throw FormatException, and any value
        /// other than 1 to 6 or 101 writes nothing. Every other branch reads the WPVFileInformation
        /// that InitFile put in the session.
        /// </summary>
        public void ProcessRequest(HttpContext context)
        {
            string AFileId;
            AFileId = context.Request["FileId"];

            string AFlag = context.Request["f"];

            if (string.IsNullOrEmpty(AFlag))
            {
                this.InitFile(AFileId, context.Request["ContentQuery"], context.Request["KeywordQuery"]);
                return;
            }
            else
                if (Convert.ToInt32(AFlag) == 1)
                {
                    // Writes one comma-separated line: width, height, page count, the IsFarsi flag
                    // of the file description and the hash of the session signature. There is no
                    // null check here, so InitFile must have run first.
                    WPVFileInformation AWPVFileInformation = ReposSession.TReposSession.ReposSession().WPVFileInfo;
                    context.Response.Write(Convert.ToString(AWPVFileInformation.Width) + "," + Convert.ToString(AWPVFileInformation.Height)
                    + "," + Convert.ToString(AWPVFileInformation.PageCount) + "," + Convert.ToString(IsFarsi(AWPVFileInformation.FileDesc)
                    + "," + Convert.ToString(ReposSession.TReposSession.ReposSession().Signiture.GetHashCode())));
                    context.Response.End();
                }
                else
                    if (Convert.ToInt32(AFlag) == 2)
                    {
                        // A missing p or w converts to 0, because Convert.ToInt32(null) returns 0.
                        // A negative page ends with an empty response. Widths outside 1..4096 fall
                        // back to 640, so w=5000 or a missing w both give 640.
                        int i = Convert.ToInt32(context.Request["p"]);
                        if (i < 0) return;
                        int ARequestedPageWidth = Convert.ToInt32(context.Request["w"]);
                        if ((ARequestedPageWidth <= 0) || (ARequestedPageWidth > 4096)) ARequestedPageWidth = 640;
                        // Passes -1 as both start height and segment height to the native
                        // renderer; f=4 supplies these values from the request instead.
                        this.ExtractTransferAPage(context, i, ARequestedPageWidth, -1, -1);
                    }
                    else
                        if (Convert.ToInt32(AFlag) == 3)
                        {
                            this.Search(context, context.Request["ct"], context.Request["kw"]);
                        }
                        else
                            if (Convert.ToInt32(AFlag) == 4)
                            {
                                int i = Convert.ToInt32(context.Request["p"]);
                                if (i < 0) return;
                                int ARequestedPageWidth = Convert.ToInt32(context.Request["w"]);
                                if ((ARequestedPageWidth <= 0) || (ARequestedPageWidth > 4096)) ARequestedPageWidth = 640;
                                // h becomes the segment height and x the start height, matching
                                // the callee's parameter order. r is split without a null check,
                                // so it must be present; it carries the highlight rectangles as
                                // groups of four numbers.
                                this.ExtractTransferASearchResultPage(context, i, ARequestedPageWidth, Convert.ToInt32(context.Request["h"]),
                                    Convert.ToInt32(context.Request["x"]), context.Request["r"].Split(','));
                            }
                            else
                                if (Convert.ToInt32(AFlag) == 5)
                                {
                                    WPVFileInformation AWPVFileInformation = ReposSession.TReposSession.ReposSession().WPVFileInfo;
                                    // Ratio is whatever the latest page render in this session
                                    // stored.
                                    context.Response.Write(AWPVFileInformation.Ratio);
                                    context.Response.End();
                                }
                                else
                                    if (Convert.ToInt32(AFlag) == 6)
                                        ReadLabels(context, Convert.ToInt32(context.Request["p"]));
                                    else
                                        if (Convert.ToInt32(AFlag) == 101)
                                        {
                                            PlayWAV(context);
                                        }
        }

        /// <summary>
        /// Only the first letter or digit decides the result: a code above 128 returns 1, otherwise
        /// 0. A string with no letter or digit, including an empty one, returns 1. For example, "12
        /// abc" returns 0 because '1' is the first match.
        /// </summary>
        private int IsFarsi(string AStr)
        {
            for (int x = 0; x < AStr.Length; ++x)
            {
                if (char.IsLetterOrDigit(AStr[x]))
                {
                    if (AStr[x] > 128) return 1;
                    else return 0;
                }
            }
            return 1;
        }

        private void InitFile(string AFileId, string AContentQuery, string AKeywordQuery)
        {
            Repository.TRepFile AFileInfo = ReposSession.TReposSession.ReposSession().SimRep.GetFileInfo(Convert.ToInt32(AFileId), false, false, ReposSession.TReposSession.ReposSession().langIsFarsi);
            UserAccess.TUserAccessManager AnAccessManager = ReposSession.TReposSession.ReposSession().SimRequestAnalyzer.UserAccManager;
            int OutDeptUserId = 0;
            // RequestFileAccess also fills OutDeptUserId, which the limited-access lookup below
            // needs.
            UserAccess.TAccTypes AnAccessType = AnAccessManager.RequestFileAccess(AFileInfo.ContentType, AFileInfo.ContentKind, AFileInfo.Dept, Convert.ToInt32(AFileId), out OutDeptUserId);
            // Guests are denied whatever RequestFileAccess returned.
            if (ReposSession.TReposSession.ReposSession().IsGuest) AnAccessType = UserAccess.TAccTypes.atDeny;
            bool HasLimitedAccess = false;
            // These defaults are quality 1, depth 8, and kind 0 with no limit for both pages and
            // video. They survive for atAllow; the limited branch replaces them through its out
            // parameters.
            int OutWPVQuality = 1;
            int OutWPVDepth = 8;
            int OutWPVSecurityKind = 0;
            int OutWPVSecurityParam = 0;
            bool OutWPVAllowAnnotation = false;
            int OutDuration = 0;
            int OutVSSecurityKind = 0;
            int OutVSSecurityParam=0;

            // HasLimitedAccess ends true for atAllow. For atLimited with a non-zero department
            // user, it takes the answer of UserHasWPVLimitedAccess. atDeny, or atLimited with user
            // 0, leaves it false.
            if (AnAccessType == UserAccess.TAccTypes.atAllow)
                HasLimitedAccess = true;
            else
                if ((AnAccessType == UserAccess.TAccTypes.atLimited) && (OutDeptUserId != 0))
                    HasLimitedAccess = AnAccessManager.UserHasWPVLimitedAccess(OutDeptUserId, out OutWPVQuality,
                        out OutWPVDepth, out OutWPVSecurityKind, out OutWPVSecurityParam, out OutWPVAllowAnnotation,
                        out OutDuration, out OutVSSecurityKind, out OutVSSecurityParam);
            // Without access, both limits become kind 1 with parameter 0. The page check then
            // rejects any page number >= 0 * PageCount / 100 = 0, so every page gets the error
            // image. PlayWAV computes an end time of Duration * 0 / 100 = 0.
            if (!HasLimitedAccess)
            {
                OutWPVSecurityKind = 1;
                OutWPVSecurityParam = 0;
                OutVSSecurityKind = 1;
                OutVSSecurityParam = 0;
            }
            // The entry is stored before any redirect, so the follow-up f requests in the same
            // session can read it; it also carries both queries.
            ReposSession.TReposSession.ReposSession().WPVFileInfo = new WPVFileInformation(AFileId,
                AnAccessType,
                OutWPVQuality,
                OutWPVDepth,
                OutWPVSecurityKind,
                OutWPVSecurityParam,
                OutWPVAllowAnnotation,
                OutDuration,
                OutVSSecurityKind,
                OutVSSecurityParam,
                AContentQuery,
                AKeywordQuery);
            // With no FileName, allowed users are redirected to GetFile.aspx with the same id, and
            // everyone else gets an exception with a Persian message. Response.Redirect(url) ends
            // the response, so the logging below does not run after it.
            if (string.IsNullOrEmpty(ReposSession.TReposSession.ReposSession().WPVFileInfo.FileName))
            {
                if (AnAccessType == UserAccess.TAccTypes.atAllow)
                {
                    ReposSession.TReposSession.ReposSession().WebApplication.Response.Redirect("GetFile.aspx?FileId=" + AFileId);
                }
                else
                {
                    throw new Exception("منبع ديجيتال مورد نظر قابل نمايش نمی باشد.");
                }
            }
            // A positive WPVDuration is logged as a stream view and redirected to the AV viewer;
            // anything else is logged as a page view and sent to the page viewer.
            if (AFileInfo.WPVDuration > 0)
            {
                ReposSession.TReposSession.ReposSession().SimRep.LogAccess(ReposSession.TReposSession.ReposSession().UserId, Convert.ToInt32(AFileId),
                DateTime.Now, ReposSession.TReposSession.ReposSession().WebApplication.Request.UserHostAddress, 0,
                ReposSession.TReposSession.ReposSession().IsGuest, LogKindConsts.WebStreamView);
                ReposSession.TReposSession.ReposSession().WebApplication.Response.Redirect("~/WebUI/WebAVViewr.aspx");
            }
            else
            {
                ReposSession.TReposSession.ReposSession().SimRep.LogAccess(ReposSession.TReposSession.ReposSession().UserId, Convert.ToInt32(AFileId),
                DateTime.Now, ReposSession.TReposSession.ReposSession().WebApplication.Request.UserHostAddress, 0,
                ReposSession.TReposSession.ReposSession().IsGuest, LogKindConsts.WebPageView);
                ReposSession.TReposSession.ReposSession().WebApplication.Response.Redirect("~/WebUI/WebPageViewer.aspx");
            }
        }

        /// <summary>
        /// Fills a white 480x640 canvas and draws the message at y 0, 320 and 610. It is sent as
        /// JPEG quality 30; the depth argument has no effect for JPEG. Response.End inside
        /// ReturnImage unwinds through the finally, so the bitmap is still disposed.
        /// </summary>
        private void SendErrorImage(HttpContext context, string AnErrStr)
        {
            int W = 480;
            int H = 640;
            Bitmap Bmp = new Bitmap(W, H);

            try
            {
                using (Graphics Grph = Graphics.FromImage(Bmp))
                using (Font FFont = new Font("Tahoma", 15))
                {
                    Grph.FillRectangle(Brushes.White, 0, 0, W, H);
                    Grph.DrawString(AnErrStr, FFont, Brushes.Gray, 100, 0);
                    Grph.DrawString(AnErrStr, FFont, Brushes.Gray, 100, H / 2);
                    Grph.DrawString(AnErrStr, FFont, Brushes.Gray, 100, H - 30);
                }
                this.ReturnImage(context, Bmp, "image/jpeg", 30, 24);
            }
            finally
            {
                Bmp.Dispose();
            }
        }

        /// <summary>
        /// Renders one page for f=2. It checks the session entry and the page limit, has the native
        /// renderer draw the page, and copies the pixels into a bitmap. It then draws labels,
        /// optionally sprays the page and sends the image. On a negative native status nothing is
        /// written.
        /// </summary>
        private void ExtractTransferAPage(HttpContext context, int APageNumber, int ARequestedPageWidth, int AStartHeight, int ASegmentHeight)
        {
            float OutRatio=0;
            int OutItemStatus = -1;
            int OutOffset=0;
            IntPtr OutImageBuffer=IntPtr.Zero;
            int OutWidth,  OutHeight;

            WPVFileInformation AWPVFileInformation = ReposSession.TReposSession.ReposSession().WPVFileInfo;
            if (AWPVFileInformation == null)
            {
                this.SendErrorImage(context, "!اتصال شما به سرور قطع می باشد");
                return;
            }
            // Kind 1 limits by percentage of pages: with param 20 and 50 pages, the bound is 20 *
            // 50 / 100 = 10, so page numbers 0..9 pass. Kind 2 is an absolute count: with param 5,
            // pages 0..4 pass.
            if (((AWPVFileInformation.SecurityKind == 1) && (APageNumber >= ((AWPVFileInformation.SecurityParam * AWPVFileInformation.PageCount) / 100)))
                || ((AWPVFileInformation.SecurityKind == 2) && (APageNumber >= (AWPVFileInformation.SecurityParam))))
            {
                this.SendErrorImage(context, "شما مجاز به مشاهده این صفحه نمی باشید");
                return;
            }
            //ASCII Encoding of filename.
            byte[] ByteIn = System.Text.Encoding.ASCII.GetBytes(AWPVFileInformation.FileName);
            byte[] key = System.Text.Encoding.ASCII.GetBytes("<PAGE_VIEW_KEY>");
            // The renderer receives the file name XOR-encrypted with this key. Its length goes
            // separately as FileName.Length, which equals the ASCII byte count.
            RC4(ref ByteIn, key);
            OutItemStatus = OBBERAOpenDocument.DKGetAPageWebView(ByteIn, AWPVFileInformation.FileName.Length, APageNumber,
              ARequestedPageWidth, AStartHeight, ASegmentHeight, out OutImageBuffer, out OutWidth, out OutHeight, out OutRatio, out OutOffset);
            if (OutItemStatus >= 0)
            {
                // The renderer's ratio is kept in the session so that f=5 can return it.
                AWPVFileInformation.Ratio = OutRatio;
                // From here OutItemStatus serves as bytes per pixel. The native buffer holds 4
                // bytes per pixel, row after row.
                OutItemStatus = 4;
                Bitmap Bmp = new Bitmap(OutWidth, OutHeight, PixelFormat.Format32bppRgb);
                lock (Bmp)
                {
                    try
                    {
                        Byte[] tBuff = new Byte[OutWidth * OutItemStatus * OutHeight];
                        Marshal.Copy(OutImageBuffer, tBuff, 0, OutWidth * OutHeight * OutItemStatus);

                        // Bytes 0, 1 and 2 of each pixel are read as R, G and B, and byte 3 is
                        // ignored. For width 640, pixel (10, 2) starts at 2*4*640 + 40 = 5160.
                        for (int i = 0; i < OutHeight; i++)
                            for (int j = 0; j < OutWidth * OutItemStatus; j += OutItemStatus)
                            {
                                int tx = i * OutItemStatus * OutWidth + j + 0;
                                int R = tBuff[tx];
                                tx = i * OutItemStatus * OutWidth + j + 1;
                                int G = tBuff[tx];
                                tx = i * OutItemStatus * OutWidth + j + 2;
                                int B = tBuff[tx];
                                Bmp.SetPixel(j / OutItemStatus, i, Color.FromArgb(R, G, B));
                            }
                        // Labels are drawn before the spray step, so the spray also covers them.
                        this.AddLabelsToPage(Convert.ToInt32(AWPVFileInformation.FileID), APageNumber, Bmp, ARequestedPageWidth, OutOffset);
                        if (AWPVFileInformation.CorruptionIsEnabled)
                            ImageProcessing.SprayOnPage(Bmp, AWPVFileInformation.CorruptionRatio, false);
                        this.ReturnImage(context, Bmp, AWPVFileInformation.ImageContentType, AWPVFileInformation.ImageQuality, AWPVFileInformation.EffectiveColorDepth);
                    }
                    finally
                    {
                        // The finally frees the native buffer and disposes the bitmap, even when
                        // Response.End in ReturnImage unwinds the call.
                        OBBERAOpenDocument.DKFreeMem(OutImageBuffer);
                        Bmp.Dispose();
                    }
                }
            }
        }

        /// <summary>
        /// Only image/jpeg, which uses AQuality, and image/png, which uses AnOutputColorDepth,
        /// write a body; both checks ignore case. Any other type sends headers only. Clients may
        /// cache the image for 10 minutes. Response.End stops the request, so callers run nothing
        /// afterwards except finally blocks.
        /// </summary>
        private void ReturnImage(HttpContext context, Bitmap bmp, string AContentType, long AQuality, int AnOutputColorDepth)
        {
            context.Response.Clear();
            context.Response.Cache.SetExpires(DateTime.Now.AddMinutes(10));
            context.Response.ContentType = AContentType;
            if (AContentType.ToLower() == "image/jpeg")
                ImageProcessing.BMP2JPG(bmp, AQuality).WriteTo(context.Response.OutputStream);
            else
                if (AContentType.ToLower() == "image/png")
                    ImageProcessing.BMP2PNG(bmp, AnOutputColorDepth).WriteTo(context.Response.OutputStream);
            context.Response.End();
        }

        /// <summary>
        /// The response is "width,height", followed directly by the content search result and then
        /// the keyword search result. Both terms pass through GetNormalTerm first. With no session
        /// entry, the response is "-1,-1,-1".
        /// </summary>
        private void Search(HttpContext context, string AContentTerm, string AKeywordTerm)
        {
            WPVFileInformation AWPVFileInformation = ReposSession.TReposSession.ReposSession().WPVFileInfo;
            if (AWPVFileInformation == null)
            {
                context.Response.Write("-1,-1,-1");
                return;
            }
            context.Response.Write(AWPVFileInformation.Width.ToString() + ',' + AWPVFileInformation.Height.ToString());
            context.Response.Write(ReposSession.TReposSession.ReposSession().SimRep.SearchWebPageViewByContent(Convert.ToInt32(AWPVFileInformation.FileID), GetNormalTerm(AContentTerm), AWPVFileInformation.Width));
            context.Response.Write(ReposSession.TReposSession.ReposSession().SimRep.SearchWebPageViewByKeyword(Convert.ToInt32(AWPVFileInformation.FileID), GetNormalTerm(AKeywordTerm), AWPVFileInformation.Width));
        }

        /// <summary>
        /// Writes "width,height," and then the hint labels of the page. Without a session entry it
        /// writes "-1,-1,-1".
        /// </summary>
        private void ReadLabels(HttpContext context, int APageNumber)
        {
            WPVFileInformation AWPVFileInformation = ReposSession.TReposSession.ReposSession().WPVFileInfo;
            if (AWPVFileInformation == null)
            {
                context.Response.Write("-1,-1,-1");
                return;
            }
            context.Response.Write(AWPVFileInformation.Width.ToString() + ',' + AWPVFileInformation.Height.ToString() +',');
            context.Response.Write(ReposSession.TReposSession.ReposSession().SimRep.LoadWebPageViewHintLabels(Convert.ToInt32(AWPVFileInformation.FileID), APageNumber, AWPVFileInformation.Width));
        }
        /// <summary>
        /// 1776..1785 are the Unicode code points U+06F0..U+06F9, and n - 1776 + '0' maps each to
        /// its ASCII digit; for example, 1779 becomes '3'. After that, Keheh U+06A9 becomes Arabic
        /// Kaf U+0643 and Farsi Yeh U+06CC becomes Arabic Yeh U+064A. Null or empty input is
        /// returned unchanged.
        /// </summary>
        private string GetNormalTerm(string text)
        {
            if (string.IsNullOrEmpty(text)) return text;
            // replace Persian digits with Latin digits
            for (int n = 1776; n < 1786; ++n)
            {
                text = text.Replace(Convert.ToChar(n), Convert.ToChar(n - 1776 + '0'));
            }
            return text.Replace(Convert.ToChar(1705), Convert.ToChar(1603)).Replace(Convert.ToChar(1740), Convert.ToChar(1610));
        }

        /// <summary>
        /// Draws the stored manual labels and bookmarks that have the hard-print display kind onto
        /// the page. Label coordinates are scaled from a 4096-wide space to the requested width,
        /// and the offset the renderer reported is subtracted from y.
        /// </summary>
        private void AddLabelsToPage(int AFileId, int APageNumber, Bitmap APage, int APageWidth, int AnOffset)
        {
            List<WPVLabel> search_result = ReposSession.TReposSession.ReposSession().SimRep.SearchWPVLabels(AFileId, APageNumber,
                WPVLabel.WPVLabelKind_ManualLabelMask | WPVLabel.WPVLabelKind_BookMarkMask, WPVLabel.WPVLabelDisplayKind_HardPrintMask);

            Graphics Grph = Graphics.FromImage(APage);
            try
            {
                int x1, y1, x2, y2;
                // The font size is the page width divided by 80 in integer division; width 640
                // gives 8.
                Font FFont = new Font("Tahoma", APageWidth / 80);

                Rectangle r = new Rectangle();
                StringFormat sf = new StringFormat();
                // For width 1024 the ratio is 0.25, so X0 = 400 maps to x 100, and Y0 = 800 maps
                // to 200 minus the offset.
                float ratio = (float)APageWidth / 4096;
                for (int i = 0; i < search_result.Count; ++i)
                {
                    x1 = (int)Math.Floor(search_result[i].X0 * ratio);
                    y1 = (int)Math.Round(search_result[i].Y0 * ratio) - AnOffset;
                    x2 = (int)Math.Floor(search_result[i].X1 * ratio);
                    y2 = (int)Math.Round(search_result[i].Y1 * ratio) - AnOffset;
                    r.X = x1;
                    r.Y = y1;
                    r.Width = x2 - x1;
                    r.Height = y2 - y1;
                    // The previous StringFormat is disposed before a new one is assigned; on the
                    // first pass this disposes the initial instance.
                    sf.Dispose();
                    // A first character above 256 switches the text direction to right-to-left.
                    if (!string.IsNullOrEmpty(search_result[i].Word) && (search_result[i].Word[0] > 256))
                        sf = new StringFormat(StringFormatFlags.DirectionRightToLeft);
                    else
                        sf = new StringFormat();
                    // Two white copies offset by one pixel up-left and down-right, with black
                    // drawn on top, give the text a white outline.
                    r.X--;
                    r.Y--;
                    Grph.DrawString(search_result[i].Word, FFont, Brushes.White, r, sf);
                    r.X += 2;
                    r.Y += 2;
                    Grph.DrawString(search_result[i].Word, FFont, Brushes.White, r, sf);
                    r.X--;
                    r.Y--;
                    Grph.DrawString(search_result[i].Word, FFont, Brushes.Black, r, sf);
                }
                sf.Dispose();
                FFont.Dispose();


            }
            finally
            {
                Grph.Dispose();
            }
        }

        /// <summary>
        /// Renders a page for f=4 like ExtractTransferAPage, with labels but no spray step. It then
        /// fills one translucent rectangle for each group of four values in AParamList and sends
        /// the image.
        /// </summary>
        private void ExtractTransferASearchResultPage(HttpContext context, int APageNumber, int ARequestedPageWidth,
           int ASegmentHeight, int AStartHeight, string[] AParamList)
        {
            float OutRatio = 0;
            int OutItemStatus = -1;
            int OutOffset = 0;
            IntPtr OutImageBuffer = IntPtr.Zero;
            int OutWidth, OutHeight;

            WPVFileInformation AWPVFileInformation = ReposSession.TReposSession.ReposSession().WPVFileInfo;
            // With no session entry this returns with an empty response, unlike the f=2 path,
            // which sends an error image.
            if (AWPVFileInformation == null)
            {
                return;
            }
            if (((AWPVFileInformation.SecurityKind == 1) && (APageNumber >= ((AWPVFileInformation.SecurityParam * AWPVFileInformation.PageCount) / 100)))
                || ((AWPVFileInformation.SecurityKind == 2) && (APageNumber >= (AWPVFileInformation.SecurityParam))))
            {
                this.SendErrorImage(context, "شما مجاز به مشاهده این صفحه نمی باشید");
                return;
            }
            byte[] ByteIn = System.Text.Encoding.ASCII.GetBytes(AWPVFileInformation.FileName);
            byte[] key = System.Text.Encoding.ASCII.GetBytes("<PAGE_VIEW_KEY>");
            RC4(ref ByteIn, key);
            OutItemStatus = OBBERAOpenDocument.DKGetAPageWebView(ByteIn, AWPVFileInformation.FileName.Length, APageNumber,
              ARequestedPageWidth, AStartHeight, ASegmentHeight, out OutImageBuffer, out OutWidth, out OutHeight, out OutRatio, out OutOffset);
            if (OutItemStatus >= 0)
            {
                AWPVFileInformation.Ratio = OutRatio;
                OutItemStatus = 4;
                Bitmap Bmp = new Bitmap(OutWidth, OutHeight, PixelFormat.Format32bppRgb);
                lock (Bmp)
                {
                    try
                    {
                        Byte[] tBuff = new Byte[OutWidth * OutItemStatus * OutHeight];
                        Marshal.Copy(OutImageBuffer, tBuff, 0, OutWidth * OutHeight * OutItemStatus);

                        for (int i = 0; i < OutHeight; i++)
                            for (int j = 0; j < OutWidth * OutItemStatus; j += OutItemStatus)
                            {
                                int tx = i * OutItemStatus * OutWidth + j + 0;
                                int R = tBuff[tx];
                                tx = i * OutItemStatus * OutWidth + j + 1;
                                int G = tBuff[tx];
                                tx = i * OutItemStatus * OutWidth + j + 2;
                                int B = tBuff[tx];
                                Bmp.SetPixel(j / OutItemStatus, i, Color.FromArgb(R, G, B));
                            }
                        this.AddLabelsToPage(Convert.ToInt32(AWPVFileInformation.FileID), APageNumber, Bmp, ARequestedPageWidth, OutOffset);
                        AStartHeight -= ASegmentHeight / 2;
                        if (AStartHeight < 0) AStartHeight = 0;
                        Rectangle r = new Rectangle();
                        Graphics Grph = Graphics.FromImage(Bmp);
                        try
                        {
                            int x1, y1, x2, y2;
                            // Groups are x0,y0,x1,y1 scaled by the renderer's ratio, minus its
                            // offset on y. For example, "100,200,300,260" with ratio 0.5 and
                            // offset 50 gives the rectangle 50,50 with size 100x30. The list
                            // length must be a multiple of four.
                            for (int i = 0; i < AParamList.Length; i += 4)
                            {
                                x1 = (int)Math.Floor(Convert.ToInt32(AParamList[i + 0]) * OutRatio);
                                y1 = (int)Math.Round(Convert.ToInt32(AParamList[i + 1]) * OutRatio) - OutOffset;
                                x2 = (int)Math.Floor(Convert.ToInt32(AParamList[i + 2]) * OutRatio);
                                y2 = (int)Math.Round(Convert.ToInt32(AParamList[i + 3]) * OutRatio) - OutOffset;
                                r.X = x1;
                                r.Y = y1;
                                r.Width = x2 - x1;
                                r.Height = y2 - y1;
                                // Alpha 160 keeps the page visible beneath the yellow fill.
                                using (SolidBrush ABrush = new SolidBrush(Color.FromArgb(160, 255, 255, 10)))
                                    Grph.FillRectangle(ABrush, r);
                            }
                            this.ReturnImage(context, Bmp, AWPVFileInformation.ImageContentType, AWPVFileInformation.ImageQuality, AWPVFileInformation.EffectiveColorDepth);
                        }
                        finally
                        {
                            Grph.Dispose();
                        }
                    }
                    finally
                    {
                        OBBERAOpenDocument.DKFreeMem(OutImageBuffer);
                        Bmp.Dispose();
                    }
                }
            }
        }
        /// <summary>
        /// Streams an MP4 cut from the session's file. The header builder receives the encrypted
        /// file name and a start and end time and produces a new header plus a byte range of the
        /// source file. The response sends the header, then that range. HttpException from writing
        /// to the client is swallowed.
        /// </summary>
        private void PlayWAV(HttpContext context)
        {
            try
            {

                long AContentLength = 0;

                MP4HeaderBuilder.Mp4HeaderBuilder headerBuilder = new MP4HeaderBuilder.Mp4HeaderBuilder();
                string start;

                WPVFileInformation AWPVFileInformation = ReposSession.TReposSession.ReposSession().WPVFileInfo;
                if (AWPVFileInformation == null)
                    return;
                string FileName = AWPVFileInformation.FileName;
                if (string.IsNullOrEmpty(FileName))
                    return;

                Byte[] buffer = new Byte[65536];
                System.IO.FileInfo fi = new System.IO.FileInfo(FileName);
                AContentLength = fi.Length;

                context.Response.Clear();
                context.Response.Cache.SetExpires(DateTime.Now.AddHours(1));
                context.Response.ContentType = "video/mp4";
                // With buffering off, each Write goes to the client as it happens, instead of
                // holding the whole file in memory.
                context.Response.BufferOutput = false;
                start = context.Request.Params["start"];

                // start is parsed as a double and rounded; for example, "12.6" gives 13. A missing
                // start means 0.
                int start_time = 0;
                if (!string.IsNullOrEmpty(start))
                    start_time = (int)Math.Round(Double.Parse(start.Trim()));

                int endTime = 0;
                // Kind 0 plays to the end. Kind 1 is a percentage of Duration: 300 with param 20
                // gives 60. Kind 2 uses the parameter as the end itself. Any other kind sets the
                // end equal to the start.
                if (AWPVFileInformation.VideoSecurityKind == 0)
                    endTime = MP4HeaderBuilder.MP4HB_Constants.MP4HB_TO_THE_END_OF_FILE;
                else
                    if (AWPVFileInformation.VideoSecurityKind == 1)
                        endTime = (AWPVFileInformation.Duration * AWPVFileInformation.VideoSecurityParam) / 100;
                    else
                        if (AWPVFileInformation.VideoSecurityKind == 2)
                            endTime = AWPVFileInformation.VideoSecurityParam;
                        else
                            endTime = start_time;
                byte[] ByteIn = System.Text.Encoding.ASCII.GetBytes(FileName);
                byte[] key = System.Text.Encoding.ASCII.GetBytes("<MEDIA_KEY>");
                RC4(ref ByteIn, key);
                bool ok = headerBuilder.BuildMp4Header(ByteIn, FileName.Length, start_time, endTime);

                if (ok)
                {
                    // Content-Length is the new header's size plus the copied data, not the file's
                    // length read above.
                    AContentLength = headerBuilder.NewHeaderLength + headerBuilder.InputDataCopyLength;
                    context.Response.AppendHeader("Content-Length", AContentLength.ToString());
                    byte[] NewHeaderBuffer = headerBuilder.ManagedNewHeaderBuffer;
                    // The header goes out in chunks of at most 65536 bytes; a 150000-byte header
                    // is sent as 65536, 65536 and 18928.
                    int inBytes = Math.Min(headerBuilder.NewHeaderLength, 65536);
                    int sentBytes = 0;

                    while (sentBytes < headerBuilder.NewHeaderLength && context.Response.IsClientConnected)
                    {
                        context.Response.OutputStream.Write(NewHeaderBuffer, sentBytes, inBytes);
                        sentBytes = sentBytes + inBytes;
                        inBytes = Math.Min(headerBuilder.NewHeaderLength - sentBytes, 65536);
                    }
                    // The file is opened read-only with shared reading, and copying starts at the
                    // offset the builder chose.
                    BinaryReader r = new BinaryReader(File.Open(FileName, FileMode.Open, FileAccess.Read, FileShare.Read));
                    try
                    {
                        r.BaseStream.Position = headerBuilder.InputDataOffset;
                        Int64 InBytesLeft = headerBuilder.InputDataCopyLength;


                        // Copying stops when the range is done, the file ends early or the client
                        // disconnects.
                        while (InBytesLeft > 0 && context.Response.IsClientConnected)
                        {
                            inBytes = r.Read(buffer, 0, (int)Math.Min(InBytesLeft, 65536));
                            if (inBytes == 0)
                                break;
                            context.Response.OutputStream.Write(buffer, 0, inBytes);
                            InBytesLeft = InBytesLeft - inBytes;
                        }
                    }
                    finally
                    {
                        r.Close();
                    }
                }
                else
                {
                    // If the header cannot be built, the response is declared empty.
                    context.Response.AppendHeader("Content-Length", "0");
                }
                // Failures while releasing the builder's buffers are ignored, so the final Flush
                // still runs.
                try
                {
                    headerBuilder.CleanUpBuffers();
                }
                catch (Exception ex1)
                {
                    ex1.ToString();
                }

                context.Response.Flush();
            }
            catch (HttpException)
            {
            }
        }



        #endregion
    }
}

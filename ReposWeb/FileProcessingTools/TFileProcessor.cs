/*
 * Edits the bytes of a TRepFile in memory and writes files to disk. Picture edits (thumbnail,
 * overlay, format change, grayscale, rotate or flip) decode FileData through RepFileStream, change
 * the picture with System.Drawing, encode it into a MemoryStream and store it back through
 * StreamToFileData, setting Size to the new length each time. ResizeFile instead cuts the byte
 * array itself. Thumbnail work reads ThumbnailData first, then FileData when IsImage is true, then
 * a stock icon from the web application's image folder. Disk writes use CreateNew, so a free name
 * is chosen first, and CheckInsideBase keeps composed names under the given folder.
 */
using System;
using System.IO;
using System.Threading;
using System.Drawing;
using System.Drawing.Imaging;

using Repository;
using Repository.Consts;

namespace FileProcessingTools
{
    /// <summary>
    /// Summary description for TFileProcessor.
    /// </summary>
    public class TFileProcessor
    {
        //----------------------------------------------------
        public static void SaveBufToFile(Byte[] ABuf, String AFileName)
        {
            // FileMode.CreateNew throws an IOException when the file already exists, so an
            // existing file is never overwritten and the caller must pick a free name first.
            using (FileStream TheFileStream = new FileStream(AFileName, FileMode.CreateNew))
            {
                TheFileStream.Write(ABuf, 0, ABuf.Length);
                TheFileStream.Close();
            }
        }
        //----------------------------------------------------
        public static void SaveToFile(TRepFile ARepFile, String APath)
        {
            // The check runs before the stream is opened, so a name that climbs out of APath
            // through '..' raises UnauthorizedAccessException and creates nothing. APath is joined
            // by plain concatenation, so it has to end with a directory separator.
            CheckInsideBase(APath, ARepFile.FileName + ARepFile.Extension);
            using (FileStream TheFileStream = new FileStream(APath + ARepFile.FileName + ARepFile.Extension, FileMode.CreateNew))
            {
                // Writes Size bytes, not FileData.Length, so Size must not exceed the array
                // length; each editing method in TFileProcessor sets both from the same stream.
                TheFileStream.Write(ARepFile.FileData, 0, ARepFile.Size);
                TheFileStream.Close();
            }
        }
        //----------------------------------------------------
        internal static void CheckInsideBase(String APath, String ARelName)
        {
            // Appending '_' turns a path that ends in a separator into a file inside that folder,
            // so GetDirectoryName yields the folder itself: 'C:\Rep\' gives 'C:\Rep'. Without the
            // trailing separator, 'C:\Rep' would give 'C:\' as the base.
            String FBaseDir = Path.GetDirectoryName(Path.GetFullPath(APath + "_"));
            // Exactly one trailing separator is kept so the prefix test matches whole folder
            // names: base 'C:\Rep\' rejects 'C:\Repo\x.jpg', which a bare 'C:\Rep' would accept.
            FBaseDir = FBaseDir.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            // GetFullPath resolves '.' and '..' segments, so ARelName '..\x.jpg' under 'C:\Rep\'
            // becomes 'C:\x.jpg', which fails the prefix test and throws.
            String FFullName = Path.GetFullPath(APath + ARelName);
            // Case is ignored, so 'c:\rep\' and 'C:\Rep\' count as the same base.
            if (!FFullName.StartsWith(FBaseDir, StringComparison.OrdinalIgnoreCase))
                throw new UnauthorizedAccessException("Invalid file name.");
        }
        //----------------------------------------------------
        public static Byte[] StreamToFileData(MemoryStream AMemoryStream)
        {
            // Copies the whole stream from its start whatever its current Position. Callers pass a
            // stream right after Image.Save or Write, when Position sits at the end, which is why
            // Position is reset before reading.
            Byte[] FResult = new Byte[AMemoryStream.Length];
            AMemoryStream.Position = 0;
            AMemoryStream.Read(FResult, 0, (Int32)AMemoryStream.Length);
            return FResult;
        }
        //--------------------------------------------------------
        /// <summary>
        /// اندازه تصوير بصورت درصد تعيين مي شود
        /// </summary>
        private static void SetPercentSizes(System.Drawing.Image AnImage, ref Int32 AXSize, ref Int32 AYSize)
        {
            // Both sizes are percentages of the source and are rounded to whole pixels: an 800x600
            // picture with 50 and 25 becomes 400 and 150. A zero percentage stays zero, so
            // GetOtherSizeByRatio can still fill that axis.
            AXSize = (Int32)Math.Round((Decimal)(AnImage.Size.Width * (AXSize / 100f)));
            AYSize = (Int32)Math.Round((Decimal)(AnImage.Size.Height * (AYSize / 100f)));
        }
        //--------------------------------------------------------
        /// <summary>
        /// محاسبه محور ديگر بر اساس نسبت اندازه هاي اصلي تصوير
        /// </summary>
        private static void GetOtherSizeByRatio(System.Drawing.Image AnImage, ref Int32 AXSize, ref Int32 AYSize)
        {
            // The ratio is width over height in decimal, and the zero axis is filled from the
            // other one. For 800x600 the ratio is about 1.3333, so height 150 gives width 200 and
            // width 200 gives height 150. Math.Round on decimal rounds halves to the even number.
            // When both are zero, the width is computed from a zero height and stays 0.
            Decimal FTheRatio = Decimal.Divide(AnImage.Width, AnImage.Height);
            if (AXSize == 0)
                AXSize = (Int32)Math.Round((Decimal)AYSize * FTheRatio);
            else
                if (AYSize == 0)
                    AYSize = (Int32)Math.Round((Decimal)AXSize / FTheRatio);
                else
                    throw new Exception(FileProcessingTools.Units.FileProcessingTools.sThumbXYMustHaveValue);
        }
        //--------------------------------------------------------
        /// <summary>
        /// إيجاد عکس آيکن فايل مورد نظر بر اساس پسوند فايل
        /// </summary>
        private static System.Drawing.Image IconImage(TRepFile ARepFile)
        {
            // The extension is compared in lower case, so '.PDF' and '.pdf' pick the same icon,
            // and any extension not listed falls to Content.gif. Server.MapPath goes through
            // HttpContext.Current, which is null outside a web request, so the call then throws.
            switch (ARepFile.Extension.ToLower())
            {
                case ".pdf":
                    return System.Drawing.Image.FromFile(System.Web.HttpContext.Current.Server.MapPath("~/Common/Images/pdf.gif"));

                case ".doc":
                case ".docx":
                    return System.Drawing.Image.FromFile(System.Web.HttpContext.Current.Server.MapPath("~/Common/Images/Word.gif"));

                case ".xls":
                case ".csv":
                    return System.Drawing.Image.FromFile(System.Web.HttpContext.Current.Server.MapPath("~/Common/Images/xls.gif"));

                case ".ppt":
                case ".pps":
                    return System.Drawing.Image.FromFile(System.Web.HttpContext.Current.Server.MapPath("~/Common/Images/ppt.gif"));

                case ".zip":
                case ".rar":
                    return System.Drawing.Image.FromFile(System.Web.HttpContext.Current.Server.MapPath("~/Common/Images/zip.gif"));

                case ".mp3":
                case ".wma":
                case ".ra":
                    return System.Drawing.Image.FromFile(System.Web.HttpContext.Current.Server.MapPath("~/Common/Images/Audio.gif"));

                case ".avi":
                case ".mpg":
                case ".mpeg":
                case ".mov":
                case ".ram":
                case ".rm":
                case ".rv":
                    return System.Drawing.Image.FromFile(System.Web.HttpContext.Current.Server.MapPath("~/Common/Images/video.gif"));

                default:
                    return System.Drawing.Image.FromFile(System.Web.HttpContext.Current.Server.MapPath("~/Common/Images/Content.gif"));
            }//switch
        }
        //--------------------------------------------------------
        /// <summary>
        /// ثابت نگهداشتن نسبت ابعاد تصوير به گونه اي که بزرگترين محور عرض يا ارتفاع برابر
        /// با مقدار داده شده شود
        /// </summary>
        public static void ThumpnailUpTo(TRepFile ARepFile, Int32 maxSize)
        {
            // Zero marks the axis that Thumbnail will derive from the picture's ratio.
            Int32 FXSize = 0;
            Int32 FYSize = 0;
            System.Drawing.Image FImage = null;
            // This uses the same source order as Thumbnail (stored thumbnail, then the file's own
            // picture, then an icon), so the dimensions measured here belong to the picture that
            // Thumbnail will shrink.
            if (ARepFile.HasThumbnailData)
            {
                FImage = System.Drawing.Image.FromStream(ThumbnailStream(ARepFile));
            }
            else if (ARepFile.IsImage())
            {
                FImage = System.Drawing.Image.FromStream(RepFileStream(ARepFile));
            }
            else
            {
                FImage = IconImage(ARepFile);
            }
            // The longer side gets maxSize. An 800x600 picture with maxSize 120 gets width 120,
            // and Thumbnail then computes height 90. A square or taller picture gets its height
            // fixed instead.
            if (FImage.Width > FImage.Height)
                FXSize = maxSize;
            else
                FYSize = maxSize;
            // The picture is disposed here because Thumbnail decodes the source again on its own;
            // only the dimensions were needed.
            FImage.Dispose();
            Thumbnail(ARepFile, FXSize, FYSize, false);
        }
        //--------------------------------------------------------
        /// <summary>
        /// ايجاد تصوير کوچک
        /// </summary>
        public static void Thumbnail(TRepFile ARepFile, Int32 AXSize, Int32 AYSize, Boolean ByPercent)
        {
            System.Drawing.Image FImage = null;
            // When ThumbnailData is present it is the source, even though the result is written
            // into FileData. RotateFlipPic clears ThumbnailData so that later calls read the
            // rotated FileData instead.
            if (ARepFile.HasThumbnailData)
            {
                FImage = System.Drawing.Image.FromStream(ThumbnailStream(ARepFile));
            }
            else if (ARepFile.IsImage())
            {
                FImage = Image.FromStream(RepFileStream(ARepFile));
            }
            else
            {
                FImage = IconImage(ARepFile);
            }
            try
            {
                // اگر خواسته شده باشد که اندازه تصوير بصورت درصد تعيين شود
                if (ByPercent)
                {
                    // Percent mode turns AXSize and AYSize into pixel sizes before the zero check
                    // below. On an 800x600 picture, 50 and 0 become 400 and 0, then 400 and 300.
                    SetPercentSizes(
                                        FImage,
                                        ref AXSize,
                                        ref AYSize);
                }
                // اگر يکي از محور ها صفر بود محداسبه محور ديگر بر اساس نسبت اندازه هاي اصلي تصوير
                if ((AXSize == 0) || (AYSize == 0))
                {
                    // The missing axis is filled from the source ratio. When both axes are
                    // non-zero they are used as given, and the aspect ratio may change.
                    GetOtherSizeByRatio(
                                                FImage,
                                                ref AXSize,
                                                ref AYSize);
                }
                // اندازه دلخواه را بدست مي آوريم
                using (System.Drawing.Image vSource = FImage)
                    FImage = vSource.GetThumbnailImage(AXSize, AYSize, new System.Drawing.Image.GetThumbnailImageAbort(DumCallBack), IntPtr.Zero);
                // تصوير را در قالب JPEG در استريم قرار مي دهيم
                using (MemoryStream TheStream = new MemoryStream())
                {
                    // The result is JPEG whatever the file's Extension, and Extension is left as
                    // it was. By this point the using block has disposed the source and FImage
                    // holds the new thumbnail, which the finally block disposes; if an earlier
                    // step throws, the finally disposes the source instead.
                    FImage.Save(TheStream, ImageFormat.Jpeg);
                    // استريم در فيلد مربوط به داده ها قرار داده مي شود
                    ARepFile.FileData = TFileProcessor.StreamToFileData(TheStream);
                    // اندازه جديد فايل
                    ARepFile.Size = (Int32)TheStream.Length;

                }//using TheStream
            }
            finally
            {
                FImage.Dispose();
            }
        }
        //--------------------------------------------------------

        private static void _GetProcessWriteImageXY(Image img, Image toBeWritenImg, ref PointF point, Int32 mode)
        {
            // Turns the offsets in point into a position inside img for the overlay. Mode 1
            // measures X from the right edge, 2 measures Y from the bottom, 3 does both, 4 centers
            // and ignores the offsets, and any other mode keeps the offsets as a top-left
            // position. With img 800 wide, an overlay 100 wide and offset 10, mode 1 gives X = 800
            // - (100 + 10) = 690.
            switch (mode)
            {
                // RightTop
                case 1:
                    point.X = img.Width - (toBeWritenImg.Width + point.X);
                    break;

                // LeftBottom
                case 2:
                    point.Y = img.Height - (toBeWritenImg.Height + point.Y);
                    break;

                // RightBottom
                case 3:
                    point.X = img.Width - (toBeWritenImg.Width + point.X);
                    point.Y = img.Height - (toBeWritenImg.Height + point.Y);
                    break;

                // Center
                case 4:
                    // Centering rounds half of the spare space, with halves going to even: (801 -
                    // 100) / 2 = 350.5 becomes 350.
                    point.X = (float)Math.Round((Decimal)(img.Width - toBeWritenImg.Width) / 2);
                    point.Y = (float)Math.Round((Decimal)(img.Height - toBeWritenImg.Height) / 2);
                    break;
            }
        }
        //--------------------------------------------------------
        public static void WriteImage(TRepFile ARepFile, TRepFile AToBeWritenImge, Int32 ALeft, Int32 ATop, Int32 mode)
        {
            // Both pictures are decoded from stored bytes. The overlay comes from
            // AToBeWritenImge.FileData, so that file has to hold image data as well.
            using (Image img = System.Drawing.Image.FromStream(RepFileStream(ARepFile)))
            using (MemoryStream TheStream = new MemoryStream())
            {
                Graphics blockGraphics;
                Image toBeWritenImg;
                // Drawing through this Graphics changes img in place. It is disposed in the
                // finally block before img is saved.
                blockGraphics = Graphics.FromImage(img);
                PointF point;
                toBeWritenImg = System.Drawing.Image.FromStream(RepFileStream(AToBeWritenImge));
                try
                {
                    point = new PointF();
                    point.X = ALeft;
                    point.Y = ATop;

                    // The position is resolved against both sizes before drawing, using the mode
                    // rules of _GetProcessWriteImageXY.
                    _GetProcessWriteImageXY(img, toBeWritenImg, ref point, mode);

                    // Passing the overlay's own width and height draws it at its pixel size, with
                    // its top-left corner at point.
                    blockGraphics.DrawImage(toBeWritenImg,
                                            point.X,
                                            point.Y,
                                            toBeWritenImg.Width,
                                            toBeWritenImg.Height);
                }
                finally
                {
                    AToBeWritenImge = null;
                    toBeWritenImg.Dispose();
                    blockGraphics.Dispose();
                }

                // The picture is saved in the format that ExtensionToImageFormat picks from the
                // target's Extension, so an unknown extension is written as JPEG. ThumbnailData is
                // left untouched.
                img.Save(TheStream, ExtensionToImageFormat(ARepFile.Extension));
                // استريم در فيلد مربوط به داده ها قرار داده مي شود
                ARepFile.FileData = TFileProcessor.StreamToFileData(TheStream);
                // اندازه جديد فايل
                ARepFile.Size = (Int32)TheStream.Length;
            }
        }
        //--------------------------------------------------------
        public static void WriteImage(TRepFile ARepFile, String AnImgAddr, Int32 ALeft, Int32 ATop)
        {
            using (Image img = System.Drawing.Image.FromStream(RepFileStream(ARepFile)))
            using (MemoryStream TheStream = new MemoryStream())
            {
                Graphics blockGraphics;
                Image toBeWritenImg;
                blockGraphics = Graphics.FromImage(img);
                PointF point;
                // Here the overlay is read from a file path rather than a TRepFile, and no
                // placement mode is applied: ALeft and ATop are its top-left corner inside the
                // picture.
                toBeWritenImg = System.Drawing.Image.FromFile(AnImgAddr);
                try
                {
                    point = new PointF();
                    point.X = ALeft;
                    point.Y = ATop;

                    blockGraphics.DrawImage(toBeWritenImg,
                                            point.X,
                                            point.Y);
                }
                finally
                {
                    toBeWritenImg.Dispose();
                    blockGraphics.Dispose();
                }

                // As in the other overload, FileData and Size are replaced together from the
                // re-encoded stream.
                img.Save(TheStream, ExtensionToImageFormat(ARepFile.Extension));
                // استريم در فيلد مربوط به داده ها قرار داده مي شود
                ARepFile.FileData = TFileProcessor.StreamToFileData(TheStream);
                // اندازه جديد فايل
                ARepFile.Size = (Int32)TheStream.Length;
            }
        }
        //--------------------------------------------------------
        public static void ConvertTo(TRepFile ARepFile, String ANewExtension)
        {
            // The picture is decoded from its current bytes whatever their format and re-encoded
            // for ANewExtension. An extension that ExtensionToImageFormat does not list, such as
            // '.png', produces JPEG bytes while Extension still becomes '.png'.
            using (Image img = System.Drawing.Image.FromStream(RepFileStream(ARepFile)))
            using (MemoryStream TheStream = new MemoryStream())
            {
                img.Save(TheStream, ExtensionToImageFormat(ANewExtension));
                // استريم در فيلد مربوط به داده ها قرار داده مي شود
                ARepFile.FileData = TFileProcessor.StreamToFileData(TheStream);
                // اندازه جديد فايل
                ARepFile.Size = (Int32)TheStream.Length;
                // String.Replace changes every occurrence of the old extension text in FileName
                // and does nothing when that text is absent: 'photo.bmp' going from '.bmp' to
                // '.gif' becomes 'photo.gif'. ThumbnailData is not cleared here.
                ARepFile.FileName = ARepFile.FileName.Replace(ARepFile.Extension, ANewExtension);
                // پسوند جدید
                ARepFile.Extension = ANewExtension;
            }
        }
        //--------------------------------------------------------
        public static Boolean DumCallBack()
        {
            // Returning false tells GetThumbnailImage not to abort. Thumbnail passes this as the
            // abort callback that the call requires.
            return false;
        }
        //--------------------------------------------------------
        public static ImageFormat ExtensionToImageFormat(String AnExt)
        {
            // Lower-casing makes the lookup case-insensitive, and a null extension throws on
            // ToLower. Anything unlisted, such as '.png' or '.tif', maps to JPEG.
            AnExt = AnExt.ToLower();
            switch (AnExt)
            {
                case ".jpg":
                    return ImageFormat.Jpeg;

                case ".jpeg":
                    return ImageFormat.Jpeg;

                case ".bmp":
                    return ImageFormat.Bmp;

                case ".gif":
                    return ImageFormat.Gif;

                case ".wmf":
                    return ImageFormat.Wmf;

                case ".emf":
                    return ImageFormat.Emf;

                case ".tiff":
                    return ImageFormat.Tiff;

                case ".exif":
                    return ImageFormat.Exif;

                case ".icon":
                    return ImageFormat.Icon;

                case ".ico":
                    return ImageFormat.Icon;

                default:
                    return ImageFormat.Jpeg;
            }//switch
        }
        //--------------------------------------------------------
        /// <summary>
        /// يک نام براي فايل ايجاد مي نمايد که آن نام وجود خارجي در مسير ذخيره نداشته باشد
        /// </summary>
        public static String GetUnExistenceFileName(String APath, String AFileName, String AFileExtension)
        {
            // Only the base name is checked. The suffix added below is made of digits only, so it
            // cannot move the path outside APath.
            CheckInsideBase(APath, AFileName + AFileExtension);
            // The suffix starts empty, so an unused name comes back unchanged.
            String FResult = "";
            // Loops until no file exists with the suffixed name. Each try seeds a new Random from
            // the current millisecond and appends its number followed by the thread id, so
            // 'report' may become 'report1734829312' where the last digits are the thread id.
            while (File.Exists(APath + AFileName + FResult + AFileExtension))
            {
                DateTime FNow = DateTime.Now;
                Random FRandom = new Random(FNow.Millisecond);
                FResult = FRandom.Next() + Thread.CurrentThread.ManagedThreadId.ToString();
            }
            // Returns the full composed path, whereas the TRepFile overload changes FileName and
            // returns nothing.
            return APath + AFileName + FResult + AFileExtension;
        }
        //--------------------------------------------------------
        /// <summary>
        /// يک نام براي فايل ايجاد مي نمايد که آن نام وجود خارجي در مسير ذخيره نداشته باشد
        /// </summary>
        public static void GetUnExistanceFileName(TRepFile ARepFile, String APath, Boolean filterSpaces)
        {
            // Uses the same search as GetUnExistenceFileName, but the suffix is written back into
            // ARepFile.FileName and Extension stays separate.
            String FResult = "";
            if (filterSpaces)
            {
                // Spaces are replaced before the existence test, so 'my file' is checked as
                // 'my_file'.
                ARepFile.FileName = ARepFile.FileName.Replace(' ', '_');
            }
            while (File.Exists(APath + ARepFile.FileName + FResult + ARepFile.Extension))
            {
                DateTime FNow = DateTime.Now;
                Random FRandom = new Random(FNow.Millisecond);
                FResult = FRandom.Next() + Thread.CurrentThread.ManagedThreadId.ToString();
            }
            // FileName gains only the suffix; APath is not stored.
            ARepFile.FileName = ARepFile.FileName + FResult; ;
        }
        //--------------------------------------------------------
        public static void GrayeScale(TRepFile ARepFile)
        {
            using (MemoryStream TheStream = new MemoryStream())
            using (Image vImage = System.Drawing.Image.FromStream(RepFileStream(ARepFile)))
            // SetPixel cannot write an indexed (palette) picture such as a GIF, so such a picture is
            // copied into a 32-bit bitmap first.
            using (Bitmap img = (vImage.PixelFormat & PixelFormat.Indexed) != 0 ? new Bitmap(vImage) : vImage as Bitmap)
            {
                // Every pixel is read and written one at a time through GetPixel and SetPixel.
                for (int x = 0; x < img.Width; x++)
                {
                    for (int y = 0; y < img.Height; y++)
                    {
                        Color pxl = img.GetPixel(x, y);
                        // The weights 0.30, 0.59 and 0.11 add up to 1, so the result stays within
                        // 0..255. The pixel (200, 100, 50) gives 60 + 59 + 5.5 = 124.5, which
                        // Convert.ToInt32 rounds to the even value 124.
                        int colVal = Convert.ToInt32(pxl.R * .30 + pxl.G * .59 + pxl.B * .11); //[Weighted Method]
                        // FromArgb with three values sets alpha to 255, so transparent pixels
                        // become opaque gray.
                        pxl = Color.FromArgb(colVal, colVal, colVal);
                        img.SetPixel(x, y, pxl);
                    }
                }
                // The picture is saved back in the format of the file's own Extension, and
                // ThumbnailData keeps the old color thumbnail.
                img.Save(TheStream, ExtensionToImageFormat(ARepFile.Extension));
                // استريم در فيلد مربوط به داده ها قرار داده مي شود
                ARepFile.FileData = TFileProcessor.StreamToFileData(TheStream);
                // اندازه جديد فايل
                ARepFile.Size = (Int32)TheStream.Length;
            }
        }
        //--------------------------------------------------------
        public static MemoryStream RepFileStream(TRepFile ARepFile)
        {
            // Each call wraps the current FileData array. A null FileData makes the MemoryStream
            // constructor throw ArgumentNullException.
            return new MemoryStream(ARepFile.FileData);
        }
        //--------------------------------------------------------
        public static MemoryStream ThumbnailStream(TRepFile ARepFile)
        {
            // Thumbnail and ThumpnailUpTo call this only after HasThumbnailData has confirmed a
            // non-empty array.
            return new MemoryStream(ARepFile.ThumbnailData);
        }
        //--------------------------------------------------------
        public static void ResizeFile(TRepFile ARepFile, Int32 ACopyFrom, Int32 ACopyLength)
        {
            // This cuts the raw bytes, not the picture, and both bounds are clamped to Size. With
            // Size 1000, start 900 and length 300 keeps bytes 900..999 (length 100). A start of
            // 1200 becomes 1000 with length 0, leaving an empty array.
            if (ACopyFrom > ARepFile.Size)
            {
                ACopyFrom = ARepFile.Size;
            }
            if ((ACopyFrom + ACopyLength) > ARepFile.Size)
            {
                ACopyLength = (ARepFile.Size - ACopyFrom);
            }
            using (MemoryStream TheMemoryStream = new MemoryStream())
            {
                // Writing at position 0 over the preset length leaves a stream exactly ACopyLength
                // long, which StreamToFileData turns into the new array.
                TheMemoryStream.SetLength(ACopyLength);
                TheMemoryStream.Write(ARepFile.FileData, ACopyFrom, ACopyLength);
                ARepFile.FileData = TFileProcessor.StreamToFileData(TheMemoryStream);
                ARepFile.Size = (Int32)TheMemoryStream.Length;
            }
        }
        //--------------------------------------------------------
        public static void ResizeFile(TRepFile ARepFile, Int32 ANewSizePercent)
        {
            // Only values above 100 are rejected, since this overload keeps a leading part of the
            // data.
            if (ANewSizePercent > 100)
            {
                //خطا داده شده درصد تعيين شده نادرست مي باشد
                throw new Exception(FileProcessingTools.Units.FileProcessingTools.sInvalidPercent);
            }
            // Integer division runs before Math.Round, so the byte count is truncated: Size 1001
            // at 50 percent gives 50050 / 100 = 500.
            ANewSizePercent = (int)Math.Round((double)(ARepFile.Size * ANewSizePercent / 100));
            // Keeps that many bytes from offset 0.
            ResizeFile(ARepFile, 0, ANewSizePercent);
        }
        //--------------------------------------------------------
        public static void RotateFlipPic(TRepFile ARepFile, RotateFlipType ARotateFilpType)
        {
            using (Image TheImage = System.Drawing.Image.FromStream(RepFileStream(ARepFile)))
            {
                // RotateFlip changes the picture in place, and its width and height swap for 90
                // and 270 degree turns.
                TheImage.RotateFlip(ARotateFilpType);
                using (MemoryStream TheStream = new MemoryStream())
                {
                    TheImage.Save(TheStream, ExtensionToImageFormat(ARepFile.Extension));
                    ARepFile.FileData = TFileProcessor.StreamToFileData(TheStream);
                    ARepFile.Size = (Int32)TheStream.Length;
                    // The old thumbnail no longer matches the rotated picture. Clearing it makes
                    // Thumbnail and ThumpnailUpTo read the new FileData next time.
                    ARepFile.ThumbnailData = null;
                }//using TheStream
            }//using TheImage
        }
        //--------------------------------------------------------
    }
}

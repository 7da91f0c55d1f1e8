/*
 * Image helpers for System.Drawing bitmaps: picking the most frequent dark colour, overwriting a
 * share of random pixels, and encoding a bitmap into a new MemoryStream as JPEG or PNG. Both
 * encoders find their codec through GetEncoderInfo by MIME type. SprayOnPage calls
 * FindTheMostImportantColor when adaptive. BMP2PNG calls CopyToBpp for depths 1 and 8, and
 * CopyToBpp uses GDI through the P/Invoke declarations to blit the image into a palettized DIB
 * section and wrap the result as a new Bitmap.
 */
using System;
using System.Text;
using System.Collections.Generic;
using System.IO;
using System.Drawing.Imaging  ;
using System.Drawing ;
using System.Runtime.InteropServices;

public class ImageProcessing
{
    private static int SRCCOPY = 0x00CC0020; /* dest = source*/
    /// <summary>
    /// Win32 compression code for uncompressed pixel data, written into biCompression.
    /// </summary>
    private static uint BI_RGB = 0;
    /// <summary>
    /// Tells CreateDIBSection that the colour table in cols holds literal RGB values rather than
    /// palette indices.
    /// </summary>
    private static uint DIB_RGB_COLORS = 0;

    /// <summary>
    /// Laid out sequentially so it marshals by reference as a Win32 BITMAPINFOHEADER (the eleven
    /// fields from biSize to biClrImportant, 40 bytes in total), followed inline by the colour
    /// table.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct BITMAPINFO
    {
        public uint biSize;
        public int biWidth;
        public int biHeight;
        public short biPlanes;
        public short biBitCount;
        public uint biCompression;
        public uint biSizeImage;
        public int biXPelsPerMeter;
        public int biYPelsPerMeter;
        public uint biClrUsed;
        public uint biClrImportant;
        /// <summary>
        /// Marshalled inline as a fixed block of 256 uint entries, each one packed colour as built
        /// by MAKERGB.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 256)]
        public uint[] cols;
    }

    /// <summary>
    /// Frees a GDI object; CopyToBpp calls it on both bitmap handles after the result Bitmap has
    /// been made.
    /// </summary>
    [DllImport("gdi32.dll")]
    public static extern bool DeleteObject(IntPtr hObject);
    [DllImport("user32.dll")]
    //This function redraws the given control.
    public static extern int InvalidateRect(IntPtr hwnd, IntPtr rect, int bErase);
    [DllImport("user32.dll")]
    //This function gets the handle of the device context for the given handle.
    public static extern IntPtr GetDC(IntPtr hwnd);
    [DllImport("gdi32.dll")]
    //This function Creates a Device Context compatible with another DC.
    public static extern IntPtr CreateCompatibleDC(IntPtr hdc);
    [DllImport("user32.dll")]
    //This function releases the handle of the device context.
    public static extern int ReleaseDC(IntPtr hwnd, IntPtr hdc);
    [DllImport("gdi32.dll")]
    //This function deletes the given Device Context.
    public static extern int DeleteDC(IntPtr hdc);
    [DllImport("gdi32.dll")]
    //This function selects a object into a Device Context.
    public static extern IntPtr SelectObject
    (IntPtr hdc, IntPtr hgdiobj);
    [DllImport("gdi32.dll")]
    //This function bit-block transfers the given image to the given device context.
    public static extern int BitBlt(IntPtr
    hdcDst, int xDst, int yDst, int w, int h, IntPtr
    hdcSrc, int xSrc, int ySrc, int rop);
    [DllImport("gdi32.dll")]
    //This function creates a DIB Section with the given parameters.
    private static extern IntPtr CreateDIBSection(IntPtr hdc, ref BITMAPINFO bmi, uint Usage, out IntPtr bits, IntPtr hSection, uint dwOffset);

    #region PNGManipulation

    /// <summary>
    /// Counts every pixel whose R, G and B are all below 150 and returns the colour seen most
    /// often. On a tie, the first such colour met while enumerating the dictionary wins, because
    /// the comparison is strict. GetPixel runs once per pixel, so cost grows with width times
    /// height.
    /// </summary>
    public static Color FindTheMostImportantColor(Bitmap AnImage)
    {
        Dictionary<Color, int> ColorDictionary = new Dictionary<Color, int>();
        // This variable is reused as the current pixel in the scan. When no pixel is dark enough,
        // the method returns the last pixel read, at the bottom-right, and returns Color.Black
        // only for an image with no pixels.
        Color SelectedColor = Color.Black;
        int SelectedColorFrequency = 0;

        for (int i = 0; i < AnImage.Width; i++)
        {
            for (int j = 0; j < AnImage.Height; j++)
            {
                SelectedColor = AnImage.GetPixel(i, j);
                if (SelectedColor.R < 150 && SelectedColor.G < 150 && SelectedColor.B < 150)
                {
                    if (ColorDictionary.ContainsKey(SelectedColor))
                    {
                        ColorDictionary[SelectedColor] = ++ColorDictionary[SelectedColor];
                    }
                    else
                    {
                        ColorDictionary[SelectedColor] = 1;
                    }
                }

            }
        }

        foreach (KeyValuePair<Color, int> ColorInfo in ColorDictionary)
        {
            // The best count starts at 0, so any counted colour beats it, and only strictly higher
            // counts replace the current best.
            if (ColorInfo.Value > SelectedColorFrequency)
            {
                SelectedColor = ColorInfo.Key;
                SelectedColorFrequency = ColorInfo.Value;
            }
        }
        return SelectedColor;
    }
    /// <summary>
    /// This method takes a page and spray it for screening
    /// </summary>
    /// <param name="APage"></param>
    /// <param name="ARatio"></param>
    public static void SprayOnPage(Bitmap APage, long ARatio, bool AnAdaptiveFlag)
    {
        // Overwrites ARatio percent of APage's pixels in place. Width*Height is an int, multiplied
        // by the long ARatio and then truncated by /100: a 200x100 page with ARatio 5 gives
        // 20000*5/100 = 1000 pixels. ARatio must stay within 0 to 100, because the loop below only
        // ends once that many distinct pixels have been changed.
        int TotalNumberOfPixels = (int)(APage.Width * APage.Height * ARatio / 100);
        int x = 0;
        int y = 0;
        Color MostImportantColor = Color.Black;
        // Marks pixels already changed so each one is counted once. The inner loop redraws
        // coordinates until it lands on an unmarked pixel, which gets slower as the ratio nears
        // 100.
        bool[,] MaskImage = new bool[APage.Width, APage.Height];
        Random RandomColor = new Random();

        if (AnAdaptiveFlag)
        {
            MostImportantColor = FindTheMostImportantColor(APage);
        }
        int HiddenPixels = 0;
        while (HiddenPixels < TotalNumberOfPixels)
        {
            x = RandomColor.Next(0, APage.Width);
            y = RandomColor.Next(0, APage.Height);
            while (MaskImage[x, y])
            {
                x = RandomColor.Next(0, APage.Width);
                y = RandomColor.Next(0, APage.Height);
            }

            if (AnAdaptiveFlag)
            {
                APage.SetPixel(x, y, MostImportantColor);
            }
            else
            {
                // Next(0, 255) excludes its upper bound, so each component falls in 0 to 254, with
                // a fresh colour for every pixel.
                APage.SetPixel(x, y, Color.FromArgb(RandomColor.Next(0, 255), RandomColor.Next(0, 255), RandomColor.Next(0, 255)));
            }
            MaskImage[x, y] = true;
            HiddenPixels++;
        }

    }
    #endregion



    #region JPGManipulation
    /// <summary>
    /// Returns the first installed encoder whose MimeType equals the argument exactly, using
    /// case-sensitive ordinal comparison, or null if none matches.
    /// </summary>
    public static ImageCodecInfo GetEncoderInfo(string mimeType)
    {
        int j;
        ImageCodecInfo[] encoders;
        encoders = ImageCodecInfo.GetImageEncoders();
        for (j = 0; j < encoders.Length; ++j)
        {
            if (encoders[j].MimeType == mimeType)
                return encoders[j];
        }
        return null;
    }
    /// <summary>
    /// This method converts given bitmap to jpg 
    /// </summary>
    /// <param name="ABitmap"></param>
    /// <param name="AQuality"></param>
    /// <returns></returns>
    public static MemoryStream BMP2JPG(Bitmap ABitmap, long AQuality)
    {
        // The caller owns the returned stream. It is not rewound here, so readers may need to
        // reset Position first.
        MemoryStream ImageStream = new MemoryStream();
        ImageCodecInfo myImageCodecInfo;
        myImageCodecInfo = GetEncoderInfo("image/jpeg");
        System.Drawing.Imaging.EncoderParameters myEncoderParameters = new System.Drawing.Imaging.EncoderParameters(1);
        myEncoderParameters.Param[0] = new EncoderParameter(System.Drawing.Imaging.Encoder.Quality, AQuality);
        ABitmap.Save(ImageStream, myImageCodecInfo, myEncoderParameters);
        return ImageStream;
    }
    #endregion

    #region PNG3Manipulation
    /// <summary>
    /// For AnOutputColorDepth 1 or 8, the image is first converted by CopyToBpp, and that temporary
    /// copy is disposed after saving; any other depth saves the bitmap as given. The caller's
    /// bitmap is never disposed here.
    /// </summary>
    public static MemoryStream BMP2PNG(Bitmap ABitmap, int AnOutputColorDepth)
    {
        if (AnOutputColorDepth == 1 || AnOutputColorDepth == 8)
        {
            ABitmap = CopyToBpp(ABitmap, AnOutputColorDepth);
        }
        MemoryStream ImageStream = new MemoryStream();
        ImageCodecInfo myImageCodecInfo;
        myImageCodecInfo = GetEncoderInfo("image/png");
        System.Drawing.Imaging.EncoderParameters myEncoderParameters = new System.Drawing.Imaging.EncoderParameters(1);
        myEncoderParameters.Param[0] = new EncoderParameter(System.Drawing.Imaging.Encoder.Compression, 2L);
        ABitmap.Save(ImageStream, myImageCodecInfo, myEncoderParameters);
        if (AnOutputColorDepth == 1 || AnOutputColorDepth == 8)
            ABitmap.Dispose();
        return ImageStream;
    }
    /// <summary>
    /// Produces a new 1 or 8 bits-per-pixel palettized Bitmap from b and leaves b unchanged; any
    /// other bpp throws ArgumentException. The steps run in order: build the header and palette,
    /// create the DIB section, select source and destination into two memory DCs, blit, wrap the
    /// DIB as a Bitmap, then release the DCs and delete both handles.
    /// </summary>
    public static Bitmap CopyToBpp(Bitmap b, int bpp)
    {
        if (bpp != 1 && bpp != 8) throw new System.ArgumentException("1 or 8", "bpp");

        // Define a pile of quantities
        int w = b.Width;
        int h = b.Height;
        // GetHbitmap creates a separate GDI bitmap handle, which is freed with DeleteObject at the
        // end.
        IntPtr hbm = b.GetHbitmap();
        // Rounds the width up to a multiple of 8, multiplies by the height and divides by 8: for w
        // = 10 and h = 4 this gives 16 * 4 / 8 = 8.
        uint wb = (uint)(((w + 7) & 0xFFFFFFF8) * h / 8);

        // Fill in the fields of the Win32 BITMAPINFO structure
        BITMAPINFO bmi = new BITMAPINFO();
        bmi.biSize = 40;
        bmi.biWidth = w;
        bmi.biHeight = h;
        bmi.biPlanes = 1;		// Must be 1
        bmi.biBitCount = (short)bpp;
        bmi.biCompression = BI_RGB;
        bmi.biSizeImage = wb;
        bmi.biXPelsPerMeter = 1000000;
        bmi.biYPelsPerMeter = 1000000;
        // Gives 2 colours for 1 bpp and 256 for 8 bpp; the 8 bpp branch below overwrites both
        // counts with 216.
        uint ncols = (uint)1 << bpp;
        bmi.biClrUsed = ncols;
        bmi.biClrImportant = ncols;

        // Six evenly spaced levels, 51 apart, used for each channel of the 8 bpp colour cube.
        int[] thresholds = new int[] { 0, 51, 102, 153, 204, 255 };
        bmi.cols = new uint[256];	// Don't allocate less than 256 or Win32 gets unhappy
        if (bpp == 1)
        {
            // Monochrome images must be palettized black and white
            bmi.cols[0] = MAKERGB(0, 0, 0);
            bmi.cols[1] = MAKERGB(255, 255, 255);
        }
        else
        {
            // 216 positions in the colour cube
            bmi.biClrUsed = 216;
            bmi.biClrImportant = 216;
            // Index i picks its levels from its base-6 digits. For example, i = 100 gives
            // thresholds[2] = 102, thresholds[16 % 6] = 204 and thresholds[4] = 204, passed to
            // MAKERGB as r, g and b. Entries 216 to 255 stay 0.
            for (int i = 0; i < 216; i++)
                bmi.cols[i] = MAKERGB(thresholds[i / 36], thresholds[(i / 6) % 6], thresholds[i % 6]);
        }

        // Create the destination Device-independent Bitmap
        IntPtr bits;
        // A null DC and DIB_RGB_COLORS make Windows take the palette from bmi.cols. bits receives
        // a pointer to the DIB's pixel memory, which is not used further here.
        IntPtr hbm0 = CreateDIBSection((IntPtr)0, ref bmi, DIB_RGB_COLORS, out bits, (IntPtr)0, 0);
        // The screen DC, obtained with a zero window handle, serves only as the template for the
        // two memory DCs and is released with ReleaseDC.
        IntPtr hdc0 = GetDC((IntPtr)0);
        IntPtr memhdc = CreateCompatibleDC(hdc0);
        SelectObject(memhdc, hbm);

        IntPtr dibhdc = CreateCompatibleDC(hdc0);
        SelectObject(dibhdc, hbm0);

        // Copies the source onto the palettized DIB with SRCCOPY, and GDI maps each source colour
        // to an entry of the destination colour table.
        BitBlt(dibhdc, 0, 0, w, h, memhdc, 0, 0, SRCCOPY);

        // The managed Bitmap is created while hbm0 still exists; the handle is deleted only
        // afterwards.
        Bitmap b0 = Bitmap.FromHbitmap(hbm0);
        DeleteDC(memhdc);
        DeleteDC(dibhdc);
        ReleaseDC((IntPtr)0, hdc0);
        DeleteObject(hbm);
        DeleteObject(hbm0);
        return b0;
    }
    /// <summary>
    /// Packs the three components, each masked to 8 bits, into one uint with b in the lowest byte,
    /// r in the second and g in the third: (255, 0, 0) gives 0x0000FF00.
    /// </summary>
    private static uint MAKERGB(int r, int g, int b)
    {
        return (uint)((((b) & 0xFF) | (((r) & 0xFF) << 8) | (((g) & 0xFF) << 16)));
    }
    #endregion

}

/* Stand-in for Windows' gdi32.dll: the calls of ImageProcessing.CopyToBpp, over libgdiplus (Mono's HBITMAP is a GpBitmap). */
#include <stdlib.h>
#include <string.h>

/* libgdiplus, as Mono's System.Drawing calls it */
typedef void GpBitmap;
typedef struct { int X, Y, Width, Height; } GpRect;
typedef struct { unsigned Flags, Count, Entries[256]; } ColorPalette;
/* the head of libgdiplus's BitmapData; the rest is room for its further fields */
typedef struct { unsigned Width, Height; int Stride, PixelFormat; unsigned char *Scan0; char Rest[256]; } BitmapData;
int GdipCreateBitmapFromScan0(int AWidth, int AHeight, int AStride, int AFormat, unsigned char *AScan0, GpBitmap **ABitmap);
int GdipSetImagePalette(GpBitmap *AImage, const ColorPalette *APalette);
int GdipGetImagePaletteSize(GpBitmap *AImage, int *ASize);
int GdipGetImagePalette(GpBitmap *AImage, ColorPalette *APalette, int ASize);
int GdipGetImagePixelFormat(GpBitmap *AImage, int *AFormat);
int GdipBitmapLockBits(GpBitmap *ABitmap, const GpRect *ARect, unsigned AFlags, int AFormat, BitmapData *AData);
int GdipBitmapUnlockBits(GpBitmap *ABitmap, BitmapData *AData);
int GdipDisposeImage(GpBitmap *AImage);

enum { Format1bppIndexed = 0x00030101, Format8bppIndexed = 0x00030803, Format32bppARGB = 0x0026200A,
       LockRead = 1, LockWrite = 2, SRCCOPY = 0x00CC0020 };

typedef struct
{
    unsigned biSize;
    int biWidth, biHeight;
    short biPlanes, biBitCount;
    unsigned biCompression, biSizeImage;
    int biXPelsPerMeter, biYPelsPerMeter;
    unsigned biClrUsed, biClrImportant;
    unsigned bmiColors[256]; /* RGBQUAD: blue, green, red, reserved */
} BITMAPINFO;

/* A memory device context: the bitmap selected into it. */
typedef struct { GpBitmap *Bitmap; } DC;

/* A palettized DIB of 1 or 8 bits a pixel with the colours of ABmi, as a libgdiplus bitmap. */
GpBitmap *CreateDIBSection(void *AHdc, const BITMAPINFO *ABmi, unsigned AUsage, void **ABits, void *ASection, unsigned AnOffset)
{
    GpBitmap *bitmap = NULL;
    ColorPalette palette;
    unsigned i, max = 1u << ABmi->biBitCount;
    int height = ABmi->biHeight < 0 ? -ABmi->biHeight : ABmi->biHeight;

    *ABits = NULL;
    if ((ABmi->biBitCount != 1 && ABmi->biBitCount != 8) || ABmi->biWidth <= 0 || height == 0
        || GdipCreateBitmapFromScan0(ABmi->biWidth, height, 0, ABmi->biBitCount == 1 ? Format1bppIndexed : Format8bppIndexed, NULL, &bitmap) != 0)
        return NULL;
    palette.Flags = 0;
    palette.Count = ABmi->biClrUsed == 0 || ABmi->biClrUsed > max ? max : ABmi->biClrUsed;
    for (i = 0; i < palette.Count; i++)
        palette.Entries[i] = 0xFF000000u | (ABmi->bmiColors[i] & 0xFFFFFF);
    GdipSetImagePalette(bitmap, &palette);
    return bitmap;
}

void *CreateCompatibleDC(void *AHdc)
{
    return calloc(1, sizeof(DC));
}

void *SelectObject(DC *AHdc, GpBitmap *AnObject)
{
    GpBitmap *old = AHdc->Bitmap;
    AHdc->Bitmap = AnObject;
    return old;
}

/* SRCCOPY from the source DC's bitmap into the destination's palettized bitmap, each pixel taking
   the nearest colour of the palette. */
int BitBlt(DC *ADst, int AXDst, int AYDst, int AW, int AH, DC *ASrc, int AXSrc, int AYSrc, int ARop)
{
    GpRect srcRect = { AXSrc, AYSrc, AW, AH }, dstRect = { AXDst, AYDst, AW, AH };
    BitmapData src, dst;
    ColorPalette palette;
    int format, size, x, y, best = 0;
    unsigned i, last = 0, argb;
    long d, bestD;

    if (ARop != SRCCOPY || ADst->Bitmap == NULL || ASrc->Bitmap == NULL || GdipGetImagePixelFormat(ADst->Bitmap, &format) != 0
        || (format != Format1bppIndexed && format != Format8bppIndexed) || GdipGetImagePaletteSize(ADst->Bitmap, &size) != 0
        || size > (int)sizeof(palette) || GdipGetImagePalette(ADst->Bitmap, &palette, size) != 0)
        return 0;
    if (GdipBitmapLockBits(ASrc->Bitmap, &srcRect, LockRead, Format32bppARGB, &src) != 0)
        return 0;
    if (GdipBitmapLockBits(ADst->Bitmap, &dstRect, LockWrite, format, &dst) != 0)
    {
        GdipBitmapUnlockBits(ASrc->Bitmap, &src);
        return 0;
    }
    for (y = 0; y < AH; y++)
        for (x = 0; x < AW; x++)
        {
            argb = ((unsigned *)(src.Scan0 + (long)y * src.Stride))[x] & 0xFFFFFF;
            if (x + y == 0 || argb != last)
                for (i = 0, bestD = -1, last = argb; i < palette.Count; i++)
                {
                    int dr = (int)(argb >> 16 & 255) - (int)(palette.Entries[i] >> 16 & 255);
                    int dg = (int)(argb >> 8 & 255) - (int)(palette.Entries[i] >> 8 & 255);
                    int db = (int)(argb & 255) - (int)(palette.Entries[i] & 255);
                    d = (long)dr * dr + (long)dg * dg + (long)db * db;
                    if (bestD < 0 || d < bestD) { bestD = d; best = i; }
                }
            if (format == Format8bppIndexed)
                dst.Scan0[(long)y * dst.Stride + x] = (unsigned char)best;
            else if (best)
                dst.Scan0[(long)y * dst.Stride + x / 8] |= 0x80 >> (x % 8);
            else
                dst.Scan0[(long)y * dst.Stride + x / 8] &= ~(0x80 >> (x % 8));
        }
    GdipBitmapUnlockBits(ADst->Bitmap, &dst);
    GdipBitmapUnlockBits(ASrc->Bitmap, &src);
    return 1;
}

int DeleteDC(DC *AHdc)
{
    free(AHdc);
    return 1;
}

/* The only objects made here and by Bitmap.GetHbitmap are bitmaps. */
int DeleteObject(GpBitmap *AnObject)
{
    return GdipDisposeImage(AnObject) == 0;
}

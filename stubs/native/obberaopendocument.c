/* Stand-in for the page renderer ObberaOpenDocument.dll: DKGetAPageWebView and DKFreeMem over the stored page file (a TIFF). */
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include "viewerfile.h"

static __thread unsigned char *Data;
static __thread long DataLen;

static unsigned U16(long AAt) { return AAt + 2 <= DataLen ? Data[AAt] | Data[AAt + 1] << 8 : 0; }
static unsigned U32(long AAt) { return AAt + 4 <= DataLen ? U16(AAt) | U16(AAt + 2) << 16 : 0; }

/* Value AIndex of an IFD entry (SHORT or LONG, inline when it fits in 4 bytes). */
static unsigned EntryValue(long AEntry, unsigned AIndex)
{
    unsigned type = U16(AEntry + 2), count = U32(AEntry + 4), size = type == 3 ? 2 : 4;
    long at = count * size <= 4 ? AEntry + 8 : U32(AEntry + 8);
    return type == 3 ? U16(at + AIndex * 2) : U32(at + AIndex * 4);
}

/* The page's pixels as rows of ABps-bit samples, ASpp per pixel, uncompressed; NULL when the page
   is missing or of a kind not read here. */
static unsigned char *ReadPage(int APage, int *AW, int *AH, int *ABps, int *ASpp, int *APhoto, int *ARowBytes)
{
    long ifd = U32(4), entry, offsets = 0, counts = 0;
    unsigned n, i, s, strips = 0, compression = 1, rowsPerStrip = 0;
    unsigned char *pixels, *out, *in, *end;
    int page;

    for (page = 0; page < APage && ifd != 0; page++)
        ifd = U32(ifd + 2 + U16(ifd) * 12);
    if (APage < 0 || ifd == 0 || ifd >= DataLen)
        return NULL;
    *AW = *AH = 0; *ABps = 1; *ASpp = 1; *APhoto = 0;
    n = U16(ifd);
    for (i = 0; i < n; i++)
    {
        entry = ifd + 2 + i * 12;
        switch (U16(entry))
        {
            case 256: *AW = EntryValue(entry, 0); break;
            case 257: *AH = EntryValue(entry, 0); break;
            case 258: *ABps = EntryValue(entry, 0); break;
            case 259: compression = EntryValue(entry, 0); break;
            case 262: *APhoto = EntryValue(entry, 0); break;
            case 273: offsets = entry; strips = U32(entry + 4); break;
            case 277: *ASpp = EntryValue(entry, 0); break;
            case 278: rowsPerStrip = EntryValue(entry, 0); break;
            case 279: counts = entry; break;
        }
    }
    if (*AW <= 0 || *AH <= 0 || (*ABps != 1 && *ABps != 8) || (*ASpp != 1 && *ASpp != 3) || offsets == 0 || counts == 0
        || (compression != 1 && compression != 32773))
        return NULL;
    if (rowsPerStrip == 0 || rowsPerStrip > (unsigned)*AH)
        rowsPerStrip = *AH;
    *ARowBytes = (*AW * *ABps * *ASpp + 7) / 8;
    pixels = calloc((size_t)*ARowBytes * *AH, 1);
    if (pixels == NULL)
        return NULL;
    for (s = 0; s < strips && s * rowsPerStrip < (unsigned)*AH; s++)
    {
        in = Data + EntryValue(offsets, s);
        end = in + EntryValue(counts, s);
        if (end > Data + DataLen || in > end)
            break;
        out = pixels + (size_t)s * rowsPerStrip * *ARowBytes;
        unsigned char *outEnd = pixels + (size_t)*ARowBytes * *AH;
        if (compression == 1)
            memcpy(out, in, end - in < outEnd - out ? end - in : outEnd - out);
        else
            /* PackBits: n >= 0 copies n+1 bytes, n in -127..-1 repeats the next byte 1-n times */
            while (in < end && out < outEnd)
            {
                signed char c = (signed char)*in++;
                if (c >= 0)
                    for (i = 0; i <= (unsigned)c && in < end && out < outEnd; i++) *out++ = *in++;
                else if (c != -128 && in < end)
                {
                    for (i = 0; i < (unsigned)(1 - c) && out < outEnd; i++) *out++ = *in;
                    in++;
                }
            }
    }
    return pixels;
}

/* Sample AC of pixel (AX, AY) as 0..255, white = 255. */
static int Sample(unsigned char *APixels, int ARowBytes, int ABps, int ASpp, int APhoto, int AX, int AY, int AC)
{
    unsigned char *row = APixels + (size_t)AY * ARowBytes;
    int v = ABps == 1 ? ((row[AX / 8] >> (7 - AX % 8)) & 1) * 255 : row[AX * ASpp + (ASpp == 3 ? AC : 0)];
    return APhoto == 0 ? 255 - v : v;
}

/* Renders page APageNumber (from 0) at AnOutputWidth pixels wide, its height in proportion; with
   ASegmentHeight > 0 only the rows from ASegmentX (the top of the segment) down that far. The
   image is 4 bytes a pixel (R, G, B, 0), freed by DKFreeMem; ARatio is output to page width and
   AnOffset the first row sent. Returns 0, or -1 when the file or page cannot be read. */
int DKGetAPageWebView(unsigned char *AFileName, int AFileNameLen, int APageNumber, int AnOutputWidth, int ASegmentX,
                      int ASegmentHeight, unsigned char **AnImage, int *APageWidth, int *APageHeight, float *ARatio, int *AnOffset)
{
    FILE *f = OpenViewerFile(AFileNameLen, "II*", 0);
    unsigned char *pixels, *image;
    int w, h, bps, spp, photo, rowBytes, outH, top, bottom, x, y, c, sx, sy, sx0, sx1, sy0, sy1;
    long sum;

    *AnImage = NULL;
    if (f == NULL || AnOutputWidth <= 0)
    {
        if (f) fclose(f);
        return -1;
    }
    fseek(f, 0, SEEK_END);
    DataLen = ftell(f);
    Data = malloc(DataLen);
    rewind(f);
    if (Data == NULL || fread(Data, 1, DataLen, f) != (size_t)DataLen)
        DataLen = 0;
    fclose(f);
    pixels = ReadPage(APageNumber, &w, &h, &bps, &spp, &photo, &rowBytes);
    free(Data);
    if (pixels == NULL)
        return -1;

    outH = (int)(((long)h * AnOutputWidth + w / 2) / w);
    top = 0;
    bottom = outH;
    if (ASegmentHeight > 0)
    {
        top = ASegmentX < 0 ? 0 : (ASegmentX > outH ? outH : ASegmentX);
        bottom = top + ASegmentHeight > outH ? outH : top + ASegmentHeight;
    }
    image = malloc((size_t)AnOutputWidth * (bottom - top) * 4 + 1);
    if (image == NULL)
    {
        free(pixels);
        return -1;
    }
    /* each output pixel is the mean of the page pixels under it */
    for (y = top; y < bottom; y++)
    {
        sy0 = (int)((long)y * h / outH);
        sy1 = (int)((long)(y + 1) * h / outH);
        if (sy1 <= sy0) sy1 = sy0 + 1;
        for (x = 0; x < AnOutputWidth; x++)
        {
            sx0 = (int)((long)x * w / AnOutputWidth);
            sx1 = (int)((long)(x + 1) * w / AnOutputWidth);
            if (sx1 <= sx0) sx1 = sx0 + 1;
            for (c = 0; c < 3; c++)
            {
                sum = 0;
                for (sy = sy0; sy < sy1; sy++)
                    for (sx = sx0; sx < sx1; sx++)
                        sum += Sample(pixels, rowBytes, bps, spp, photo, sx, sy, c);
                image[((size_t)(y - top) * AnOutputWidth + x) * 4 + c] = (unsigned char)(sum / ((sy1 - sy0) * (sx1 - sx0)));
            }
            image[((size_t)(y - top) * AnOutputWidth + x) * 4 + 3] = 0;
        }
    }
    free(pixels);
    *AnImage = image;
    *APageWidth = AnOutputWidth;
    *APageHeight = bottom - top;
    *ARatio = (float)AnOutputWidth / w;
    *AnOffset = top;
    return 0;
}

void DKFreeMem(void *APtr)
{
    free(APtr);
}

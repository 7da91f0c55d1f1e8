/* Stand-in for Windows' user32.dll: GetDC and ReleaseDC, called by ImageProcessing.CopyToBpp. */

/* The screen's device context; the memory contexts made from it (gdi32.c) do not use it. */
static int ScreenDC;

void *GetDC(void *AWnd)
{
    return &ScreenDC;
}

int ReleaseDC(void *AWnd, void *AHdc)
{
    return 1;
}

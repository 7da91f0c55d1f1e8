/* Shared by the page renderer and MP4 header builder stand-ins (viewerfile.c). */
#include <stdio.h>

FILE *OpenViewerFile(int ANameLen, const char *AMagic, int AMagicAt);

/* Shared by the page renderer and MP4 header builder stand-ins: finds the viewer file whose protected name they are given. */
#include <dirent.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>
#include "viewerfile.h"

/* The name reaches the stand-ins protected and is not unprotected here. The repository writes the
   viewer's files into the folder that REPOS_VIEWER_FILES names (start.sh sets it), so the file is
   the newest one there whose full name has the length given and whose first bytes are AMagic at
   AMagicAt. */
FILE *OpenViewerFile(int ANameLen, const char *AMagic, int AMagicAt)
{
    const char *folder = getenv("REPOS_VIEWER_FILES");
    char path[4096], best[4096] = "";
    struct timespec bestTime = {0, 0};
    DIR *dir;
    struct dirent *entry;
    struct stat st;
    char head[16];
    size_t len = strlen(AMagic);
    FILE *f;

    if (folder == NULL || (dir = opendir(folder)) == NULL)
        return NULL;
    while ((entry = readdir(dir)) != NULL)
    {
        snprintf(path, sizeof(path), "%s%s%s", folder, folder[strlen(folder) - 1] == '/' ? "" : "/", entry->d_name);
        if ((int)strlen(path) != ANameLen || stat(path, &st) != 0 || !S_ISREG(st.st_mode))
            continue;
        if (st.st_mtim.tv_sec < bestTime.tv_sec || (st.st_mtim.tv_sec == bestTime.tv_sec && st.st_mtim.tv_nsec <= bestTime.tv_nsec))
            continue;
        if ((f = fopen(path, "rb")) == NULL)
            continue;
        if (fread(head, 1, AMagicAt + len, f) == AMagicAt + len && memcmp(head + AMagicAt, AMagic, len) == 0)
        {
            strcpy(best, path);
            bestTime = st.st_mtim;
        }
        fclose(f);
    }
    closedir(dir);
    return best[0] ? fopen(best, "rb") : NULL;
}

/* Stand-in for MP4HB.dll: BuildNewMp4Header and CleanUp, a new MP4 header for a time range of the stored media file. */
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include "viewerfile.h"

/* Result codes, as MP4HB_Constants names them. */
enum { SUCCESS = 0, COULD_NOT_FREE_BUFFER = 16, NO_INPUT_FILE = 17, COULD_NOT_OPEN_FILE = 18, COULD_NOT_SPLIT_FILE = 19,
       COULD_NOT_BUILD_HEADER_BUCKETS = 20, UNKNOWN_BUCKET_TYPE = 21, COULD_NOT_GET_MEMORY = 22 };

typedef unsigned long long u64;

/* A track's samples, from its sample tables, and the run [First, Last) kept for the time range. */
typedef struct
{
    unsigned Timescale, Count, First, Last;
    long Stsd, StsdEnd;
    int HasCtts, HasStss;
    u64 *Dts, *Offset;
    unsigned *Duration, *Size, *Desc;
    int *CttsOffset;
    unsigned char *Sync;
    long StcoAt;
} Track;

typedef struct
{
    unsigned char *Moov;
    long MoovLen;
    Track Tracks[64];
    unsigned MovieTimescale;
    int TrackCount, Written, Error;
    unsigned char *Out;
    long OutLen, OutCap;
} Builder;

static u64 Be(const unsigned char *AAt, int ALen)
{
    u64 v = 0;
    while (ALen--) v = v << 8 | *AAt++;
    return v;
}

/* The box at AAt in [AAt, AEnd) of the moov buffer: its type, body and end; 0 when none is left. */
static int NextBox(Builder *B, long AAt, long AEnd, char AType[5], long *ABody, long *ANext)
{
    u64 size;
    if (AAt + 8 > AEnd) return 0;
    size = Be(B->Moov + AAt, 4);
    memcpy(AType, B->Moov + AAt + 4, 4);
    AType[4] = 0;
    *ABody = AAt + 8;
    if (size == 1) { size = Be(B->Moov + AAt + 8, 8); *ABody = AAt + 16; }
    else if (size == 0) size = AEnd - AAt;
    if (size < (u64)(*ABody - AAt) || AAt + size > (u64)AEnd) { B->Error = COULD_NOT_BUILD_HEADER_BUCKETS; return 0; }
    *ANext = AAt + size;
    return 1;
}

static int FindBox(Builder *B, long AAt, long AEnd, const char *AType, long *ABody, long *AnEnd)
{
    char type[5];
    long body, next;
    while (NextBox(B, AAt, AEnd, type, &body, &next))
    {
        if (strcmp(type, AType) == 0) { *ABody = body; *AnEnd = next; return 1; }
        AAt = next;
    }
    return 0;
}

static void Put(Builder *B, const void *AData, long ALen)
{
    if (B->OutLen + ALen > B->OutCap)
    {
        unsigned char *p = realloc(B->Out, (B->OutCap = (B->OutLen + ALen) * 2 + 4096));
        if (p == NULL) { B->Error = COULD_NOT_GET_MEMORY; return; }
        B->Out = p;
    }
    memcpy(B->Out + B->OutLen, AData, ALen);
    B->OutLen += ALen;
}

static void PutBe(Builder *B, u64 AValue, int ALen)
{
    unsigned char b[8];
    int i;
    for (i = ALen - 1; i >= 0; i--, AValue >>= 8) b[i] = (unsigned char)AValue;
    Put(B, b, ALen);
}

static void SetBe(Builder *B, long AAt, u64 AValue, int ALen)
{
    int i;
    if (B->Error) return;
    for (i = ALen - 1; i >= 0; i--, AValue >>= 8) B->Out[AAt + i] = (unsigned char)AValue;
}

static long BeginBox(Builder *B, const char *AType)
{
    long at = B->OutLen;
    PutBe(B, 0, 4);
    Put(B, AType, 4);
    return at;
}

static void EndBox(Builder *B, long AAt)
{
    SetBe(B, AAt, B->OutLen - AAt, 4);
}

/* Reads the sample tables of the track whose box body is [AAt, AEnd). */
static void ReadTrack(Builder *B, long AAt, long AEnd, Track *T)
{
    long mdia, mdiaEnd, minf, minfEnd, stbl, stblEnd, body, next, at, stsc = 0, stts = 0, ctts = 0, stss = 0, stsz = 0, stco = 0;
    unsigned i, j, k, n, chunks = 0, chunk, entry, entries, perChunk, desc, is64 = 0, fixedSize;
    char type[5];
    u64 offset;

    memset(T, 0, sizeof(*T));
    if (!FindBox(B, AAt, AEnd, "mdia", &mdia, &mdiaEnd) || !FindBox(B, mdia, mdiaEnd, "mdhd", &body, &next)
        || !FindBox(B, mdia, mdiaEnd, "minf", &minf, &minfEnd) || !FindBox(B, minf, minfEnd, "stbl", &stbl, &stblEnd))
    {
        B->Error = COULD_NOT_BUILD_HEADER_BUCKETS;
        return;
    }
    T->Timescale = (unsigned)Be(B->Moov + body + (B->Moov[body] == 1 ? 20 : 12), 4);
    for (at = stbl; NextBox(B, at, stblEnd, type, &body, &next); at = next)
    {
        if (strcmp(type, "stsd") == 0) { T->Stsd = at; T->StsdEnd = next; }
        else if (strcmp(type, "stts") == 0) stts = body;
        else if (strcmp(type, "ctts") == 0) ctts = body;
        else if (strcmp(type, "stss") == 0) stss = body;
        else if (strcmp(type, "stsc") == 0) stsc = body;
        else if (strcmp(type, "stsz") == 0) stsz = body;
        else if (strcmp(type, "stco") == 0 || strcmp(type, "co64") == 0) { stco = body; is64 = type[1] == 'o'; }
        else { B->Error = UNKNOWN_BUCKET_TYPE; return; }
    }
    if (B->Error || !T->Stsd || !stts || !stsc || !stsz || !stco || T->Timescale == 0)
    {
        if (!B->Error) B->Error = COULD_NOT_BUILD_HEADER_BUCKETS;
        return;
    }
    n = T->Count = (unsigned)Be(B->Moov + stsz + 8, 4);
    fixedSize = (unsigned)Be(B->Moov + stsz + 4, 4);
    T->Dts = calloc(n + 1, sizeof(u64));
    T->Offset = calloc(n + 1, sizeof(u64));
    T->Duration = calloc(n + 1, sizeof(unsigned));
    T->Size = calloc(n + 1, sizeof(unsigned));
    T->Desc = calloc(n + 1, sizeof(unsigned));
    T->CttsOffset = calloc(n + 1, sizeof(int));
    T->Sync = calloc(n + 1, 1);
    if (!T->Dts || !T->Offset || !T->Duration || !T->Size || !T->Desc || !T->CttsOffset || !T->Sync)
    {
        B->Error = COULD_NOT_GET_MEMORY;
        return;
    }
    for (i = 0; i < n; i++)
        T->Size[i] = fixedSize ? fixedSize : (unsigned)Be(B->Moov + stsz + 12 + 4 * i, 4);
    /* decoding times: runs of (count, duration) */
    entries = (unsigned)Be(B->Moov + stts + 4, 4);
    for (i = 0, k = 0, offset = 0; i < entries; i++)
        for (j = (unsigned)Be(B->Moov + stts + 8 + 8 * i, 4); j > 0 && k < n; j--, k++)
        {
            T->Dts[k] = offset;
            T->Duration[k] = (unsigned)Be(B->Moov + stts + 12 + 8 * i, 4);
            offset += T->Duration[k];
        }
    if (ctts)
    {
        T->HasCtts = 1;
        entries = (unsigned)Be(B->Moov + ctts + 4, 4);
        for (i = 0, k = 0; i < entries; i++)
            for (j = (unsigned)Be(B->Moov + ctts + 8 + 8 * i, 4); j > 0 && k < n; j--, k++)
                T->CttsOffset[k] = (int)Be(B->Moov + ctts + 12 + 8 * i, 4);
    }
    if (stss)
    {
        T->HasStss = 1;
        entries = (unsigned)Be(B->Moov + stss + 4, 4);
        for (i = 0; i < entries; i++)
        {
            k = (unsigned)Be(B->Moov + stss + 8 + 4 * i, 4);
            if (k >= 1 && k <= n) T->Sync[k - 1] = 1;
        }
    }
    else
        memset(T->Sync, 1, n);
    /* sample offsets: chunks from stco, samples per chunk from the runs of stsc */
    chunks = (unsigned)Be(B->Moov + stco + 4, 4);
    entries = (unsigned)Be(B->Moov + stsc + 4, 4);
    for (chunk = 1, entry = 0, k = 0; chunk <= chunks && k < n; chunk++)
    {
        while (entry + 1 < entries && Be(B->Moov + stsc + 8 + 12 * (entry + 1), 4) <= chunk) entry++;
        perChunk = (unsigned)Be(B->Moov + stsc + 12 + 12 * entry, 4);
        desc = (unsigned)Be(B->Moov + stsc + 16 + 12 * entry, 4);
        offset = is64 ? Be(B->Moov + stco + 8 + 8 * (chunk - 1), 8) : Be(B->Moov + stco + 8 + 4 * (chunk - 1), 4);
        for (i = 0; i < perChunk && k < n; i++, k++)
        {
            T->Offset[k] = offset;
            T->Desc[k] = desc;
            offset += T->Size[k];
        }
    }
    if (k < n) B->Error = COULD_NOT_BUILD_HEADER_BUCKETS;
}

/* The kept samples' tables, each sample its own chunk; the chunk offsets are written relative to
   the kept data and moved past the header once its length is known. */
static void WriteSampleTable(Builder *B, Track *T)
{
    long stbl = BeginBox(B, "stbl"), box, countAt;
    unsigned i, runs;

    Put(B, B->Moov + T->Stsd, T->StsdEnd - T->Stsd);
    box = BeginBox(B, "stts");
    PutBe(B, 0, 4);
    countAt = B->OutLen;
    PutBe(B, 0, 4);
    for (i = T->First, runs = 0; i < T->Last; runs++)
    {
        unsigned j = i;
        while (j < T->Last && T->Duration[j] == T->Duration[i]) j++;
        PutBe(B, j - i, 4);
        PutBe(B, T->Duration[i], 4);
        i = j;
    }
    SetBe(B, countAt, runs, 4);
    EndBox(B, box);
    if (T->HasCtts)
    {
        box = BeginBox(B, "ctts");
        PutBe(B, 0, 4);
        countAt = B->OutLen;
        PutBe(B, 0, 4);
        for (i = T->First, runs = 0; i < T->Last; runs++)
        {
            unsigned j = i;
            while (j < T->Last && T->CttsOffset[j] == T->CttsOffset[i]) j++;
            PutBe(B, j - i, 4);
            PutBe(B, (unsigned)T->CttsOffset[i], 4);
            i = j;
        }
        SetBe(B, countAt, runs, 4);
        EndBox(B, box);
    }
    if (T->HasStss)
    {
        box = BeginBox(B, "stss");
        PutBe(B, 0, 4);
        countAt = B->OutLen;
        PutBe(B, 0, 4);
        for (i = T->First, runs = 0; i < T->Last; i++)
            if (T->Sync[i]) { PutBe(B, i - T->First + 1, 4); runs++; }
        SetBe(B, countAt, runs, 4);
        EndBox(B, box);
    }
    box = BeginBox(B, "stsc");
    PutBe(B, 0, 4);
    countAt = B->OutLen;
    PutBe(B, 0, 4);
    for (i = T->First, runs = 0; i < T->Last; i++)
        if (i == T->First || T->Desc[i] != T->Desc[i - 1])
        {
            PutBe(B, i - T->First + 1, 4);
            PutBe(B, 1, 4);
            PutBe(B, T->Desc[i], 4);
            runs++;
        }
    SetBe(B, countAt, runs, 4);
    EndBox(B, box);
    box = BeginBox(B, "stsz");
    PutBe(B, 0, 4);
    PutBe(B, 0, 4);
    PutBe(B, T->Last - T->First, 4);
    for (i = T->First; i < T->Last; i++) PutBe(B, T->Size[i], 4);
    EndBox(B, box);
    box = BeginBox(B, "stco");
    PutBe(B, 0, 4);
    PutBe(B, T->Last - T->First, 4);
    T->StcoAt = B->OutLen;
    for (i = T->First; i < T->Last; i++) PutBe(B, 0, 4);
    EndBox(B, box);
    EndBox(B, stbl);
}

/* Copies the boxes of [AAt, AEnd) of moov: containers through, edit lists left out (the kept run
   starts at its own time 0), durations set to the kept run's, sample tables rebuilt. */
static void WriteBoxes(Builder *B, long AAt, long AEnd, Track *T, u64 AMovieDuration)
{
    char type[5];
    long body, next, at;
    int v;

    for (; NextBox(B, AAt, AEnd, type, &body, &next) && !B->Error; AAt = next)
    {
        if (strcmp(type, "edts") == 0)
            continue;
        if (strcmp(type, "stbl") == 0)
        {
            WriteSampleTable(B, T);
            continue;
        }
        if (strcmp(type, "moov") == 0 || strcmp(type, "trak") == 0 || strcmp(type, "mdia") == 0 || strcmp(type, "minf") == 0)
        {
            if (strcmp(type, "trak") == 0) T = &B->Tracks[B->Written++];
            at = BeginBox(B, type);
            WriteBoxes(B, body, next, T, AMovieDuration);
            EndBox(B, at);
            continue;
        }
        at = B->OutLen + (body - AAt);
        Put(B, B->Moov + AAt, next - AAt);
        v = B->Moov[body] == 1;
        if (strcmp(type, "mvhd") == 0)
            SetBe(B, at + (v ? 24 : 16), AMovieDuration, v ? 8 : 4);
        else if (strcmp(type, "tkhd") == 0 || strcmp(type, "mdhd") == 0)
        {
            u64 d = 0;
            unsigned i;
            for (i = T->First; i < T->Last; i++) d += T->Duration[i];
            if (type[0] == 't')
                SetBe(B, at + (v ? 28 : 20), d * B->MovieTimescale / T->Timescale, v ? 8 : 4);
            else
                SetBe(B, at + (v ? 24 : 16), d, v ? 8 : 4);
        }
    }
}

/* Builds ftyp, a moov for the samples from StartSec to EndSec (-1: to the end) and the mdat box
   header; the media data to send after it is DataLength64 bytes of the file from StartLoc64. A
   track starts at its last sync sample at or before StartSec. */
int BuildNewMp4Header(unsigned char *FileName, int FileNameLen, int StartSec, int EndSec, unsigned char **NewHeader,
                      int *NewHeaderLen, long long *StartLoc64, long long *DataLength64)
{
    Builder *B;
    FILE *f;
    unsigned char head[16], *ftyp = NULL;
    long long at = 0, size, mdatData = -1, ftypLen = 0;
    long body, next, mvhd, mvhdEnd, trak, trakEnd;
    unsigned movieTimescale = 0, i, k;
    u64 movieDuration = 0, newDuration = 0, first = (u64)-1, last = 0, start, end, d;
    int t, result;
    char type[5];

    if (FileNameLen <= 0)
        return NO_INPUT_FILE;
    if ((f = OpenViewerFile(FileNameLen, "ftyp", 4)) == NULL)
        return COULD_NOT_OPEN_FILE;
    if ((B = calloc(1, sizeof(Builder))) == NULL)
    {
        fclose(f);
        return COULD_NOT_GET_MEMORY;
    }
    /* the top-level boxes: ftyp and moov are read, mdat only located */
    while (fseeko(f, at, SEEK_SET) == 0 && fread(head, 1, 8, f) == 8)
    {
        size = (long long)Be(head, 4);
        body = 8;
        if (size == 1 && fread(head + 8, 1, 8, f) == 8) { size = (long long)Be(head + 8, 8); body = 16; }
        else if (size == 0) { fseeko(f, 0, SEEK_END); size = ftello(f) - at; }
        if (size < body) break;
        if (memcmp(head + 4, "ftyp", 4) == 0 || memcmp(head + 4, "moov", 4) == 0)
        {
            unsigned char *p = malloc(size);
            if (p == NULL || fseeko(f, at, SEEK_SET) != 0 || fread(p, 1, size, f) != (size_t)size) { free(p); break; }
            if (head[4] == 'f') { free(ftyp); ftyp = p; ftypLen = size; }
            else { free(B->Moov); B->Moov = p; B->MoovLen = size; }
        }
        else if (memcmp(head + 4, "mdat", 4) == 0 && mdatData < 0)
            mdatData = at + body;
        at += size;
    }
    fclose(f);

    if (B->Moov == NULL || mdatData < 0 || !FindBox(B, 8, B->MoovLen, "mvhd", &mvhd, &mvhdEnd))
        B->Error = COULD_NOT_BUILD_HEADER_BUCKETS;
    if (!B->Error)
    {
        int v = B->Moov[mvhd] == 1;
        movieTimescale = (unsigned)Be(B->Moov + mvhd + (v ? 20 : 12), 4);
        movieDuration = Be(B->Moov + mvhd + (v ? 24 : 16), v ? 8 : 4);
        B->MovieTimescale = movieTimescale;
        if (movieTimescale == 0)
            B->Error = COULD_NOT_BUILD_HEADER_BUCKETS;
        else if (StartSec < 0 || (u64)StartSec * movieTimescale >= movieDuration
                 || (EndSec != -1 && (u64)EndSec * movieTimescale > movieDuration))
            B->Error = COULD_NOT_SPLIT_FILE;
    }
    for (body = 8; !B->Error && NextBox(B, body, B->MoovLen, type, &trak, &next); body = next)
        if (strcmp(type, "trak") == 0)
        {
            if (B->TrackCount == 64) { B->Error = COULD_NOT_BUILD_HEADER_BUCKETS; break; }
            trakEnd = next;
            ReadTrack(B, trak, trakEnd, &B->Tracks[B->TrackCount++]);
        }
    /* each track's kept run and the file bytes that hold all of them */
    for (t = 0; t < B->TrackCount && !B->Error; t++)
    {
        Track *T = &B->Tracks[t];
        start = (u64)StartSec * T->Timescale;
        end = EndSec == -1 ? (u64)-1 : (u64)EndSec * T->Timescale;
        for (k = 0; k < T->Count && T->Dts[k] <= start; k++)
            if (T->Sync[k]) T->First = k;
        for (T->Last = T->First; T->Last < T->Count && T->Dts[T->Last] < end; T->Last++)
            ;
        for (i = T->First, d = 0; i < T->Last; i++)
        {
            if (T->Offset[i] < first) first = T->Offset[i];
            if (T->Offset[i] + T->Size[i] > last) last = T->Offset[i] + T->Size[i];
            d += T->Duration[i];
        }
        if (d * movieTimescale / T->Timescale > newDuration) newDuration = d * movieTimescale / T->Timescale;
    }
    if (first == (u64)-1)
    {
        /* no samples kept: the movie keeps only its duration */
        first = last = mdatData;
        newDuration = (EndSec == -1 ? movieDuration : (u64)EndSec * movieTimescale) - (u64)StartSec * movieTimescale;
    }
    if (!B->Error)
    {
        if (ftyp) Put(B, ftyp, ftypLen);
        WriteBoxes(B, 0, B->MoovLen, NULL, newDuration);
        PutBe(B, 8 + (last - first), 4);
        Put(B, "mdat", 4);
        if (!B->Error && (u64)B->OutLen + (last - first) > 0xFFFFFFFFull)
            B->Error = COULD_NOT_BUILD_HEADER_BUCKETS;
        for (t = 0; t < B->TrackCount && !B->Error; t++)
            for (i = B->Tracks[t].First; i < B->Tracks[t].Last; i++)
                SetBe(B, B->Tracks[t].StcoAt + 4 * (i - B->Tracks[t].First), B->OutLen + (B->Tracks[t].Offset[i] - first), 4);
    }

    result = B->Error;
    if (result == SUCCESS)
    {
        *NewHeader = B->Out;
        *NewHeaderLen = (int)B->OutLen;
        *StartLoc64 = (long long)first;
        *DataLength64 = (long long)(last - first);
    }
    else
        free(B->Out);
    for (t = 0; t < B->TrackCount; t++)
    {
        free(B->Tracks[t].Dts); free(B->Tracks[t].Offset); free(B->Tracks[t].Duration); free(B->Tracks[t].Size);
        free(B->Tracks[t].Desc); free(B->Tracks[t].CttsOffset); free(B->Tracks[t].Sync);
    }
    free(B->Moov);
    free(ftyp);
    free(B);
    return result;
}

/* Frees a header that BuildNewMp4Header made. */
int CleanUp(unsigned char **Buffer)
{
    if (Buffer == NULL || *Buffer == NULL)
        return COULD_NOT_FREE_BUFFER;
    free(*Buffer);
    *Buffer = NULL;
    return SUCCESS;
}

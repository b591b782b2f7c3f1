/* Replacement for the URL cache of wininet (a Windows library): the three calls that QuickHistory.cs
   makes, on files. Each entry is a line of the file "index" in the cache folder, $QH_URL_CACHE,
   else $HOME/.qh-url-cache: local file, entry type, expiry, last modified, extension, URL. */
#include <iconv.h>
#include <fcntl.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/file.h>
#include <sys/stat.h>
#include <unistd.h>

typedef struct { uint32_t dwLowDateTime, dwHighDateTime; } FILETIME;

typedef struct {
    uint32_t dwStructSize;
    char *lpszSourceUrlName;
    char *lpszLocalFileName;
    uint32_t CacheEntryType, dwUseCount, dwHitRate, dwSizeLow, dwSizeHigh;
    FILETIME LastModifiedTime, ExpireTime, LastAccessTime, LastSyncTime;
    void *lpHeaderInfo;
    uint32_t dwHeaderInfoSize;
    char *lpszFileExtension;
    uint32_t dwExemptDelta;
} INTERNET_CACHE_ENTRY_INFOA;

#define MAX_PATH 260
#define LINE_IN "%4095[^\t]\t%u\t%llu\t%llu\t%63[^\t]\t%8191[^\n]\n"
#define LINE_OUT "%s\t%u\t%llu\t%llu\t%s\t%s\n"

typedef struct { char file[4096]; unsigned type; unsigned long long expire, modified; char ext[64], url[8192]; } entry;

static void folder(char *dir, size_t size)
{
    const char *env = getenv("QH_URL_CACHE");
    if (env && *env) snprintf(dir, size, "%s", env);
    else snprintf(dir, size, "%s/.qh-url-cache", getenv("HOME") ? getenv("HOME") : ".");
    mkdir(dir, 0700);
}

/* converts between UTF-16 (the W calls' strings) and UTF-8; returns 0 when it does not fit */
static int convert(const char *to, const char *from, const char *in, size_t inSize, char *out, size_t outSize)
{
    iconv_t cd = iconv_open(to, from);
    char *i = (char *)in, *o = out;
    size_t r = iconv(cd, &i, &inSize, &o, &outSize);
    iconv_close(cd);
    return r != (size_t)-1 && inSize == 0;
}

static void utf8(const uint16_t *s, char *out, size_t size)
{
    size_t n = 0;
    while (s && s[n]) n++;
    if (!convert("UTF-8", "UTF-16LE", (const char *)s, n * 2 + 2, out, size)) *out = 0;
}

static FILE *openIndex(int lock)
{
    char dir[4096], path[4200];
    folder(dir, sizeof dir);
    snprintf(path, sizeof path, "%s/index", dir);
    int fd = open(path, O_RDWR | O_CREAT, 0600);
    if (fd < 0) return NULL;
    flock(fd, lock);
    return fdopen(fd, "r+");
}

static int readEntry(FILE *f, entry *e)
{
    return fscanf(f, LINE_IN, e->file, &e->type, &e->expire, &e->modified, e->ext, e->url) == 6;
}

int CreateUrlCacheEntryW(const uint16_t *lpszUrlName, uint32_t dwExpectedFileSize, const uint16_t *lpszFileExtension,
                         uint16_t *lpszFileName, uint32_t dwReserved)
{
    char dir[4096], ext[64], path[4200];
    folder(dir, sizeof dir);
    utf8(lpszFileExtension, ext, sizeof ext);
    snprintf(path, sizeof path, *ext ? "%s/XXXXXX.%s" : "%s/XXXXXX", dir, ext);
    int fd = mkstemps(path, *ext ? (int)strlen(ext) + 1 : 0);
    if (fd < 0) return 0;
    close(fd);
    if (!convert("UTF-16LE", "UTF-8", path, strlen(path) + 1, (char *)lpszFileName, MAX_PATH * 2)) {
        unlink(path);
        return 0;
    }
    return 1;
}

int CommitUrlCacheEntryW(const uint16_t *lpszUrlName, const uint16_t *lpszLocalFileName, FILETIME ExpireTime,
                         FILETIME LastModifiedTime, uint32_t CacheEntryType, const uint16_t *lpHeaderInfo,
                         uint32_t dwHeaderSize, const uint16_t *lpszFileExtension, const uint16_t *lpszOriginalUrl)
{
    entry e, added;
    utf8(lpszUrlName, added.url, sizeof added.url);
    utf8(lpszLocalFileName, added.file, sizeof added.file);
    utf8(lpszFileExtension, added.ext, sizeof added.ext);
    if (!*added.url || access(added.file, F_OK) != 0) return 0;
    added.type = CacheEntryType;
    added.expire = (unsigned long long)ExpireTime.dwHighDateTime << 32 | ExpireTime.dwLowDateTime;
    added.modified = (unsigned long long)LastModifiedTime.dwHighDateTime << 32 | LastModifiedTime.dwLowDateTime;
    if (!*added.ext) strcpy(added.ext, "-");

    FILE *f = openIndex(LOCK_EX);
    if (!f) return 0;
    char *kept = NULL;
    size_t size = 0;
    FILE *out = open_memstream(&kept, &size);
    while (readEntry(f, &e)) {
        if (strcmp(e.url, added.url) != 0) fprintf(out, LINE_OUT, e.file, e.type, e.expire, e.modified, e.ext, e.url);
        else if (strcmp(e.file, added.file) != 0) unlink(e.file); /* the entry is replaced: its old file goes */
    }
    fprintf(out, LINE_OUT, added.file, added.type, added.expire, added.modified, added.ext, added.url);
    fclose(out);
    rewind(f);
    fwrite(kept, 1, size, f);
    fflush(f);
    int ok = ftruncate(fileno(f), (off_t)size) == 0;
    free(kept);
    fclose(f);
    return ok;
}

int GetUrlCacheEntryInfoA(const char *lpszUrlName, INTERNET_CACHE_ENTRY_INFOA *lpCacheEntryInfo,
                          uint32_t *lpcbCacheEntryInfo)
{
    entry e;
    int found = 0;
    FILE *f = openIndex(LOCK_SH);
    if (!f) return 0;
    while (!found && readEntry(f, &e)) found = strcmp(e.url, lpszUrlName) == 0;
    fclose(f);
    if (!found) return 0;

    size_t need = sizeof *lpCacheEntryInfo + strlen(e.url) + strlen(e.file) + strlen(e.ext) + 3;
    if (!lpCacheEntryInfo || *lpcbCacheEntryInfo < need) {
        *lpcbCacheEntryInfo = (uint32_t)need;
        return 0;
    }
    struct stat st;
    stat(e.file, &st);
    INTERNET_CACHE_ENTRY_INFOA *info = memset(lpCacheEntryInfo, 0, need);
    info->dwStructSize = sizeof *info;
    info->lpszSourceUrlName = strcpy((char *)(info + 1), e.url);
    info->lpszLocalFileName = strcpy(info->lpszSourceUrlName + strlen(e.url) + 1, e.file);
    info->lpszFileExtension = strcpy(info->lpszLocalFileName + strlen(e.file) + 1, strcmp(e.ext, "-") ? e.ext : "");
    info->CacheEntryType = e.type;
    info->dwSizeLow = (uint32_t)st.st_size;
    info->dwSizeHigh = (uint32_t)((unsigned long long)st.st_size >> 32);
    info->ExpireTime.dwLowDateTime = (uint32_t)e.expire;
    info->ExpireTime.dwHighDateTime = (uint32_t)(e.expire >> 32);
    info->LastModifiedTime.dwLowDateTime = (uint32_t)e.modified;
    info->LastModifiedTime.dwHighDateTime = (uint32_t)(e.modified >> 32);
    *lpcbCacheEntryInfo = (uint32_t)need;
    return 1;
}

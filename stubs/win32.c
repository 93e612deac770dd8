/* Stand-in for the Windows API (kernel32.dll, user32.dll) that Utilities calls, for Mono on Linux.
   Utilities.dll.config maps both DLLs to this library. */
#include <errno.h>
#include <iconv.h>
#include <stddef.h>
#include <stdint.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>

#define FILE_ATTRIBUTE_DIRECTORY 0x10
#define FILE_ATTRIBUTE_NORMAL 0x80
#define FILE_ATTRIBUTE_REPARSE_POINT 0x400
#define IO_REPARSE_TAG_SYMLINK 0xA000000C
#define SM_REMOTESESSION 0x1000

typedef struct {
    uint32_t dwFileAttributes, ftCreationTime[2], ftLastAccessTime[2], ftLastWriteTime[2];
    uint32_t nFileSizeHigh, nFileSizeLow, dwReserved0, dwReserved1;
    char cFileName[1];
} WIN32_FIND_DATA;

/* lpFileName comes as UTF-16 (CharSet.Unicode); lstat takes it as UTF-8. */
void *FindFirstFileEx(const uint16_t *lpFileName, int fInfoLevelId, WIN32_FIND_DATA *lpFindFileData,
                      int fSearchOp, void *lpSearchFilter, int dwAdditionalFlags)
{
    char path[4096] = {0}, *in = (char *)lpFileName, *out = path;
    size_t inLeft = 0, outLeft = sizeof path - 1;
    struct stat st;
    while (lpFileName[inLeft / 2]) inLeft += 2;
    iconv_t cd = iconv_open("UTF-8", "UTF-16LE");
    iconv(cd, &in, &inLeft, &out, &outLeft);
    iconv_close(cd);
    if (lstat(path, &st) != 0)
        return (void *)-1; /* INVALID_HANDLE_VALUE, errno set by lstat */
    memset(lpFindFileData, 0, offsetof(WIN32_FIND_DATA, cFileName) + 1);
    lpFindFileData->dwFileAttributes = S_ISLNK(st.st_mode) ? FILE_ATTRIBUTE_REPARSE_POINT
        : S_ISDIR(st.st_mode) ? FILE_ATTRIBUTE_DIRECTORY : FILE_ATTRIBUTE_NORMAL;
    lpFindFileData->dwReserved0 = S_ISLNK(st.st_mode) ? IO_REPARSE_TAG_SYMLINK : 0;
    lpFindFileData->nFileSizeHigh = (uint32_t)((uint64_t)st.st_size >> 32);
    lpFindFileData->nFileSizeLow = (uint32_t)st.st_size;
    return (void *)1;
}

int FindClose(void *hFindFile)
{
    return 1;
}

/* A process under ssh runs in a remote session. */
int GetSystemMetrics(int nIndex)
{
    return nIndex == SM_REMOTESESSION && getenv("SSH_CONNECTION") != NULL;
}

/* Stand-in for the Windows API (kernel32.dll, user32.dll, wintrust.dll) that Utilities calls, for
   Mono on Linux. Utilities.dll.config maps these DLLs to this library. */
#include <errno.h>
#include <fcntl.h>
#include <iconv.h>
#include <spawn.h>
#include <stddef.h>
#include <stdint.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>
#include <sys/wait.h>

#define FILE_ATTRIBUTE_DIRECTORY 0x10
#define FILE_ATTRIBUTE_NORMAL 0x80
#define FILE_ATTRIBUTE_REPARSE_POINT 0x400
#define IO_REPARSE_TAG_SYMLINK 0xA000000C
#define SM_REMOTESESSION 0x1000
#define TRUST_E_SUBJECT_NOT_TRUSTED 0x800B0004

extern char **environ;

typedef struct {
    uint32_t dwFileAttributes, ftCreationTime[2], ftLastAccessTime[2], ftLastWriteTime[2];
    uint32_t nFileSizeHigh, nFileSizeLow, dwReserved0, dwReserved1;
    char cFileName[1];
} WIN32_FIND_DATA;

typedef struct {
    uint32_t cbStruct;
    const uint16_t *pcwszFilePath;
    void *hFile, *pgKnownSubject;
} WINTRUST_FILE_INFO;

typedef struct { /* the fields after pFile are not read */
    uint32_t cbStruct;
    void *pPolicyCallbackData, *pSIPClientData;
    uint32_t dwUIChoice, fdwRevocationChecks, dwUnionChoice;
    WINTRUST_FILE_INFO *pFile;
} WINTRUST_DATA;

/* Paths come as UTF-16 (CharSet.Unicode); Linux takes them as UTF-8. */
static void to_utf8(const uint16_t *text, char *path, size_t size)
{
    char *in = (char *)text, *out = path;
    size_t inLeft = 0, outLeft = size - 1;
    memset(path, 0, size);
    while (text[inLeft / 2]) inLeft += 2;
    iconv_t cd = iconv_open("UTF-8", "UTF-16LE");
    iconv(cd, &in, &inLeft, &out, &outLeft);
    iconv_close(cd);
}

void *FindFirstFileEx(const uint16_t *lpFileName, int fInfoLevelId, WIN32_FIND_DATA *lpFindFileData,
                      int fSearchOp, void *lpSearchFilter, int dwAdditionalFlags)
{
    char path[4096];
    struct stat st;
    to_utf8(lpFileName, path, sizeof path);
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

/* The file's Authenticode signature must verify: its digest, and its chain to this machine's trusted
   roots. osslsigncode does the check. */
int32_t WinVerifyTrust(void *hwnd, void *pgActionID, WINTRUST_DATA *pWVTData)
{
    char path[4096], *argv[] = {"osslsigncode", "verify", "-in", path, NULL};
    posix_spawn_file_actions_t actions;
    pid_t pid;
    int status = -1;
    to_utf8(pWVTData->pFile->pcwszFilePath, path, sizeof path);
    posix_spawn_file_actions_init(&actions);
    posix_spawn_file_actions_addopen(&actions, 1, "/dev/null", O_WRONLY, 0);
    posix_spawn_file_actions_adddup2(&actions, 1, 2);
    if (posix_spawnp(&pid, argv[0], &actions, NULL, argv, environ) == 0)
        waitpid(pid, &status, 0);
    posix_spawn_file_actions_destroy(&actions);
    return status == 0 ? 0 : (int32_t)TRUST_E_SUBJECT_NOT_TRUSTED;
}

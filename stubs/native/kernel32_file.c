/* Stand-in for the kernel32 file calls the client imports from kernel32.dll (part of
 * libkernel32.so): CreateFileW, opening an existing file or folder, and
 * GetFileInformationByHandleEx for FILE_ATTRIBUTE_TAG_INFO, which shows the Cloud Filter state
 * the cldapi stand-in keeps on the file (cfstate.h). Errors go to errno as Win32 codes, where
 * Mono's SetLastError reads them. */
#define _GNU_SOURCE
#include <fcntl.h>
#include <pthread.h>
#include <sys/stat.h>
#include "cfstate.h"

#define GENERIC_READ 0x80000000u
#define GENERIC_WRITE 0x40000000u
#define OPEN_EXISTING 3
#define FILE_FLAG_BACKUP_SEMANTICS 0x02000000u
#define FileAttributeTagInfo 9
#define ERROR_ACCESS_DENIED 5
#define ERROR_INVALID_HANDLE 6
#define ERROR_INVALID_PARAMETER 87
#define INVALID_HANDLE_VALUE ((void *)(intptr_t)-1)

/* Mono's SafeFileHandle closes its handles itself and never hands them back here, so a handle
 * holds no open file, only its path: a slot of a ring that is reused 64 opens later. */
#define NSLOT 64
#define HANDLE_BASE 0x4b000000
static struct { char *path; uint32_t gen; } slots[NSLOT];
static uint32_t next_slot;
static pthread_mutex_t mu = PTHREAD_MUTEX_INITIALIZER;

static void *fail(uint32_t code, char *path)
{
    free(path);
    errno = code;
    return INVALID_HANDLE_VALUE;
}

__attribute__((visibility("default")))
void *CreateFileW(const uint16_t *name, uint32_t desiredAccess, uint32_t shareMode, void *security,
                  uint32_t disposition, uint32_t flagsAndAttributes, void *templateFile)
{
    char *p = cf_path(name);
    struct stat st;
    if (!p || disposition != OPEN_EXISTING) return fail(ERROR_INVALID_PARAMETER, p);
    if (stat(p, &st) != 0) return fail(cf_win32_error(errno, p), p);
    int mode = (desiredAccess & GENERIC_READ ? R_OK : 0) | (desiredAccess & GENERIC_WRITE ? W_OK : 0);
    if ((S_ISDIR(st.st_mode) && !(flagsAndAttributes & FILE_FLAG_BACKUP_SEMANTICS)) || (mode && access(p, mode) != 0))
        return fail(ERROR_ACCESS_DENIED, p);
    pthread_mutex_lock(&mu);
    uint32_t slot = next_slot++ % NSLOT, gen = ++slots[slot].gen & 0xffff;
    free(slots[slot].path);
    slots[slot].path = p;
    pthread_mutex_unlock(&mu);
    errno = 0;
    return (void *)(intptr_t)(HANDLE_BASE + (gen << 6) + slot);
}

__attribute__((visibility("default")))
int GetFileInformationByHandleEx(void *handle, int32_t infoClass, void *buf, uint32_t size)
{
    intptr_t v = (intptr_t)handle - HANDLE_BASE;
    char *p = NULL;
    pthread_mutex_lock(&mu);
    if (v >= 0 && (v >> 6) <= 0xffff && slots[v & (NSLOT - 1)].path && (slots[v & (NSLOT - 1)].gen & 0xffff) == (uint32_t)(v >> 6))
        p = strdup(slots[v & (NSLOT - 1)].path);
    pthread_mutex_unlock(&mu);
    if (!p) { errno = ERROR_INVALID_HANDLE; return 0; }
    if (infoClass != FileAttributeTagInfo || !buf || size < 8) { free(p); errno = ERROR_INVALID_PARAMETER; return 0; }
    struct stat st;
    struct cf_state s;
    if (stat(p, &st) != 0) { uint32_t e = cf_win32_error(errno, p); free(p); errno = e; return 0; }
    uint32_t attrs = 0, tag = 0;
    if (S_ISDIR(st.st_mode)) attrs |= FILE_ATTRIBUTE_DIRECTORY;
    if (!(st.st_mode & 0222)) attrs |= FILE_ATTRIBUTE_READONLY;
    int fd = open(p, O_RDONLY | O_CLOEXEC);
    if (fd >= 0 && cf_get_state(fd, &s)) {
        attrs |= FILE_ATTRIBUTE_REPARSE_POINT;
        tag = IO_REPARSE_TAG_CLOUD;
        if (s.flags & CFS_IN_SYNC) tag |= CF_TAG_IN_SYNC;
        if (s.flags & CFS_ROOT) tag |= CF_TAG_SYNC_ROOT;
        if (s.flags & CFS_PARTIAL) tag |= CF_TAG_PARTIAL;
        if ((s.flags & CFS_PARTIAL) && !S_ISDIR(st.st_mode)) attrs |= FILE_ATTRIBUTE_OFFLINE;
        if (s.pin == 1) attrs |= FILE_ATTRIBUTE_PINNED;
        if (s.pin == 2) attrs |= FILE_ATTRIBUTE_UNPINNED;
    }
    if (fd >= 0) close(fd);
    free(p);
    ((uint32_t *)buf)[0] = attrs ? attrs : FILE_ATTRIBUTE_NORMAL;
    ((uint32_t *)buf)[1] = tag;
    return 1;
}

/* Shared by the stand-ins for cldapi.dll (cldapi.c) and kernel32 (kernel32_file.c): the Cloud
 * Filter state of a file or folder, kept in extended attributes on the real file, and the
 * conversion of the Windows paths the client passes (UTF-16, backslashes) to Linux paths. */
#ifndef CFSTATE_H
#define CFSTATE_H

#include <errno.h>
#include <stdint.h>
#include <stdlib.h>
#include <string.h>
#include <sys/xattr.h>
#include <unistd.h>

#define CFX_STATE "user.cfapi.state"       /* struct cf_state: present on every placeholder */
#define CFX_IDENTITY "user.cfapi.identity" /* the provider's identity blob of the placeholder */
#define CFX_ROOT "user.cfapi.root"         /* on a registered sync root: its registration */

#define CFS_IN_SYNC 1 /* the placeholder is in sync with the cloud */
#define CFS_PARTIAL 2 /* a file whose content is not on disk, a folder not yet populated */
#define CFS_ROOT 4    /* the placeholder is a registered sync root */

struct cf_state {
    uint32_t flags;
    uint32_t pin; /* CF_PIN_STATE */
    int64_t usn;  /* bumped on every change of the placeholder */
};

/* The attributes and reparse tag a placeholder shows in FILE_ATTRIBUTE_TAG_INFO. The flag nibble
 * of the cloud tag (0x0000F000) carries the state in this stand-in. */
#define FILE_ATTRIBUTE_READONLY 0x1
#define FILE_ATTRIBUTE_DIRECTORY 0x10
#define FILE_ATTRIBUTE_NORMAL 0x80
#define FILE_ATTRIBUTE_REPARSE_POINT 0x400
#define FILE_ATTRIBUTE_OFFLINE 0x1000
#define FILE_ATTRIBUTE_PINNED 0x80000
#define FILE_ATTRIBUTE_UNPINNED 0x100000
#define IO_REPARSE_TAG_CLOUD 0x9000001Au
#define IO_REPARSE_TAG_CLOUD_MASK 0x0000F000u
#define CF_TAG_IN_SYNC 0x1000u
#define CF_TAG_SYNC_ROOT 0x2000u
#define CF_TAG_PARTIAL 0x4000u

/* 1 and the state when fd is a placeholder, else 0. */
static inline int cf_get_state(int fd, struct cf_state *s)
{
    memset(s, 0, sizeof *s);
    return fgetxattr(fd, CFX_STATE, s, sizeof *s) == (ssize_t)sizeof *s;
}

static inline int cf_set_state(int fd, struct cf_state *s, int64_t usn)
{
    s->usn = usn;
    return fsetxattr(fd, CFX_STATE, s, sizeof *s, 0);
}

/* A Windows path as a Linux path (malloc'd UTF-8; '\' becomes '/', and repeated or trailing
 * separators go), or NULL. */
static inline char *cf_path(const uint16_t *w)
{
    if (!w) return NULL;
    size_t n = 0;
    while (w[n]) n++;
    char *s = malloc(n * 3 + 1), *o = s;
    if (!s) return NULL;
    for (size_t i = 0; i < n; i++) {
        uint32_t c = w[i];
        if (c >= 0xD800 && c < 0xDC00 && i + 1 < n && w[i + 1] >= 0xDC00 && w[i + 1] < 0xE000)
            c = 0x10000 + ((c - 0xD800) << 10) + (w[++i] - 0xDC00);
        if (c == '\\') c = '/';
        if (c == '/' && o > s && o[-1] == '/') continue;
        if (c < 0x80) *o++ = (char)c;
        else if (c < 0x800) { *o++ = 0xC0 | (c >> 6); *o++ = 0x80 | (c & 0x3F); }
        else if (c < 0x10000) { *o++ = 0xE0 | (c >> 12); *o++ = 0x80 | ((c >> 6) & 0x3F); *o++ = 0x80 | (c & 0x3F); }
        else { *o++ = 0xF0 | (c >> 18); *o++ = 0x80 | ((c >> 12) & 0x3F); *o++ = 0x80 | ((c >> 6) & 0x3F); *o++ = 0x80 | (c & 0x3F); }
    }
    if (o > s + 1 && o[-1] == '/') o--;
    *o = 0;
    return s;
}

/* The Win32 error code of an errno; path is what failed (to tell a missing file from a missing
 * folder on its way). */
static inline uint32_t cf_win32_error(int err, const char *path)
{
    switch (err) {
    case ENOENT: {
        const char *slash = path ? strrchr(path, '/') : NULL;
        if (slash && slash != path) {
            char *dir = strndup(path, slash - path);
            int missing = dir && access(dir, F_OK) != 0;
            free(dir);
            if (missing) return 3; /* ERROR_PATH_NOT_FOUND */
        }
        return 2; /* ERROR_FILE_NOT_FOUND */
    }
    case ENOTDIR: return 3;
    case EACCES: case EPERM: return 5; /* ERROR_ACCESS_DENIED */
    case EEXIST: return 183;           /* ERROR_ALREADY_EXISTS */
    case ENOTEMPTY: return 145;        /* ERROR_DIR_NOT_EMPTY */
    case EBADF: return 6;              /* ERROR_INVALID_HANDLE */
    default: return 31;                /* ERROR_GEN_FAILURE */
    }
}

#endif

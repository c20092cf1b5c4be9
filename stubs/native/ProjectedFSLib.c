/*
 * Stand-in for ProjectedFSLib.dll (Windows Projected File System), built as libProjectedFSLib.so.
 *
 * The provider's side: the Prj* calls the client makes, with the Windows layouts (UTF-16 paths,
 * backslashes accepted). State is kept on the real files under the virtualization root, in the
 * extended attribute "user.prjfs" of each item: placeholder or hydrated placeholder, tombstone
 * (a hidden empty file standing for a deleted item), the virtualization root and its instance id,
 * the placeholder's version info and attributes. An item without the attribute is full. A
 * placeholder file is a sparse file of its projected size until it is hydrated.
 *
 * The operating system's side: the OsApp_* calls act as an application would (list a folder;
 * open, read, write, close, delete a file or folder; rename or move it in or out of the root) and
 * call the callbacks that PrjStartVirtualizing registered: placeholder info for an item that is
 * not on disk yet, directory enumeration for a placeholder folder (merged with what is on disk,
 * tombstones hidden), file data on the first read or write of a placeholder, and the notifications
 * of the registered mapping. A failed pre-operation notification fails the operation; the result
 * of a post-operation notification is not used. Callbacks run on the calling thread.
 */
#define _GNU_SOURCE
#include <ctype.h>
#include <dirent.h>
#include <errno.h>
#include <fcntl.h>
#include <limits.h>
#include <pthread.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>
#include <sys/random.h>
#include <sys/stat.h>
#include <sys/xattr.h>
#include <unistd.h>

typedef int32_t HRESULT;
typedef uint16_t WCHAR;
typedef struct { uint32_t d1; uint16_t d2, d3; uint8_t d4[8]; } GUID;

#define S_OK 0
#define HR(e) ((HRESULT)(0x80070000u | (e)))
#define E_INVALIDARG HR(87)
enum { ERR_NOT_FOUND = 2, ERR_PATH = 3, ERR_DENIED = 5, ERR_HANDLE = 6, ERR_EOF = 38, ERR_EXISTS = 80,
       ERR_BUFFER = 122, ERR_NOT_EMPTY = 145, ERR_ALREADY = 183, ERR_UNAVAILABLE = 369,
       ERR_INVALID_OP = 373, ERR_NOT_REPARSE = 4390, ERR_REPARSE = 4395 };

/* PRJ_FILE_STATE, PRJ_UPDATE_TYPES, PRJ_UPDATE_FAILURE_CAUSES, PRJ_NOTIFICATION */
enum { ST_PLACEHOLDER = 1, ST_HYDRATED = 2, ST_FULL = 8, ST_TOMBSTONE = 0x10 };
enum { UP_DIRTY_DATA = 2, UP_TOMBSTONE = 4, UP_READ_ONLY = 0x20 };
enum { FC_DIRTY_DATA = 2, FC_TOMBSTONE = 4, FC_READ_ONLY = 8 };
enum { N_OPENED = 2, N_CREATED = 4, N_OVERWRITTEN = 8, N_PRE_DELETE = 0x10, N_PRE_RENAME = 0x20,
       N_RENAMED = 0x80, N_CLOSED = 0x200, N_CLOSED_MODIFIED = 0x400, N_CLOSED_DELETED = 0x800,
       N_PRE_CONVERT = 0x1000 };
#define ATTR_READONLY 1
#define ATTR_DIRECTORY 0x10

typedef struct { uint8_t ProviderID[128]; uint8_t ContentID[128]; } VERSION_INFO;
typedef struct {
    uint8_t IsDirectory; int64_t FileSize;
    int64_t CreationTime, LastAccessTime, LastWriteTime, ChangeTime; uint32_t FileAttributes;
} BASIC_INFO;
typedef struct {
    BASIC_INFO FileBasicInfo; uint32_t Ea[2], Security[2], Streams[2];
    VERSION_INFO VersionInfo; uint8_t VariableData[1];
} PLACEHOLDER_INFO;
typedef struct {
    uint32_t Size, Flags; void *NamespaceVirtualizationContext; int32_t CommandId;
    GUID FileId, DataStreamId; const WCHAR *FilePathName; VERSION_INFO *VersionInfo;
    uint32_t TriggeringProcessId; const WCHAR *TriggeringProcessImageFileName; const void *InstanceContext;
} CALLBACK_DATA;
typedef struct {
    HRESULT (*StartEnum)(const CALLBACK_DATA *, const GUID *);
    HRESULT (*EndEnum)(const CALLBACK_DATA *, const GUID *);
    HRESULT (*GetEnum)(const CALLBACK_DATA *, const GUID *, const WCHAR *, void *);
    HRESULT (*GetPlaceholderInfo)(const CALLBACK_DATA *);
    HRESULT (*GetFileData)(const CALLBACK_DATA *, uint64_t, uint32_t);
    HRESULT (*QueryFileName)(const CALLBACK_DATA *);
    HRESULT (*Notify)(const CALLBACK_DATA *, uint8_t, uint32_t, const WCHAR *, uint32_t *);
    void (*Cancel)(const CALLBACK_DATA *);
} CALLBACKS;
typedef struct { uint32_t Mask; const WCHAR *Root; } NOTIFICATION_MAPPING;
typedef struct {
    uint32_t Flags, PoolThreadCount, ConcurrentThreadCount;
    NOTIFICATION_MAPPING *Mappings; uint32_t MappingsCount;
} START_OPTIONS;

/* What "user.prjfs" holds. */
typedef struct { uint32_t State, Attributes, IsRoot; GUID InstanceId; VERSION_INFO Version; } Meta;
#define META "user.prjfs"

typedef struct Transfer { GUID Stream; int Fd; uint64_t Written; struct Transfer *Next; } Transfer;
typedef struct { char Root[PATH_MAX]; uint32_t Mask; } Mapping;
typedef struct Instance {
    char Root[PATH_MAX]; CALLBACKS Cb; const void *Context; int Active; int Command;
    Mapping *Maps; int MapCount; Transfer *Transfers; struct Instance *Next;
} Instance;

typedef struct { char Name[NAME_MAX + 1]; int IsDir; } Entry;
typedef struct { Entry *Items; int Count, Cap, Limit; } Entries;

typedef struct { int Used; Instance *In; char Rel[PATH_MAX]; char Full[PATH_MAX]; int IsDir, Modified, Deleted; } Handle;
#define MAX_HANDLES 256

static pthread_mutex_t gLock = PTHREAD_MUTEX_INITIALIZER;
static Instance *gInstances;
static Handle gHandles[MAX_HANDLES];

/* ---- strings and paths ---- */

/* UTF-16 to UTF-8; backslashes become slashes, as Windows reads either. */
static char *Narrow(const WCHAR *w, char *out, size_t n)
{
    size_t o = 0;
    for (; w && *w && o + 4 < n; w++) {
        uint32_t c = *w;
        if (c >= 0xD800 && c < 0xDC00 && w[1] >= 0xDC00 && w[1] < 0xE000) { c = 0x10000 + ((c - 0xD800) << 10) + (w[1] - 0xDC00); w++; }
        if (c == '\\') c = '/';
        if (c < 0x80) out[o++] = (char)c;
        else if (c < 0x800) { out[o++] = 0xC0 | (c >> 6); out[o++] = 0x80 | (c & 0x3F); }
        else if (c < 0x10000) { out[o++] = 0xE0 | (c >> 12); out[o++] = 0x80 | ((c >> 6) & 0x3F); out[o++] = 0x80 | (c & 0x3F); }
        else { out[o++] = 0xF0 | (c >> 18); out[o++] = 0x80 | ((c >> 12) & 0x3F); out[o++] = 0x80 | ((c >> 6) & 0x3F); out[o++] = 0x80 | (c & 0x3F); }
    }
    out[o] = 0;
    while (o > 1 && out[o - 1] == '/') out[--o] = 0;
    return out;
}

/* UTF-8 to UTF-16, with the Windows separator. */
static WCHAR *Widen(const char *s, WCHAR *out, size_t n)
{
    const unsigned char *p = (const unsigned char *)s;
    size_t o = 0;
    while (*p && o + 2 < n) {
        uint32_t c = *p++;
        if (c >= 0xF0) { c = ((c & 7) << 18) | ((p[0] & 0x3F) << 12) | ((p[1] & 0x3F) << 6) | (p[2] & 0x3F); p += 3; }
        else if (c >= 0xE0) { c = ((c & 0xF) << 12) | ((p[0] & 0x3F) << 6) | (p[1] & 0x3F); p += 2; }
        else if (c >= 0xC0) { c = ((c & 0x1F) << 6) | (p[0] & 0x3F); p += 1; }
        if (c == '/') c = '\\';
        if (c >= 0x10000) { c -= 0x10000; out[o++] = 0xD800 + (c >> 10); out[o++] = 0xDC00 + (c & 0x3FF); }
        else out[o++] = (WCHAR)c;
    }
    out[o] = 0;
    return out;
}

static HRESULT FromErrno(int e)
{
    switch (e) {
    case ENOENT: return HR(ERR_NOT_FOUND);
    case ENOTDIR: return HR(ERR_PATH);
    case EACCES: case EPERM: return HR(ERR_DENIED);
    case EEXIST: return HR(ERR_ALREADY);
    case ENOTEMPTY: return HR(ERR_NOT_EMPTY);
    default: return HR(31);
    }
}

static void Join(char *out, const char *root, const char *rel)
{
    size_t a = strnlen(root, PATH_MAX - 8), b = strnlen(rel, PATH_MAX - 2 - a);
    memcpy(out, root, a);
    if (b) out[a++] = '/';
    memcpy(out + a, rel, b);
    out[a + b] = 0;
}

static void Parent(const char *rel, char *out)
{
    const char *s = strrchr(rel, '/');
    snprintf(out, PATH_MAX, "%.*s", s ? (int)(s - rel) : 0, rel);
}

static void NewGuid(GUID *g)
{
    if (getrandom(g, sizeof *g, 0) != sizeof *g) memset(g, 0, sizeof *g);
}

/* ---- state on the files ---- */

static int GetMeta(const char *path, Meta *m)
{
    memset(m, 0, sizeof *m);
    return lgetxattr(path, META, m, sizeof *m) == (ssize_t)sizeof *m;
}

static int SetMeta(const char *path, const Meta *m)
{
    return lsetxattr(path, META, m, sizeof *m, 0);
}

/* 0 when missing, else the item's PRJ_FILE_STATE. */
static uint32_t DiskState(const char *path, Meta *m, struct stat *st)
{
    struct stat s;
    if (lstat(path, st ? st : &s) != 0) return 0;
    return GetMeta(path, m) ? m->State : ST_FULL;
}

static int MakeTombstone(const char *path)
{
    Meta m = { .State = ST_TOMBSTONE };
    int fd = open(path, O_CREAT | O_EXCL | O_WRONLY, 0600);
    if (fd < 0) return -1;
    close(fd);
    return SetMeta(path, &m);
}

/* Removes the tombstones in a folder (they are hidden; they do not keep it from being empty). */
static void ClearTombstones(const char *dir)
{
    DIR *d = opendir(dir);
    struct dirent *e;
    char p[PATH_MAX];
    Meta m;
    if (!d) return;
    while ((e = readdir(d))) {
        if (!strcmp(e->d_name, ".") || !strcmp(e->d_name, "..")) continue;
        snprintf(p, sizeof p, "%s/%s", dir, e->d_name);
        if (GetMeta(p, &m) && m.State == ST_TOMBSTONE) unlink(p);
    }
    closedir(d);
}

/* An item that left the root: tombstones inside it are dropped, the rest becomes plain full. */
static void Strip(const char *path)
{
    struct stat st;
    Meta m;
    if (GetMeta(path, &m) && m.State == ST_TOMBSTONE) { unlink(path); return; }
    lremovexattr(path, META);
    if (lstat(path, &st) == 0 && S_ISDIR(st.st_mode)) {
        DIR *d = opendir(path);
        struct dirent *e;
        char p[PATH_MAX];
        while (d && (e = readdir(d)))
            if (strcmp(e->d_name, ".") && strcmp(e->d_name, "..")) { snprintf(p, sizeof p, "%s/%s", path, e->d_name); Strip(p); }
        if (d) closedir(d);
    }
}

/* The update flags against the item's state: the failure causes that forbid the change. */
static uint32_t Forbidden(uint32_t state, const Meta *m, const struct stat *st, uint32_t flags)
{
    uint32_t c = 0;
    int ro = state == ST_FULL ? !(st->st_mode & S_IWUSR) : (m->Attributes & ATTR_READONLY) != 0;
    if (state == ST_TOMBSTONE && !(flags & UP_TOMBSTONE)) c |= FC_TOMBSTONE;
    if (state == ST_FULL && !(flags & UP_DIRTY_DATA)) c |= FC_DIRTY_DATA;
    if (state != ST_TOMBSTONE && ro && !(flags & UP_READ_ONLY)) c |= FC_READ_ONLY;
    return c;
}

/* Creates the item as a placeholder (a sparse file of the projected size, or a folder). */
static HRESULT WritePlaceholder(const char *path, const PLACEHOLDER_INFO *info)
{
    Meta m = { .State = ST_PLACEHOLDER, .Attributes = info->FileBasicInfo.FileAttributes };
    m.Version = info->VersionInfo;
    if (info->FileBasicInfo.IsDirectory) {
        if (mkdir(path, 0700) != 0) return FromErrno(errno);
    } else {
        int fd = open(path, O_CREAT | O_EXCL | O_WRONLY, 0600);
        if (fd < 0) return FromErrno(errno);
        int r = ftruncate(fd, info->FileBasicInfo.FileSize);
        close(fd);
        if (r != 0) return FromErrno(errno);
    }
    if (info->FileBasicInfo.LastWriteTime > 0) {
        struct timespec t[2];
        int64_t ticks = info->FileBasicInfo.LastWriteTime - 116444736000000000LL;
        t[0].tv_sec = t[1].tv_sec = ticks / 10000000;
        t[0].tv_nsec = t[1].tv_nsec = (ticks % 10000000) * 100;
        utimensat(AT_FDCWD, path, t, AT_SYMLINK_NOFOLLOW);
    }
    return SetMeta(path, &m) == 0 ? S_OK : FromErrno(errno);
}

static Instance *FromContext(void *ctx)
{
    Instance *in = ctx;
    return in && in->Active ? in : NULL;
}

/* The running instance whose root holds the path, and the path relative to it. */
static Instance *Owner(const char *full, const char **rel)
{
    Instance *in;
    pthread_mutex_lock(&gLock);
    for (in = gInstances; in; in = in->Next) {
        size_t n = strlen(in->Root);
        if (in->Active && strncmp(full, in->Root, n) == 0 && (full[n] == 0 || full[n] == '/')) {
            *rel = full[n] ? full + n + 1 : full + n;
            break;
        }
    }
    pthread_mutex_unlock(&gLock);
    return in;
}

/* ---- the provider's calls ---- */

HRESULT PrjMarkDirectoryAsPlaceholder(const WCHAR *rootPathName, const WCHAR *targetPathName,
                                      const VERSION_INFO *versionInfo, const GUID *virtualizationInstanceID)
{
    char root[PATH_MAX], target[PATH_MAX];
    struct stat st;
    Meta m;
    Narrow(rootPathName, root, sizeof root);
    Narrow(targetPathName && *targetPathName ? targetPathName : rootPathName, target, sizeof target);
    if (!virtualizationInstanceID) return E_INVALIDARG;
    if (lstat(target, &st) != 0) return FromErrno(errno);
    if (!S_ISDIR(st.st_mode)) return HR(267);
    if (strcmp(root, target) == 0) {
        memset(&m, 0, sizeof m);
        m.State = ST_PLACEHOLDER; m.IsRoot = 1; m.InstanceId = *virtualizationInstanceID;
        if (versionInfo) m.Version = *versionInfo;
        return SetMeta(root, &m) == 0 ? S_OK : FromErrno(errno);
    }
    if (!GetMeta(root, &m) || !m.IsRoot) return HR(ERR_NOT_REPARSE);
    if (strncmp(target, root, strlen(root)) != 0 || target[strlen(root)] != '/') return E_INVALIDARG;
    if (GetMeta(target, &m)) return HR(ERR_REPARSE);
    m.State = ST_PLACEHOLDER;
    if (versionInfo) m.Version = *versionInfo;
    return SetMeta(target, &m) == 0 ? S_OK : FromErrno(errno);
}

HRESULT PrjStartVirtualizing(const WCHAR *virtualizationRootPath, const CALLBACKS *callbacks,
                             const void *instanceContext, const START_OPTIONS *options, void **context)
{
    char root[PATH_MAX];
    const char *rel;
    Meta m;
    Narrow(virtualizationRootPath, root, sizeof root);
    if (!callbacks || !context || !callbacks->StartEnum || !callbacks->EndEnum || !callbacks->GetEnum
        || !callbacks->GetPlaceholderInfo || !callbacks->GetFileData) return E_INVALIDARG;
    if (!GetMeta(root, &m) || !m.IsRoot) return HR(ERR_NOT_REPARSE);
    if (Owner(root, &rel)) return HR(ERR_ALREADY);
    Instance *in = calloc(1, sizeof *in);
    snprintf(in->Root, sizeof in->Root, "%s", root);
    in->Cb = *callbacks;
    in->Context = instanceContext;
    in->MapCount = options ? (int)options->MappingsCount : 0;
    in->Maps = calloc(in->MapCount + 1, sizeof *in->Maps);
    for (int i = 0; i < in->MapCount; i++) {
        Narrow(options->Mappings[i].Root, in->Maps[i].Root, sizeof in->Maps[i].Root);
        in->Maps[i].Mask = options->Mappings[i].Mask;
    }
    in->Active = 1;
    pthread_mutex_lock(&gLock);
    in->Next = gInstances;
    gInstances = in;
    pthread_mutex_unlock(&gLock);
    *context = in;
    return S_OK;
}

/* The instance stays in the list (a late call on its context finds it stopped). */
void PrjStopVirtualizing(void *context)
{
    Instance *in = context;
    if (in) in->Active = 0;
}

HRESULT PrjWritePlaceholderInfo(void *context, const WCHAR *destinationFileName,
                                const PLACEHOLDER_INFO *placeholderInfo, uint32_t placeholderInfoSize)
{
    Instance *in = FromContext(context);
    char rel[PATH_MAX], full[PATH_MAX], parent[PATH_MAX];
    Meta m;
    struct stat st;
    if (!in || !placeholderInfo || placeholderInfoSize < sizeof(PLACEHOLDER_INFO)) return E_INVALIDARG;
    Narrow(destinationFileName, rel, sizeof rel);
    Join(full, in->Root, rel);
    Parent(full, parent);
    if (lstat(parent, &st) != 0 || !S_ISDIR(st.st_mode)) return HR(ERR_PATH);
    uint32_t state = DiskState(full, &m, NULL);
    if (state == ST_TOMBSTONE) unlink(full);
    else if (state) return HR(ERR_EXISTS);
    return WritePlaceholder(full, placeholderInfo);
}

HRESULT PrjUpdateFileIfNeeded(void *context, const WCHAR *destinationFileName, const PLACEHOLDER_INFO *placeholderInfo,
                              uint32_t placeholderInfoSize, uint32_t updateFlags, uint32_t *failureReason)
{
    Instance *in = FromContext(context);
    char rel[PATH_MAX], full[PATH_MAX];
    Meta m;
    struct stat st;
    if (failureReason) *failureReason = 0;
    if (!in || !placeholderInfo || placeholderInfoSize < sizeof(PLACEHOLDER_INFO)) return E_INVALIDARG;
    Narrow(destinationFileName, rel, sizeof rel);
    Join(full, in->Root, rel);
    uint32_t state = DiskState(full, &m, &st);
    if (!state) return HR(ERR_NOT_FOUND); /* a virtual item: nothing cached to update */
    uint32_t causes = Forbidden(state, &m, &st, updateFlags);
    if (causes) {
        if (failureReason) *failureReason = causes;
        return HR(ERR_INVALID_OP);
    }
    if (state != ST_FULL && state != ST_TOMBSTONE
        && memcmp(&m.Version, &placeholderInfo->VersionInfo, sizeof m.Version) == 0) return S_OK;
    if (S_ISDIR(st.st_mode)) {
        if (state == ST_FULL) memset(&m, 0, sizeof m);
        m.State = ST_PLACEHOLDER;
        m.Attributes = placeholderInfo->FileBasicInfo.FileAttributes;
        m.Version = placeholderInfo->VersionInfo;
        return SetMeta(full, &m) == 0 ? S_OK : FromErrno(errno);
    }
    /* A file (or tombstone) is replaced by a fresh placeholder with the new info. */
    if (unlink(full) != 0) return FromErrno(errno);
    return WritePlaceholder(full, placeholderInfo);
}

HRESULT PrjDeleteFile(void *context, const WCHAR *destinationFileName, uint32_t updateFlags, uint32_t *failureReason)
{
    Instance *in = FromContext(context);
    char rel[PATH_MAX], full[PATH_MAX];
    Meta m;
    struct stat st;
    if (failureReason) *failureReason = 0;
    if (!in) return E_INVALIDARG;
    Narrow(destinationFileName, rel, sizeof rel);
    Join(full, in->Root, rel);
    uint32_t state = DiskState(full, &m, &st);
    if (!state) return HR(ERR_NOT_FOUND);
    if (!*rel) return E_INVALIDARG;
    uint32_t causes = Forbidden(state, &m, &st, updateFlags);
    if (causes) {
        if (failureReason) *failureReason = causes;
        return HR(ERR_INVALID_OP);
    }
    if (S_ISDIR(st.st_mode)) {
        ClearTombstones(full);
        return rmdir(full) == 0 ? S_OK : FromErrno(errno);
    }
    return unlink(full) == 0 ? S_OK : FromErrno(errno);
}

HRESULT PrjWriteFileData(void *context, const GUID *dataStreamId, const void *buffer, uint64_t byteOffset, uint32_t length)
{
    Instance *in = FromContext(context);
    Transfer *t;
    if (!in || !dataStreamId || (!buffer && length)) return E_INVALIDARG;
    pthread_mutex_lock(&gLock);
    for (t = in->Transfers; t && memcmp(&t->Stream, dataStreamId, sizeof(GUID)); t = t->Next) ;
    pthread_mutex_unlock(&gLock);
    if (!t) return E_INVALIDARG;
    for (uint32_t done = 0; done < length; ) {
        ssize_t n = pwrite(t->Fd, (const char *)buffer + done, length - done, byteOffset + done);
        if (n <= 0) return FromErrno(errno);
        done += n;
    }
    __sync_fetch_and_add(&t->Written, length);
    return S_OK;
}

HRESULT PrjGetOnDiskFileState(const WCHAR *destinationFileName, uint32_t *fileState)
{
    char path[PATH_MAX];
    Meta m;
    if (!fileState) return E_INVALIDARG;
    *fileState = DiskState(Narrow(destinationFileName, path, sizeof path), &m, NULL);
    return *fileState ? S_OK : HR(ERR_NOT_FOUND);
}

void *PrjAllocateAlignedBuffer(void *context, size_t size)
{
    void *p = NULL;
    return posix_memalign(&p, 4096, size ? size : 1) == 0 ? p : NULL;
}

void PrjFreeAlignedBuffer(void *buffer)
{
    free(buffer);
}

HRESULT PrjFillDirEntryBuffer(const WCHAR *fileName, const BASIC_INFO *fileBasicInfo, void *dirEntryBufferHandle)
{
    Entries *b = dirEntryBufferHandle;
    if (!fileName || !fileBasicInfo || !b) return E_INVALIDARG;
    if (b->Count >= b->Limit) return HR(ERR_BUFFER);
    if (b->Count == b->Cap) b->Items = realloc(b->Items, (b->Cap = b->Cap * 2 + 16) * sizeof(Entry));
    Narrow(fileName, b->Items[b->Count].Name, sizeof b->Items[0].Name);
    b->Items[b->Count++].IsDir = fileBasicInfo->IsDirectory != 0;
    return S_OK;
}

static int Match(const char *n, const char *p)
{
    if (!*p) return !*n;
    if (*p == '*') return Match(n, p + 1) || (*n && Match(n + 1, p));
    if (!*n) return 0;
    return (*p == '?' || tolower((unsigned char)*p) == tolower((unsigned char)*n)) && Match(n + 1, p + 1);
}

uint8_t PrjFileNameMatch(const WCHAR *fileNameToCheck, const WCHAR *pattern)
{
    char n[PATH_MAX], p[PATH_MAX];
    return Match(Narrow(fileNameToCheck, n, sizeof n), Narrow(pattern, p, sizeof p));
}

/* ---- calling the provider ---- */

typedef struct { CALLBACK_DATA D; WCHAR Path[PATH_MAX]; WCHAR Image[PATH_MAX]; } Call;

static void Prepare(Instance *in, const char *rel, Call *c)
{
    char image[PATH_MAX];
    ssize_t n = readlink("/proc/self/exe", image, sizeof image - 1);
    image[n > 0 ? n : 0] = 0;
    memset(&c->D, 0, sizeof c->D);
    c->D.Size = sizeof c->D;
    c->D.NamespaceVirtualizationContext = in;
    c->D.CommandId = __sync_add_and_fetch(&in->Command, 1);
    c->D.FilePathName = Widen(rel, c->Path, PATH_MAX);
    c->D.TriggeringProcessId = (uint32_t)getpid();
    c->D.TriggeringProcessImageFileName = Widen(image, c->Image, PATH_MAX);
    c->D.InstanceContext = in->Context;
}

/* Sends a notification when the mapping that covers the path asks for it. */
static HRESULT Notify(Instance *in, const char *rel, int isDir, uint32_t what, const char *dest)
{
    Call c;
    WCHAR d[PATH_MAX];
    uint32_t mask = 0;
    size_t best = 0;
    const char *at = *rel ? rel : (dest ? dest : "");
    if (!in || !in->Active || !in->Cb.Notify) return S_OK;
    for (int i = 0; i < in->MapCount; i++) {
        size_t n = strlen(in->Maps[i].Root);
        if ((n == 0 || (strncmp(at, in->Maps[i].Root, n) == 0 && (at[n] == 0 || at[n] == '/'))) && n + 1 > best) {
            best = n + 1;
            mask = in->Maps[i].Mask;
        }
    }
    if (!(mask & what)) return S_OK;
    Prepare(in, rel, &c);
    uint32_t params = what == N_CLOSED_DELETED ? 0 : mask;
    return in->Cb.Notify(&c.D, (uint8_t)isDir, what, dest ? Widen(dest, d, PATH_MAX) : NULL, &params);
}

/*
 * Brings every part of a path under the root onto disk, asking the provider for the placeholder
 * of an item that a placeholder folder does not hold yet. A tombstone or a full folder ends the
 * walk with "not found".
 */
static HRESULT Materialize(Instance *in, const char *rel)
{
    char part[PATH_MAX], full[PATH_MAX];
    Meta m;
    struct stat st;
    size_t len = strlen(rel);
    for (size_t i = 0; i <= len; i++) {
        if (i < len && rel[i] != '/') continue;
        HRESULT missing = HR(i == len ? ERR_NOT_FOUND : ERR_PATH);
        snprintf(part, sizeof part, "%.*s", (int)i, rel);
        Join(full, in->Root, part);
        uint32_t state = DiskState(full, &m, &st);
        if (state == ST_TOMBSTONE) return missing;
        if (!state) {
            char parent[PATH_MAX], pfull[PATH_MAX];
            Meta pm;
            Parent(part, parent);
            Join(pfull, in->Root, parent);
            if (!in->Active || DiskState(pfull, &pm, NULL) != ST_PLACEHOLDER) return missing;
            Call c;
            Prepare(in, part, &c);
            HRESULT hr = in->Cb.GetPlaceholderInfo(&c.D);
            if (hr < 0) return hr == HR(ERR_NOT_FOUND) ? missing : hr;
            if (lstat(full, &st) != 0) return missing;
        }
        if (i < len && !S_ISDIR(st.st_mode)) return HR(ERR_PATH);
    }
    return S_OK;
}

/* Fills a placeholder file with the provider's data. */
static HRESULT Hydrate(Instance *in, const char *rel, const char *full)
{
    Meta m;
    struct stat st;
    uint32_t state = DiskState(full, &m, &st);
    if (state != ST_PLACEHOLDER || S_ISDIR(st.st_mode)) return S_OK;
    if (!in || !in->Active) return HR(ERR_UNAVAILABLE);
    if (st.st_size > 0) {
        Transfer t = { .Fd = open(full, O_WRONLY) };
        if (t.Fd < 0) return FromErrno(errno);
        NewGuid(&t.Stream);
        pthread_mutex_lock(&gLock);
        t.Next = in->Transfers;
        in->Transfers = &t;
        pthread_mutex_unlock(&gLock);
        Call c;
        Prepare(in, rel, &c);
        c.D.DataStreamId = t.Stream;
        c.D.VersionInfo = &m.Version;
        HRESULT hr = in->Cb.GetFileData(&c.D, 0, (uint32_t)st.st_size);
        pthread_mutex_lock(&gLock);
        Transfer **p;
        for (p = &in->Transfers; *p != &t; p = &(*p)->Next) ;
        *p = t.Next;
        pthread_mutex_unlock(&gLock);
        close(t.Fd);
        if (hr < 0) return hr;
        if (t.Written < (uint64_t)st.st_size) return HR(ERR_EOF);
    }
    m.State = ST_HYDRATED;
    return SetMeta(full, &m) == 0 ? S_OK : FromErrno(errno);
}

static void Add(Entries *l, const char *name, int isDir)
{
    if (l->Count == l->Cap) l->Items = realloc(l->Items, (l->Cap = l->Cap * 2 + 16) * sizeof(Entry));
    snprintf(l->Items[l->Count].Name, sizeof l->Items[0].Name, "%s", name);
    l->Items[l->Count++].IsDir = isDir;
}

static int Find(const Entries *l, const char *name)
{
    for (int i = 0; i < l->Count; i++)
        if (strcasecmp(l->Items[i].Name, name) == 0) return 1;
    return 0;
}

static int ByName(const void *a, const void *b)
{
    return strcasecmp(((const Entry *)a)->Name, ((const Entry *)b)->Name);
}

/*
 * What a folder shows: the provider's items (for a placeholder folder of a running instance) in
 * the provider's order, merged with the items on disk in name order; tombstones hide items.
 */
static HRESULT Enumerate(Instance *in, const char *rel, const char *full, Entries *out)
{
    Entries disk = {0}, hidden = {0}, prov = {0};
    Meta m;
    struct stat st;
    HRESULT hr = S_OK;
    DIR *d = opendir(full);
    struct dirent *e;
    char p[PATH_MAX];
    if (!d) return FromErrno(errno);
    while ((e = readdir(d))) {
        if (!strcmp(e->d_name, ".") || !strcmp(e->d_name, "..")) continue;
        snprintf(p, sizeof p, "%s/%s", full, e->d_name);
        uint32_t state = DiskState(p, &m, &st);
        if (state == ST_TOMBSTONE) Add(&hidden, e->d_name, 0);
        else if (state) Add(&disk, e->d_name, S_ISDIR(st.st_mode));
    }
    closedir(d);
    qsort(disk.Items, disk.Count, sizeof(Entry), ByName);
    if (in && in->Active && DiskState(full, &m, NULL) == ST_PLACEHOLDER) {
        Call c;
        GUID id;
        WCHAR star[2] = { '*', 0 };
        NewGuid(&id);
        Prepare(in, rel, &c);
        hr = in->Cb.StartEnum(&c.D, &id);
        for (int first = 1; hr >= 0; first = 0) {
            Entries batch = { .Limit = 16 };
            c.D.Flags = first ? 1 : 0; /* PRJ_CB_DATA_FLAG_ENUM_RESTART_SCAN */
            hr = in->Cb.GetEnum(&c.D, &id, star, &batch);
            for (int i = 0; hr >= 0 && i < batch.Count; i++)
                if (!Find(&hidden, batch.Items[i].Name) && !Find(&disk, batch.Items[i].Name))
                    Add(&prov, batch.Items[i].Name, batch.Items[i].IsDir);
            free(batch.Items);
            if (batch.Count == 0) break;
        }
        if (hr >= 0) hr = in->Cb.EndEnum(&c.D, &id);
        else in->Cb.EndEnum(&c.D, &id);
    }
    for (int i = 0, j = 0; hr >= 0 && (i < prov.Count || j < disk.Count); ) {
        if (j == disk.Count || (i < prov.Count && strcasecmp(prov.Items[i].Name, disk.Items[j].Name) <= 0))
            Add(out, prov.Items[i].Name, prov.Items[i].IsDir), i++;
        else
            Add(out, disk.Items[j].Name, disk.Items[j].IsDir), j++;
    }
    free(disk.Items); free(hidden.Items); free(prov.Items);
    return hr;
}

/*
 * Everything under an item onto disk and hydrated, as before it leaves the root; each file is
 * opened for it, as a copy would read it.
 */
HRESULT OsApp_Open(const WCHAR *path, uint32_t disposition, uint8_t directory, int64_t *handle);
HRESULT OsApp_Close(int64_t handle);

static HRESULT Expand(Instance *in, const char *rel, const char *full)
{
    struct stat st;
    Entries l = {0};
    HRESULT hr = S_OK;
    char crel[PATH_MAX], cfull[PATH_MAX];
    WCHAR w[PATH_MAX];
    int64_t h;
    if (lstat(full, &st) != 0) return FromErrno(errno);
    if (!S_ISDIR(st.st_mode)) {
        hr = OsApp_Open(Widen(full, w, PATH_MAX), 3, 0, &h);
        if (hr < 0) return hr;
        hr = Hydrate(in, rel, full);
        OsApp_Close(h);
        return hr;
    }
    hr = Enumerate(in, rel, full, &l);
    for (int i = 0; hr >= 0 && i < l.Count; i++) {
        snprintf(crel, sizeof crel, "%s%s%s", rel, *rel ? "/" : "", l.Items[i].Name);
        Join(cfull, in->Root, crel);
        hr = Materialize(in, crel);
        if (hr >= 0) hr = Expand(in, crel, cfull);
    }
    free(l.Items);
    return hr;
}

/* ---- the application's calls ---- */

static Handle *Get(int64_t h)
{
    return h > 0 && h <= MAX_HANDLES && gHandles[h - 1].Used ? &gHandles[h - 1] : NULL;
}

static int64_t Alloc(void)
{
    pthread_mutex_lock(&gLock);
    int i;
    for (i = 0; i < MAX_HANDLES && gHandles[i].Used; i++) ;
    if (i < MAX_HANDLES) { memset(&gHandles[i], 0, sizeof gHandles[i]); gHandles[i].Used = 1; }
    pthread_mutex_unlock(&gLock);
    return i < MAX_HANDLES ? i + 1 : 0;
}

/*
 * CreateFile: disposition 1 CREATE_NEW, 2 CREATE_ALWAYS, 3 OPEN_EXISTING, 4 OPEN_ALWAYS,
 * 5 TRUNCATE_EXISTING; directory non-zero opens or creates a folder.
 */
HRESULT OsApp_Open(const WCHAR *path, uint32_t disposition, uint8_t directory, int64_t *handle)
{
    char full[PATH_MAX], parent[PATH_MAX];
    const char *rel = "";
    Meta m;
    struct stat st;
    HRESULT hr = S_OK;
    if (!path || !handle || disposition < 1 || disposition > 5) return E_INVALIDARG;
    *handle = 0;
    Narrow(path, full, sizeof full);
    Instance *in = Owner(full, &rel);
    if (in) hr = Materialize(in, rel);
    else if (DiskState(full, &m, NULL) == ST_TOMBSTONE || lstat(full, &st) != 0) hr = HR(ERR_NOT_FOUND);
    if (hr < 0 && hr != HR(ERR_NOT_FOUND)) return hr;
    int exists = hr >= 0, isDir = 0;
    uint32_t what = N_OPENED;
    if (exists) {
        if (disposition == 1) return HR(ERR_EXISTS);
        lstat(full, &st);
        isDir = S_ISDIR(st.st_mode);
        if (!isDir && (disposition == 2 || disposition == 5)) {
            if (truncate(full, 0) != 0) return FromErrno(errno);
            lremovexattr(full, META);
            what = N_OVERWRITTEN;
        }
    } else {
        if (disposition == 3 || disposition == 5) return hr;
        Parent(full, parent);
        if (lstat(parent, &st) != 0 || !S_ISDIR(st.st_mode)) return HR(ERR_PATH);
        if (DiskState(full, &m, NULL) == ST_TOMBSTONE) unlink(full);
        isDir = directory != 0;
        int fd = isDir ? mkdir(full, 0700) : open(full, O_CREAT | O_EXCL | O_WRONLY, 0600);
        if (fd < 0) return FromErrno(errno);
        if (!isDir) close(fd);
        what = N_CREATED;
    }
    int64_t h = Alloc();
    if (!h) return HR(4); /* ERROR_TOO_MANY_OPEN_FILES */
    Handle *x = Get(h);
    x->In = in; x->IsDir = isDir;
    snprintf(x->Rel, sizeof x->Rel, "%s", rel);
    snprintf(x->Full, sizeof x->Full, "%s", full);
    Notify(in, rel, isDir, what, NULL);
    *handle = h;
    return S_OK;
}

HRESULT OsApp_Read(int64_t handle, uint64_t offset, void *buffer, uint32_t length, uint32_t *bytesRead)
{
    Handle *x = Get(handle);
    if (!x || x->IsDir || !bytesRead) return HR(ERR_HANDLE);
    HRESULT hr = Hydrate(x->In, x->Rel, x->Full);
    if (hr < 0) return hr;
    int fd = open(x->Full, O_RDONLY);
    if (fd < 0) return FromErrno(errno);
    ssize_t n = pread(fd, buffer, length, offset);
    close(fd);
    if (n < 0) return FromErrno(errno);
    *bytesRead = (uint32_t)n;
    return S_OK;
}

HRESULT OsApp_Write(int64_t handle, uint64_t offset, const void *buffer, uint32_t length)
{
    Handle *x = Get(handle);
    Meta m;
    if (!x || x->IsDir) return HR(ERR_HANDLE);
    uint32_t state = DiskState(x->Full, &m, NULL);
    if (state == ST_PLACEHOLDER || state == ST_HYDRATED) {
        HRESULT hr = Hydrate(x->In, x->Rel, x->Full);
        if (hr >= 0) hr = Notify(x->In, x->Rel, 0, N_PRE_CONVERT, NULL);
        if (hr < 0) return hr;
        lremovexattr(x->Full, META);
    }
    int fd = open(x->Full, O_WRONLY);
    if (fd < 0) return FromErrno(errno);
    ssize_t n = pwrite(fd, buffer, length, offset);
    close(fd);
    if (n != (ssize_t)length) return FromErrno(errno);
    x->Modified = 1;
    return S_OK;
}

HRESULT OsApp_Close(int64_t handle)
{
    Handle *x = Get(handle);
    if (!x) return HR(ERR_HANDLE);
    uint32_t what = x->Modified ? N_CLOSED_MODIFIED : N_CLOSED;
    if (x->Deleted) {
        if (x->IsDir) ClearTombstones(x->Full);
        if ((x->IsDir ? rmdir(x->Full) : unlink(x->Full)) == 0) {
            if (x->In) MakeTombstone(x->Full);
            what = N_CLOSED_DELETED;
        }
    }
    Notify(x->In, x->Rel, x->IsDir, what, NULL);
    pthread_mutex_lock(&gLock);
    x->Used = 0;
    pthread_mutex_unlock(&gLock);
    return S_OK;
}

/* DeleteFile / RemoveDirectory: the item goes when its handle closes, leaving a tombstone. */
HRESULT OsApp_Delete(const WCHAR *path)
{
    int64_t h;
    HRESULT hr = OsApp_Open(path, 3, 0, &h);
    if (hr < 0) return hr;
    Handle *x = Get(h);
    if (x->IsDir) {
        Entries l = {0};
        hr = Enumerate(x->In, x->Rel, x->Full, &l);
        if (hr >= 0 && l.Count) hr = HR(ERR_NOT_EMPTY);
        free(l.Items);
    }
    if (hr >= 0) hr = Notify(x->In, x->Rel, x->IsDir, N_PRE_DELETE, NULL);
    if (hr >= 0) x->Deleted = 1;
    OsApp_Close(h);
    return hr;
}

/*
 * MoveFile: a rename under the root, or a move into it from outside ("" for the source) or out
 * of it ("" for the destination); an existing destination is refused.
 */
HRESULT OsApp_Move(const WCHAR *source, const WCHAR *destination)
{
    char src[PATH_MAX], dst[PATH_MAX], parent[PATH_MAX];
    const char *srel = "", *drel = "";
    Meta m;
    struct stat st;
    int64_t h = 0;
    HRESULT hr = S_OK;
    if (!source || !destination) return E_INVALIDARG;
    Narrow(source, src, sizeof src);
    Narrow(destination, dst, sizeof dst);
    Instance *sin = Owner(src, &srel), *din = Owner(dst, &drel);
    if (sin && din && sin != din) return HR(17); /* ERROR_NOT_SAME_DEVICE */
    Instance *in = sin ? sin : din;
    if (sin) {
        hr = OsApp_Open(source, 3, 0, &h);
        if (hr < 0) return hr;
    } else if (lstat(src, &st) != 0) return FromErrno(errno);
    Handle *x = Get(h);
    int isDir = x ? x->IsDir : S_ISDIR(st.st_mode);
    hr = Notify(in, srel, isDir, N_PRE_RENAME, drel);
    if (hr >= 0 && din) {
        Parent(drel, parent);
        hr = Materialize(din, parent);
        if (hr >= 0 && Materialize(din, drel) >= 0) hr = HR(ERR_ALREADY);
    } else if (hr >= 0 && lstat(dst, &st) == 0) hr = HR(ERR_ALREADY);
    if (hr >= 0 && sin && !din) hr = Expand(sin, srel, src);
    if (hr >= 0 && DiskState(dst, &m, NULL) == ST_TOMBSTONE) unlink(dst);
    if (hr >= 0 && rename(src, dst) != 0) hr = FromErrno(errno);
    if (hr >= 0) {
        if (sin) MakeTombstone(src);
        if (!din) Strip(dst);
        Notify(in, srel, isDir, N_RENAMED, drel);
    }
    if (x) {
        if (hr >= 0 && !din) { x->In = NULL; x->Rel[0] = 0; }
        else if (hr >= 0) { snprintf(x->Rel, sizeof x->Rel, "%s", drel); snprintf(x->Full, sizeof x->Full, "%s", dst); }
        OsApp_Close(h);
    }
    return hr;
}

/* FindFirstFile/FindNextFile over a folder: "name\n" per item, folders as "name\\\n". */
HRESULT OsApp_ListFolder(const WCHAR *path, WCHAR *buffer, uint32_t capacity)
{
    int64_t h;
    Entries l = {0};
    HRESULT hr = OsApp_Open(path, 3, 1, &h);
    if (hr < 0) return hr;
    Handle *x = Get(h);
    hr = x->IsDir ? Enumerate(x->In, x->Rel, x->Full, &l) : HR(267);
    size_t used = 0;
    for (int i = 0; hr >= 0 && i < l.Count; i++) {
        char line[NAME_MAX + 4];
        WCHAR w[NAME_MAX + 4];
        snprintf(line, sizeof line, "%s%s\n", l.Items[i].Name, l.Items[i].IsDir ? "\\" : "");
        Widen(line, w, NAME_MAX + 4);
        size_t n = 0;
        while (w[n]) n++;
        if (used + n + 1 > capacity) hr = HR(ERR_BUFFER);
        else { memcpy(buffer + used, w, n * sizeof(WCHAR)); used += n; }
    }
    if (hr >= 0 && capacity) buffer[used] = 0;
    free(l.Items);
    OsApp_Close(h);
    return hr;
}

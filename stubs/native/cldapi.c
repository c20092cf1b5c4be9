/* Stand-in for cldapi.dll, the Windows Cloud Filter API (libcldapi.so; the client imports it as
 * "cldapi.dll" and "CldApi.dll", mapped in the program's config). Sync roots are registered and
 * connected in this process; placeholders are real files and folders under the root whose
 * identity, pin and in-sync state live in extended attributes (cfstate.h). It also plays the
 * operating system's part: CfStandInOpenFile and CfStandInListFolder do what an application's
 * open or folder listing does, calling the FETCH_DATA or FETCH_PLACEHOLDERS callback that the
 * provider connected, and CfExecute takes the provider's answers. Native layouts of cfapi.h for
 * 64-bit processes. */
#define _GNU_SOURCE
#include <fcntl.h>
#include <pthread.h>
#include <stddef.h>
#include <stdio.h>
#include <sys/stat.h>
#include <time.h>
#include "cfstate.h"

typedef int32_t HRESULT;
#define S_OK 0
#define E_INVALIDARG ((HRESULT)0x80070057)
#define HR_WIN32(e) ((HRESULT)(0x80070000u | (e)))
#define ERROR_INVALID_HANDLE 6
#define ERROR_ALREADY_EXISTS 183
#define ERROR_MORE_DATA 234
#define ERROR_NOT_A_CLOUD_FILE 376
#define ERROR_CLOUD_FILE_NOT_IN_SYNC 377
#define ERROR_CLOUD_FILE_ALREADY_CONNECTED 378
#define ERROR_CLOUD_FILE_INVALID_REQUEST 380
#define ERROR_CLOUD_FILE_NOT_UNDER_SYNC_ROOT 390
#define STATUS_UNSUCCESSFUL ((int32_t)0xC0000001)
#define STATUS_ACCESS_DENIED ((int32_t)0xC0000022)
#define STATUS_OBJECT_NAME_NOT_FOUND ((int32_t)0xC0000034)
#define STATUS_OBJECT_PATH_NOT_FOUND ((int32_t)0xC000003A)
#define STATUS_IO_TIMEOUT ((int32_t)0xC00000B5)
#define STATUS_NOT_SUPPORTED ((int32_t)0xC00000BB)
#define STATUS_CLOUD_FILE_PROVIDER_NOT_RUNNING ((int32_t)0xC000CF03)

enum { CF_CALLBACK_TYPE_FETCH_DATA = 0, CF_CALLBACK_TYPE_FETCH_PLACEHOLDERS = 3, CF_CALLBACK_TYPE_NONE = -1 };
enum { CF_OPERATION_TYPE_TRANSFER_DATA = 0, CF_OPERATION_TYPE_TRANSFER_PLACEHOLDERS = 4 };
#define CF_CONNECT_FLAG_REQUIRE_PROCESS_INFO 2
#define CF_PLACEHOLDER_CREATE_FLAG_DISABLE_ON_DEMAND_POPULATION 1
#define CF_PLACEHOLDER_CREATE_FLAG_MARK_IN_SYNC 2
#define CF_PLACEHOLDER_CREATE_FLAG_SUPERSEDE 4
#define CF_OPERATION_TRANSFER_PLACEHOLDERS_FLAG_STOP_ON_ERROR 1
#define CF_OPERATION_TRANSFER_PLACEHOLDERS_FLAG_DISABLE_ON_DEMAND_POPULATION 2
#define CF_CREATE_FLAG_STOP_ON_ERROR 1
#define CF_CONVERT_FLAG_MARK_IN_SYNC 1
#define CF_CONVERT_FLAG_DEHYDRATE 2
#define CF_CONVERT_FLAG_ENABLE_ON_DEMAND_POPULATION 4
#define CF_UPDATE_FLAG_VERIFY_IN_SYNC 0x1
#define CF_UPDATE_FLAG_MARK_IN_SYNC 0x2
#define CF_UPDATE_FLAG_DEHYDRATE 0x4
#define CF_UPDATE_FLAG_ENABLE_ON_DEMAND_POPULATION 0x8
#define CF_UPDATE_FLAG_DISABLE_ON_DEMAND_POPULATION 0x10
#define CF_UPDATE_FLAG_REMOVE_FILE_IDENTITY 0x20
#define CF_UPDATE_FLAG_CLEAR_IN_SYNC 0x40

typedef struct {
    uint32_t StructSize;
    const uint16_t *ProviderName, *ProviderVersion;
    const void *SyncRootIdentity;
    uint32_t SyncRootIdentityLength;
    const void *FileIdentity;
    uint32_t FileIdentityLength;
    uint8_t ProviderId[16];
} CF_SYNC_REGISTRATION;

typedef struct {
    uint32_t StructSize;
    uint16_t HydrationPrimary, HydrationModifier, PopulationPrimary, PopulationModifier;
    uint32_t InSync, HardLink;
} CF_SYNC_POLICIES;

typedef struct {
    uint32_t StructSize, ProcessId;
    const uint16_t *ImagePath, *PackageName, *ApplicationId, *CommandLine;
    uint32_t SessionId;
} CF_PROCESS_INFO;

typedef struct {
    uint32_t StructSize;
    int64_t ConnectionKey;
    void *CallbackContext;
    const uint16_t *VolumeGuidName, *VolumeDosName;
    uint32_t VolumeSerialNumber;
    int64_t SyncRootFileId;
    const void *SyncRootIdentity;
    uint32_t SyncRootIdentityLength;
    int64_t FileId, FileSize;
    const void *FileIdentity;
    uint32_t FileIdentityLength;
    const uint16_t *NormalizedPath;
    int64_t TransferKey;
    uint8_t PriorityHint;
    const void *CorrelationVector;
    const CF_PROCESS_INFO *ProcessInfo;
    int64_t RequestKey;
} CF_CALLBACK_INFO;

typedef struct {
    uint32_t ParamSize;
    union {
        struct {
            uint32_t Flags;
            int64_t RequiredFileOffset, RequiredLength, OptionalFileOffset, OptionalLength, LastDehydrationTime;
            uint32_t LastDehydrationReason;
        } FetchData;
        struct {
            uint32_t Flags;
            const uint16_t *Pattern;
        } FetchPlaceholders;
    };
} CF_CALLBACK_PARAMETERS;

typedef void (*CF_CALLBACK)(const CF_CALLBACK_INFO *, const CF_CALLBACK_PARAMETERS *);
typedef struct {
    int32_t Type;
    CF_CALLBACK Callback;
} CF_CALLBACK_REGISTRATION;

typedef struct {
    uint32_t StructSize;
    int32_t Type;
    int64_t ConnectionKey, TransferKey;
    const void *CorrelationVector, *SyncStatus;
    int64_t RequestKey;
} CF_OPERATION_INFO;

typedef struct {
    struct {
        int64_t CreationTime, LastAccessTime, LastWriteTime, ChangeTime;
        uint32_t FileAttributes;
    } BasicInfo;
    int64_t FileSize;
} CF_FS_METADATA;

typedef struct {
    const uint16_t *RelativeFileName;
    CF_FS_METADATA FsMetadata;
    const void *FileIdentity;
    uint32_t FileIdentityLength, Flags;
    HRESULT Result;
    int64_t CreateUsn;
} CF_PLACEHOLDER_CREATE_INFO;

typedef struct {
    uint32_t ParamSize;
    union {
        struct {
            uint32_t Flags;
            int32_t CompletionStatus;
            const void *Buffer;
            int64_t Offset, Length;
        } TransferData;
        struct {
            uint32_t Flags;
            int32_t CompletionStatus;
            int64_t PlaceholderTotalCount;
            CF_PLACEHOLDER_CREATE_INFO *PlaceholderArray;
            uint32_t PlaceholderCount, EntriesProcessed;
        } TransferPlaceholders;
    };
} CF_OPERATION_PARAMETERS;

typedef struct {
    int32_t PinState, InSyncState;
    int64_t FileId, SyncRootFileId;
    uint32_t FileIdentityLength;
    uint8_t FileIdentity[];
} CF_PLACEHOLDER_BASIC_INFO;

struct conn {
    struct conn *next;
    int64_t key;
    char *root;        /* Linux path */
    uint16_t *root_w;  /* as the provider gave it */
    CF_CALLBACK fetch_data, fetch_placeholders;
    void *context;
    uint32_t flags;
};

struct range { int64_t from, to; };

struct transfer {
    struct transfer *next;
    int64_t key, conn, size, entries, total;
    int fd, placeholders, done, nranges;
    char *path;
    struct range *ranges; /* bytes written so far */
    int32_t status;
    uint32_t count;
};

struct handle { struct handle *next; int fd; };

static pthread_mutex_t mu = PTHREAD_MUTEX_INITIALIZER, usn_mu = PTHREAD_MUTEX_INITIALIZER;
static pthread_cond_t cv = PTHREAD_COND_INITIALIZER;
static struct conn *conns;
static struct transfer *transfers;
static struct handle *handles;
static int64_t last_key, last_usn;

static int64_t next_usn(void)
{
    struct timespec ts;
    clock_gettime(CLOCK_REALTIME, &ts);
    int64_t now = ts.tv_sec * 10000000LL + ts.tv_nsec / 100;
    pthread_mutex_lock(&usn_mu);
    last_usn = now > last_usn ? now : last_usn + 1;
    int64_t usn = last_usn;
    pthread_mutex_unlock(&usn_mu);
    return usn;
}

static uint16_t *wide(const char *s, char from, char to)
{
    size_t n = strlen(s), k = 0;
    uint16_t *w = malloc((n + 1) * sizeof *w);
    for (size_t i = 0; w && i < n;) {
        uint8_t c = s[i];
        uint32_t u = c < 0x80 ? c : c < 0xE0 ? c & 0x1F : c < 0xF0 ? c & 0x0F : c & 0x07;
        int more = c < 0x80 ? 0 : c < 0xE0 ? 1 : c < 0xF0 ? 2 : 3;
        for (i++; more-- > 0 && i < n; i++) u = (u << 6) | (s[i] & 0x3F);
        if (u == (uint8_t)from) u = (uint8_t)to;
        if (u >= 0x10000) { u -= 0x10000; w[k++] = 0xD800 + (u >> 10); u = 0xDC00 + (u & 0x3FF); }
        w[k++] = u;
    }
    if (w) w[k] = 0;
    return w;
}

static size_t wlen(const uint16_t *w) { size_t n = 0; while (w && w[n]) n++; return n; }

static struct timespec filetime_to_ts(int64_t ft)
{
    struct timespec ts = { 0, UTIME_OMIT };
    if (ft > 0) {
        ft -= 116444736000000000LL;
        ts.tv_sec = ft / 10000000;
        ts.tv_nsec = (ft % 10000000) * 100;
        if (ts.tv_nsec < 0) { ts.tv_sec--; ts.tv_nsec += 1000000000; }
    }
    return ts;
}

/* The registered sync root that holds path (malloc'd), or NULL. */
static char *find_root(const char *path)
{
    char *p = strdup(path);
    while (p && *p) {
        if (getxattr(p, CFX_ROOT, NULL, 0) >= 0) return p;
        char *slash = strrchr(p, '/');
        if (!slash || slash == p) { if (slash && p[1] && getxattr("/", CFX_ROOT, NULL, 0) >= 0) { strcpy(p, "/"); return p; } break; }
        *slash = 0;
    }
    free(p);
    return NULL;
}

/* The connection whose root holds path; called with mu held. */
static struct conn *find_conn(const char *path)
{
    struct conn *best = NULL;
    for (struct conn *c = conns; c; c = c->next) {
        size_t n = strlen(c->root);
        if (strncmp(path, c->root, n) == 0 && (path[n] == 0 || path[n] == '/' || n == 1) && (!best || n > strlen(best->root)))
            best = c;
    }
    return best;
}

static int handle_fd(void *h)
{
    int fd = -1;
    pthread_mutex_lock(&mu);
    for (struct handle *x = handles; x; x = x->next)
        if ((void *)x == h) fd = x->fd;
    pthread_mutex_unlock(&mu);
    intptr_t v = (intptr_t)h;
    if (fd < 0 && v >= 0 && v < (1 << 20) && fcntl((int)v, F_GETFD) != -1) fd = (int)v;
    return fd;
}

static char *fd_path(int fd)
{
    char link[64], buf[4096];
    snprintf(link, sizeof link, "/proc/self/fd/%d", fd);
    ssize_t n = readlink(link, buf, sizeof buf - 1);
    if (n < 0) return NULL;
    buf[n] = 0;
    return strdup(buf);
}

static int set_identity(int fd, const void *id, uint32_t len)
{
    if (!id || !len) return fremovexattr(fd, CFX_IDENTITY) == 0 || errno == ENODATA ? 0 : -1;
    return fsetxattr(fd, CFX_IDENTITY, id, len, 0);
}

/* Drops the content of the file at path and keeps its size and times. */
static int dehydrate(const char *path)
{
    struct stat st;
    if (stat(path, &st) != 0 || truncate(path, 0) != 0 || truncate(path, st.st_size) != 0) return -1;
    struct timespec ts[2] = { st.st_atim, st.st_mtim };
    return utimensat(AT_FDCWD, path, ts, 0);
}

static HRESULT create_one(const char *dir, CF_PLACEHOLDER_CREATE_INFO *e)
{
    char *name = cf_path(e->RelativeFileName), *p = NULL;
    int fd = -1, isdir = (e->FsMetadata.BasicInfo.FileAttributes & FILE_ATTRIBUTE_DIRECTORY) != 0;
    HRESULT hr = S_OK;
    struct stat st;
    if (!name || !*name || strchr(name, '/') || !strcmp(name, ".") || !strcmp(name, "..") || asprintf(&p, "%s/%s", dir, name) < 0) {
        free(name);
        return E_INVALIDARG;
    }
    free(name);
    if (lstat(p, &st) == 0) {
        int keep = isdir && S_ISDIR(st.st_mode);
        if (!(e->Flags & CF_PLACEHOLDER_CREATE_FLAG_SUPERSEDE)) hr = HR_WIN32(ERROR_ALREADY_EXISTS);
        else if (!keep && (S_ISDIR(st.st_mode) ? rmdir(p) : unlink(p)) != 0) hr = HR_WIN32(cf_win32_error(errno, p));
        if (hr < 0) goto out;
    }
    if (isdir) {
        if (mkdir(p, 0777) == 0 || errno == EEXIST) fd = open(p, O_RDONLY | O_DIRECTORY | O_CLOEXEC);
    } else if ((fd = open(p, O_RDWR | O_CREAT | O_TRUNC | O_CLOEXEC, 0666)) >= 0 && ftruncate(fd, e->FsMetadata.FileSize) != 0) {
        close(fd);
        fd = -1;
    }
    if (fd < 0) { hr = HR_WIN32(cf_win32_error(errno, p)); goto out; }
    struct cf_state s = { 0 };
    if (isdir ? !(e->Flags & CF_PLACEHOLDER_CREATE_FLAG_DISABLE_ON_DEMAND_POPULATION) : e->FsMetadata.FileSize > 0) s.flags |= CFS_PARTIAL;
    if (e->Flags & CF_PLACEHOLDER_CREATE_FLAG_MARK_IN_SYNC) s.flags |= CFS_IN_SYNC;
    int64_t usn = next_usn();
    struct timespec ts[2] = { filetime_to_ts(e->FsMetadata.BasicInfo.LastAccessTime), filetime_to_ts(e->FsMetadata.BasicInfo.LastWriteTime) };
    if (set_identity(fd, e->FileIdentity, e->FileIdentityLength) != 0 || cf_set_state(fd, &s, usn) != 0 || futimens(fd, ts) != 0)
        hr = HR_WIN32(cf_win32_error(errno, p));
    else
        e->CreateUsn = usn;
    close(fd);
out:
    free(p);
    return hr;
}

/* Creates the placeholders of arr in dir; the result of each goes to its entry. */
static HRESULT create_all(const char *dir, CF_PLACEHOLDER_CREATE_INFO *arr, uint32_t count, int stop_on_error, uint32_t *processed)
{
    HRESULT first = S_OK;
    uint32_t i;
    for (i = 0; i < count; i++) {
        arr[i].Result = create_one(dir, &arr[i]);
        if (arr[i].Result < 0 && first == S_OK) first = arr[i].Result;
        if (arr[i].Result < 0 && stop_on_error) { i++; break; }
    }
    if (processed) *processed = i;
    return first;
}

__attribute__((visibility("default")))
HRESULT CfRegisterSyncRoot(const uint16_t *path, const CF_SYNC_REGISTRATION *reg, const CF_SYNC_POLICIES *pol, uint32_t flags)
{
    if (!reg || reg->StructSize < sizeof *reg || !pol || pol->StructSize < sizeof *pol || !reg->ProviderName || !reg->ProviderName[0])
        return E_INVALIDARG;
    char *p = cf_path(path), *name = cf_path(reg->ProviderName), *version = cf_path(reg->ProviderVersion);
    int fd = p ? open(p, O_RDONLY | O_DIRECTORY | O_CLOEXEC) : -1;
    HRESULT hr = fd < 0 ? HR_WIN32(cf_win32_error(p ? errno : ENOENT, p)) : S_OK;
    size_t nn = strlen(name), nv = version ? strlen(version) : 0;
    char *blob = malloc(nn + nv + 2 + 16);
    if (hr == S_OK && blob) {
        memcpy(blob, name, nn + 1);
        memcpy(blob + nn + 1, version ? version : "", nv + 1);
        memcpy(blob + nn + nv + 2, reg->ProviderId, 16);
        struct cf_state s;
        if (!cf_get_state(fd, &s)) {
            s.flags = CFS_PARTIAL;
            if (set_identity(fd, reg->FileIdentity, reg->FileIdentityLength) != 0) hr = HR_WIN32(cf_win32_error(errno, p));
        }
        s.flags |= CFS_ROOT;
        if (hr == S_OK && (fsetxattr(fd, CFX_ROOT, blob, nn + nv + 2 + 16, 0) != 0 || cf_set_state(fd, &s, next_usn()) != 0))
            hr = HR_WIN32(cf_win32_error(errno, p));
    }
    if (fd >= 0) close(fd);
    free(blob); free(p); free(name); free(version);
    return hr;
}

__attribute__((visibility("default")))
HRESULT CfConnectSyncRoot(const uint16_t *path, const CF_CALLBACK_REGISTRATION *table, void *context, uint32_t flags, int64_t *key)
{
    char *p = cf_path(path);
    if (!p || !table || !key) { free(p); return E_INVALIDARG; }
    if (getxattr(p, CFX_ROOT, NULL, 0) < 0) {
        HRESULT hr = HR_WIN32(errno == ENODATA ? ERROR_CLOUD_FILE_NOT_UNDER_SYNC_ROOT : cf_win32_error(errno, p));
        free(p);
        return hr;
    }
    struct conn *c = calloc(1, sizeof *c);
    c->root = p;
    c->root_w = malloc((wlen(path) + 1) * sizeof *path);
    if (c->root_w) memcpy(c->root_w, path, (wlen(path) + 1) * sizeof *path);
    c->context = context;
    c->flags = flags;
    for (const CF_CALLBACK_REGISTRATION *r = table; r->Type != CF_CALLBACK_TYPE_NONE; r++) {
        if (r->Type == CF_CALLBACK_TYPE_FETCH_DATA) c->fetch_data = r->Callback;
        if (r->Type == CF_CALLBACK_TYPE_FETCH_PLACEHOLDERS) c->fetch_placeholders = r->Callback;
    }
    pthread_mutex_lock(&mu);
    for (struct conn *x = conns; x; x = x->next)
        if (!strcmp(x->root, p)) {
            pthread_mutex_unlock(&mu);
            free(c->root); free(c->root_w); free(c);
            return HR_WIN32(ERROR_CLOUD_FILE_ALREADY_CONNECTED);
        }
    c->key = *key = ++last_key;
    c->next = conns;
    conns = c;
    pthread_mutex_unlock(&mu);
    return S_OK;
}

__attribute__((visibility("default")))
HRESULT CfDisconnectSyncRoot(int64_t key)
{
    pthread_mutex_lock(&mu);
    for (struct conn **c = &conns; *c; c = &(*c)->next)
        if ((*c)->key == key) {
            struct conn *x = *c;
            *c = x->next;
            pthread_mutex_unlock(&mu);
            free(x->root); free(x->root_w); free(x);
            return S_OK;
        }
    pthread_mutex_unlock(&mu);
    return E_INVALIDARG;
}

static void add_range(struct transfer *t, int64_t from, int64_t to)
{
    struct range *r = realloc(t->ranges, (t->nranges + 1) * sizeof *r);
    if (!r) return;
    t->ranges = r;
    int pos = t->nranges++, n = 0;
    for (; pos > 0 && r[pos - 1].from > from; pos--) r[pos] = r[pos - 1];
    r[pos] = (struct range){ from, to };
    for (int i = 0; i < t->nranges; i++) {
        if (n && r[i].from <= r[n - 1].to) { if (r[i].to > r[n - 1].to) r[n - 1].to = r[i].to; }
        else r[n++] = r[i];
    }
    t->nranges = n;
}

/* CfExecute: the provider's answer to a FETCH_DATA (TRANSFER_DATA) or FETCH_PLACEHOLDERS
 * (TRANSFER_PLACEHOLDERS) callback. A nonzero CompletionStatus fails the request with it. */
__attribute__((visibility("default")))
HRESULT CfExecute(const CF_OPERATION_INFO *op, CF_OPERATION_PARAMETERS *par)
{
    if (!op || op->StructSize < sizeof *op || !par || par->ParamSize < sizeof *par) return E_INVALIDARG;
    HRESULT hr = S_OK;
    pthread_mutex_lock(&mu);
    struct transfer *t = transfers;
    while (t && (t->key != op->TransferKey || t->conn != op->ConnectionKey || t->done)) t = t->next;
    if (!t) hr = HR_WIN32(ERROR_CLOUD_FILE_INVALID_REQUEST);
    else if (op->Type == CF_OPERATION_TYPE_TRANSFER_DATA && !t->placeholders) {
        const typeof(par->TransferData) *d = &par->TransferData;
        if (d->CompletionStatus != 0) { t->status = d->CompletionStatus; t->done = 1; }
        else if (!d->Buffer || d->Offset < 0 || d->Length <= 0 || d->Offset + d->Length > t->size) hr = E_INVALIDARG;
        else if (pwrite(t->fd, d->Buffer, d->Length, d->Offset) != d->Length) hr = HR_WIN32(cf_win32_error(errno, t->path));
        else {
            t->count++;
            add_range(t, d->Offset, d->Offset + d->Length);
            t->done = t->nranges == 1 && t->ranges[0].from == 0 && t->ranges[0].to >= t->size;
        }
    } else if (op->Type == CF_OPERATION_TYPE_TRANSFER_PLACEHOLDERS && t->placeholders) {
        typeof(par->TransferPlaceholders) *d = &par->TransferPlaceholders;
        struct cf_state s;
        if (d->CompletionStatus != 0) { t->status = d->CompletionStatus; t->done = 1; }
        else if (d->PlaceholderCount && !d->PlaceholderArray) hr = E_INVALIDARG;
        else {
            hr = create_all(t->path, d->PlaceholderArray, d->PlaceholderCount, d->Flags & CF_OPERATION_TRANSFER_PLACEHOLDERS_FLAG_STOP_ON_ERROR, &d->EntriesProcessed);
            t->entries += d->EntriesProcessed;
            t->total = d->PlaceholderTotalCount;
            if ((d->Flags & CF_OPERATION_TRANSFER_PLACEHOLDERS_FLAG_DISABLE_ON_DEMAND_POPULATION) && cf_get_state(t->fd, &s)) {
                s.flags &= ~CFS_PARTIAL;
                cf_set_state(t->fd, &s, s.usn + 1);
            }
            t->done = t->entries >= t->total;
        }
    } else
        hr = E_INVALIDARG;
    pthread_cond_broadcast(&cv);
    pthread_mutex_unlock(&mu);
    return hr;
}

/* The platform's side of an open or a listing under a connected root: raises the callback and
 * waits (up to 60 s) for the provider to complete it. */
static int32_t fetch(const char *path, int fd, const struct stat *st, int placeholders, uint32_t *count)
{
    static const uint16_t empty[] = { 0 }, star[] = { '*', 0 };
    pthread_mutex_lock(&mu);
    struct conn *c = find_conn(path);
    CF_CALLBACK cb = c ? (placeholders ? c->fetch_placeholders : c->fetch_data) : NULL;
    if (!cb) {
        pthread_mutex_unlock(&mu);
        return c ? STATUS_NOT_SUPPORTED : STATUS_CLOUD_FILE_PROVIDER_NOT_RUNNING;
    }
    struct transfer *t = calloc(1, sizeof *t);
    CF_CALLBACK_INFO info = { sizeof info };
    CF_CALLBACK_PARAMETERS par = { sizeof par };
    CF_PROCESS_INFO pi = { sizeof pi, (uint32_t)getpid() };
    struct stat rs;
    size_t rootlen = strlen(c->root) == 1 ? 0 : strlen(c->root), nr = wlen(c->root_w);
    uint16_t *rel = wide(path + rootlen, '/', '\\'), *norm = malloc((nr + wlen(rel) + 1) * sizeof *norm);
    if (norm) { memcpy(norm, c->root_w, nr * sizeof *norm); memcpy(norm + nr, rel, (wlen(rel) + 1) * sizeof *norm); }
    info.ConnectionKey = t->conn = c->key;
    info.CallbackContext = c->context;
    info.TransferKey = t->key = ++last_key;
    info.RequestKey = ++last_key;
    info.SyncRootFileId = stat(c->root, &rs) == 0 ? (int64_t)rs.st_ino : 0;
    int want_process = (c->flags & CF_CONNECT_FLAG_REQUIRE_PROCESS_INFO) != 0;
    t->fd = fd;
    t->path = (char *)path;
    t->size = st->st_size;
    t->placeholders = placeholders;
    t->next = transfers;
    transfers = t;
    pthread_mutex_unlock(&mu);

    char *exe = want_process ? realpath("/proc/self/exe", NULL) : NULL;
    if (exe) pi.ImagePath = wide(exe, 0, 0);
    ssize_t idlen = fgetxattr(fd, CFX_IDENTITY, NULL, 0);
    void *id = idlen > 0 ? malloc(idlen) : NULL;
    if (id) idlen = fgetxattr(fd, CFX_IDENTITY, id, idlen);
    info.VolumeGuidName = info.VolumeDosName = empty;
    info.FileId = st->st_ino;
    info.FileSize = st->st_size;
    info.FileIdentity = id;
    info.FileIdentityLength = id && idlen > 0 ? idlen : 0;
    info.NormalizedPath = norm;
    info.ProcessInfo = pi.ImagePath ? &pi : NULL;
    if (placeholders) par.FetchPlaceholders.Pattern = star;
    else par.FetchData.RequiredLength = st->st_size;
    cb(&info, &par);

    struct timespec until;
    clock_gettime(CLOCK_REALTIME, &until);
    until.tv_sec += 60;
    pthread_mutex_lock(&mu);
    while (!t->done && pthread_cond_timedwait(&cv, &mu, &until) == 0) {}
    if (!t->done) t->status = STATUS_IO_TIMEOUT;
    for (struct transfer **x = &transfers; *x; x = &(*x)->next)
        if (*x == t) { *x = t->next; break; }
    pthread_mutex_unlock(&mu);
    int32_t status = t->status;
    if (count) *count = t->count;
    free(t->ranges); free(t); free(rel); free(norm); free(id); free(exe); free((void *)pi.ImagePath);
    return status;
}

static int32_t open_status(int err)
{
    return err == ENOENT ? STATUS_OBJECT_NAME_NOT_FOUND : err == ENOTDIR ? STATUS_OBJECT_PATH_NOT_FOUND
         : err == EACCES || err == EPERM ? STATUS_ACCESS_DENIED : STATUS_UNSUCCESSFUL;
}

/* The operating system's part: an application opens the file at path. A placeholder whose
 * content is not on disk is hydrated through the provider first. Returns the NTSTATUS the open
 * ends with; *transfers (if given) gets the number of TRANSFER_DATA operations it took. */
__attribute__((visibility("default")))
int32_t CfStandInOpenFile(const uint16_t *path, uint32_t *transfers_out)
{
    char *p = cf_path(path);
    int fd = p ? open(p, O_RDWR | O_CLOEXEC) : -1;
    int32_t status = 0;
    uint32_t count = 0;
    struct stat st;
    struct cf_state s;
    if (fd < 0) status = p && errno == EISDIR ? 0 : open_status(p ? errno : ENOENT);
    else if (fstat(fd, &st) == 0 && cf_get_state(fd, &s) && (s.flags & CFS_PARTIAL) && !S_ISDIR(st.st_mode)) {
        if (st.st_size > 0) status = fetch(p, fd, &st, 0, &count);
        if (status == 0 && cf_get_state(fd, &s)) {
            s.flags &= ~CFS_PARTIAL;
            cf_set_state(fd, &s, next_usn());
        }
    }
    if (fd >= 0) close(fd);
    free(p);
    if (transfers_out) *transfers_out = count;
    return status;
}

/* The operating system's part: an application lists the folder at path. A placeholder folder not
 * yet populated is filled through the provider first. Returns the NTSTATUS of the listing. */
__attribute__((visibility("default")))
int32_t CfStandInListFolder(const uint16_t *path)
{
    char *p = cf_path(path);
    int fd = p ? open(p, O_RDONLY | O_DIRECTORY | O_CLOEXEC) : -1;
    int32_t status = fd < 0 ? open_status(p ? errno : ENOENT) : 0;
    struct stat st;
    struct cf_state s;
    if (fd >= 0 && fstat(fd, &st) == 0 && cf_get_state(fd, &s) && (s.flags & CFS_PARTIAL))
        status = fetch(p, fd, &st, 1, NULL);
    if (fd >= 0) close(fd);
    free(p);
    return status;
}

__attribute__((visibility("default")))
HRESULT CfCreatePlaceholders(const uint16_t *base, CF_PLACEHOLDER_CREATE_INFO *arr, uint32_t count, uint32_t flags, uint32_t *processed)
{
    char *p = cf_path(base), *root = p ? find_root(p) : NULL;
    struct stat st;
    HRESULT hr = !p ? E_INVALIDARG : stat(p, &st) != 0 ? HR_WIN32(cf_win32_error(errno, p))
               : !root ? HR_WIN32(ERROR_CLOUD_FILE_NOT_UNDER_SYNC_ROOT)
               : count && !arr ? E_INVALIDARG
               : create_all(p, arr, count, flags & CF_CREATE_FLAG_STOP_ON_ERROR, processed);
    free(root);
    free(p);
    return hr;
}

__attribute__((visibility("default")))
HRESULT CfOpenFileWithOplock(const uint16_t *path, uint32_t flags, void **out)
{
    char *p = cf_path(path);
    int fd = p ? open(p, O_RDONLY | O_CLOEXEC) : -1;
    HRESULT hr = fd < 0 ? HR_WIN32(cf_win32_error(p ? errno : ENOENT, p)) : S_OK;
    free(p);
    if (out) *out = (void *)-1;
    if (fd < 0 || !out) { if (fd >= 0) close(fd); return fd < 0 ? hr : E_INVALIDARG; }
    struct handle *h = malloc(sizeof *h);
    h->fd = fd;
    pthread_mutex_lock(&mu);
    h->next = handles;
    handles = h;
    pthread_mutex_unlock(&mu);
    *out = h;
    return S_OK;
}

__attribute__((visibility("default")))
void CfCloseHandle(void *h)
{
    pthread_mutex_lock(&mu);
    for (struct handle **x = &handles; *x; x = &(*x)->next)
        if ((void *)*x == h) {
            *x = (*x)->next;
            close(((struct handle *)h)->fd);
            free(h);
            break;
        }
    pthread_mutex_unlock(&mu);
}

/* The Win32 handle of a protected handle is its file descriptor. */
__attribute__((visibility("default")))
void *CfGetWin32HandleFromProtectedHandle(void *h)
{
    void *fd = NULL;
    pthread_mutex_lock(&mu);
    for (struct handle *x = handles; x; x = x->next)
        if ((void *)x == h) fd = (void *)(intptr_t)x->fd;
    pthread_mutex_unlock(&mu);
    return fd;
}

__attribute__((visibility("default")))
HRESULT CfGetPlaceholderInfo(void *h, int32_t infoClass, void *buf, uint32_t len, uint32_t *returned)
{
    int fd = handle_fd(h);
    struct cf_state s;
    struct stat st, rs;
    if (fd < 0) return HR_WIN32(ERROR_INVALID_HANDLE);
    const uint32_t head = offsetof(CF_PLACEHOLDER_BASIC_INFO, FileIdentity);
    if (infoClass != 0 || !buf || len < head) return E_INVALIDARG;
    if (!cf_get_state(fd, &s)) return HR_WIN32(ERROR_NOT_A_CLOUD_FILE);
    CF_PLACEHOLDER_BASIC_INFO *bi = buf;
    ssize_t n = fgetxattr(fd, CFX_IDENTITY, NULL, 0);
    uint32_t idlen = n > 0 ? n : 0, fits = idlen <= len - head;
    char *path = fd_path(fd), *root = path ? find_root(path) : NULL;
    bi->PinState = s.pin;
    bi->InSyncState = (s.flags & CFS_IN_SYNC) ? 1 : 0;
    bi->FileId = fstat(fd, &st) == 0 ? (int64_t)st.st_ino : 0;
    bi->SyncRootFileId = root && stat(root, &rs) == 0 ? (int64_t)rs.st_ino : 0;
    bi->FileIdentityLength = idlen;
    if (idlen && fits && fgetxattr(fd, CFX_IDENTITY, bi->FileIdentity, idlen) != (ssize_t)idlen)
        bi->FileIdentityLength = 0;
    free(path); free(root);
    if (returned) *returned = head + (fits ? bi->FileIdentityLength : 0);
    return fits ? S_OK : HR_WIN32(ERROR_MORE_DATA);
}

__attribute__((visibility("default")))
HRESULT CfConvertToPlaceholder(void *h, const void *identity, uint32_t idlen, uint32_t flags, int64_t *usn, void *overlapped)
{
    int fd = handle_fd(h);
    struct cf_state s = { 0 };
    struct stat st;
    if (fd < 0 || fstat(fd, &st) != 0) return HR_WIN32(ERROR_INVALID_HANDLE);
    char *path = fd_path(fd), *root = path ? find_root(path) : NULL;
    HRESULT hr = !root ? HR_WIN32(ERROR_CLOUD_FILE_NOT_UNDER_SYNC_ROOT) : cf_get_state(fd, &s) ? HR_WIN32(ERROR_CLOUD_FILE_INVALID_REQUEST) : S_OK;
    if (flags & CF_CONVERT_FLAG_MARK_IN_SYNC) s.flags |= CFS_IN_SYNC;
    if (S_ISDIR(st.st_mode) ? (flags & CF_CONVERT_FLAG_ENABLE_ON_DEMAND_POPULATION) != 0 : (flags & CF_CONVERT_FLAG_DEHYDRATE) && st.st_size > 0)
        s.flags |= CFS_PARTIAL;
    int64_t u = next_usn();
    if (hr == S_OK && (set_identity(fd, identity, idlen) != 0 || (!S_ISDIR(st.st_mode) && (s.flags & CFS_PARTIAL) && dehydrate(path) != 0) || cf_set_state(fd, &s, u) != 0))
        hr = HR_WIN32(cf_win32_error(errno, path));
    if (hr == S_OK && usn) *usn = u;
    free(path); free(root);
    return hr;
}

__attribute__((visibility("default")))
HRESULT CfUpdatePlaceholder(void *h, const CF_FS_METADATA *meta, const void *identity, uint32_t idlen,
                            const void *ranges, uint32_t nranges, uint32_t flags, int64_t *usn, void *overlapped)
{
    int fd = handle_fd(h);
    struct cf_state s;
    struct stat st;
    if (fd < 0 || fstat(fd, &st) != 0) return HR_WIN32(ERROR_INVALID_HANDLE);
    if (!cf_get_state(fd, &s)) return HR_WIN32(ERROR_NOT_A_CLOUD_FILE);
    if ((flags & CF_UPDATE_FLAG_VERIFY_IN_SYNC) && !(s.flags & CFS_IN_SYNC)) return HR_WIN32(ERROR_CLOUD_FILE_NOT_IN_SYNC);
    char *path = fd_path(fd);
    int dir = S_ISDIR(st.st_mode), fail = !path;
    if (flags & CF_UPDATE_FLAG_MARK_IN_SYNC) s.flags |= CFS_IN_SYNC;
    if (flags & CF_UPDATE_FLAG_CLEAR_IN_SYNC) s.flags &= ~CFS_IN_SYNC;
    if (dir && (flags & CF_UPDATE_FLAG_ENABLE_ON_DEMAND_POPULATION)) s.flags |= CFS_PARTIAL;
    if (dir && (flags & CF_UPDATE_FLAG_DISABLE_ON_DEMAND_POPULATION)) s.flags &= ~CFS_PARTIAL;
    if (!fail && meta && !dir) {
        struct timespec ts[2] = { filetime_to_ts(meta->BasicInfo.LastAccessTime), filetime_to_ts(meta->BasicInfo.LastWriteTime) };
        fail = truncate(path, meta->FileSize) != 0 || utimensat(AT_FDCWD, path, ts, 0) != 0;
    }
    if (!fail && !dir && (flags & CF_UPDATE_FLAG_DEHYDRATE)) {
        fail = dehydrate(path) != 0;
        s.flags |= CFS_PARTIAL;
    }
    if (!fail && (flags & CF_UPDATE_FLAG_REMOVE_FILE_IDENTITY)) fail = set_identity(fd, NULL, 0) != 0;
    else if (!fail && identity && idlen) fail = set_identity(fd, identity, idlen) != 0;
    int64_t u = next_usn();
    HRESULT hr = fail || cf_set_state(fd, &s, u) != 0 ? HR_WIN32(cf_win32_error(errno, path)) : S_OK;
    if (hr == S_OK && usn) *usn = u;
    free(path);
    return hr;
}

__attribute__((visibility("default")))
HRESULT CfSetInSyncState(void *h, int32_t state, uint32_t flags, int64_t *usn)
{
    int fd = handle_fd(h);
    struct cf_state s;
    if (fd < 0) return HR_WIN32(ERROR_INVALID_HANDLE);
    if (state != 0 && state != 1) return E_INVALIDARG;
    if (!cf_get_state(fd, &s)) return HR_WIN32(ERROR_NOT_A_CLOUD_FILE);
    s.flags = state ? s.flags | CFS_IN_SYNC : s.flags & ~CFS_IN_SYNC;
    int64_t u = next_usn();
    if (cf_set_state(fd, &s, u) != 0) return HR_WIN32(cf_win32_error(errno, NULL));
    if (usn) *usn = u;
    return S_OK;
}

/* The placeholder state that FILE_ATTRIBUTE_TAG_INFO (class 9) shows; see cfstate.h. */
__attribute__((visibility("default")))
uint32_t CfGetPlaceholderStateFromFileInfo(const void *info, int32_t infoClass)
{
    if (!info || infoClass != 9) return 0xffffffffu;
    uint32_t tag = ((const uint32_t *)info)[1], state = 0;
    if ((tag & ~IO_REPARSE_TAG_CLOUD_MASK) != IO_REPARSE_TAG_CLOUD) return 0;
    state = 0x1;
    if (tag & CF_TAG_SYNC_ROOT) state |= 0x2;
    if (tag & CF_TAG_IN_SYNC) state |= 0x8;
    if (tag & CF_TAG_PARTIAL) state |= 0x10;
    return state;
}

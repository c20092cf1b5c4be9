/*
 * Stand-in for WOSSystem.dll, the product's native engine, which only exists for Windows.
 * A plain stand-in: control, session, scheduler and tray calls succeed and do nothing else, but
 * for deleting a subtask, which removes its row from the task's subtask database
 * (<profile>\<user>\scheduler\<task>.db, table SubTasks, as the client's SubTaskMgr keeps it).
 * The profile folder comes from the WOS_PROFILE_ROOT environment variable. The attached-folder
 * calls (path conversion, detach, stop-sync) work on the LocalFoldersEx setting that the client
 * keeps in <profile>\gsettings.db, records "local\tcloud\tattached\tsync" one per line.
 * Strings the client marshals as Unicode are UTF-16; CharSet.Auto strings arrive as UTF-8 under
 * Mono. Buffers handed out are UTF-16 and go back through WOSBufferPool_Free.
 */
#include <stdint.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>
#include <stdio.h>
#include <glob.h>
#include <sqlite3.h>

typedef uint16_t wch;

#define WR_OK 0u
#define WR_FAILED 0xDEAD0001u
#define WR_NOT_FOUND 0xDEAD0048u

/* UTF-8 to a newly allocated, zero-terminated UTF-16 string; *units gets its byte size. */
static wch *utf8_to_utf16(const char *s, uint16_t *bytes)
{
    size_t n = strlen(s), o = 0, i = 0;
    wch *w = malloc((n + 1) * sizeof(wch) * 2);
    while (i < n) {
        unsigned c = (unsigned char)s[i], cp, extra;
        if (c < 0x80) { cp = c; extra = 0; }
        else if ((c & 0xE0) == 0xC0) { cp = c & 0x1F; extra = 1; }
        else if ((c & 0xF0) == 0xE0) { cp = c & 0x0F; extra = 2; }
        else { cp = c & 0x07; extra = 3; }
        i++;
        while (extra-- && i < n) cp = (cp << 6) | ((unsigned char)s[i++] & 0x3F);
        if (cp >= 0x10000) {
            cp -= 0x10000;
            w[o++] = (wch)(0xD800 + (cp >> 10));
            w[o++] = (wch)(0xDC00 + (cp & 0x3FF));
        } else {
            w[o++] = (wch)cp;
        }
    }
    w[o] = 0;
    if (bytes) *bytes = (uint16_t)((o + 1) * sizeof(wch));
    return w;
}

void WOSBufferPool_Free(void *p) { free(p); }

uint32_t WOSSysCtrlCreate(void) { return 1; }
void WOSSysCtrlSetServerMode(uint32_t mode) { (void)mode; }
uint32_t WOSSysCtrlInitialize(uint32_t h, const char *cfg) { (void)cfg; return h ? WR_OK : WR_FAILED; }
uint32_t WOSSysCtrlInitializeServer(uint32_t h, const char *cfg) { (void)cfg; return h ? WR_OK : WR_FAILED; }
uint32_t WOSSysCtrlInitializeUI(uint32_t h) { return h ? WR_OK : WR_FAILED; }
uint32_t WOSSysCtrlStartSystem(uint32_t h) { return h ? WR_OK : WR_FAILED; }
void WOSSysCtrlExecuteCmd(uint32_t h, int cmd, const char *para) { (void)h; (void)cmd; (void)para; }
uint32_t RegisterForAutoUpgrade(const wch *host) { (void)host; return WR_OK; }
void WOSSys__FixupSystrayIcon(void) { }
void WOSSysCtrl_SetSessionInfo(uint32_t h, const wch *ap, const wch *changeId, const wch *server, const wch *cookie,
                               const wch *backup, const wch *uid, const wch *email, const wch *first, const wch *last)
{
    (void)h; (void)ap; (void)changeId; (void)server; (void)cookie; (void)backup; (void)uid; (void)email; (void)first; (void)last;
}
void WOSSysCtrl_SetAppProxyToken(uint32_t h, const wch *token) { (void)h; (void)token; }
void WOSSys_StartCommandChannel(void) { }
void WOSSys_HandleCloudProxyCmd(const wch *id, const wch *cmd, const wch *para) { (void)id; (void)cmd; (void)para; }
uint32_t WOSScheduler__PausePendingTask(const char *task) { (void)task; return WR_OK; }
uint32_t WOSScheduler__ResumePendingTask(const char *task) { (void)task; return WR_OK; }
uint32_t WOSScheduler__ForceStartPendingTask(const char *task) { (void)task; return WR_OK; }
uint32_t WOSScheduler__DeletePendingTask(const char *task) { (void)task; return WR_OK; }

uint32_t WOSSysCtrlGetProfilePath(void **data, uint16_t *size)
{
    const char *root = getenv("WOS_PROFILE_ROOT");
    *data = NULL;
    if (!root || !*root) return WR_NOT_FOUND;
    *data = utf8_to_utf16(root, size);
    return WR_OK;
}

/* ---- attached folders, from the LocalFoldersEx setting ---- */

static sqlite3 *open_settings(void)
{
    const char *root = getenv("WOS_PROFILE_ROOT");
    char path[4096];
    sqlite3 *db = NULL;
    if (!root) return NULL;
    snprintf(path, sizeof path, "%s\\gsettings.db", root);
    if (sqlite3_open_v2(path, &db, SQLITE_OPEN_READWRITE, NULL) != SQLITE_OK) {
        sqlite3_close(db);
        return NULL;
    }
    return db;
}

static char *read_folders(sqlite3 *db)
{
    sqlite3_stmt *st;
    char *ret = NULL;
    if (sqlite3_prepare_v2(db, "SELECT Value FROM WOSSettings WHERE Name='LocalFoldersEx'", -1, &st, NULL) != SQLITE_OK)
        return NULL;
    if (sqlite3_step(st) == SQLITE_ROW && sqlite3_column_text(st, 0))
        ret = strdup((const char *)sqlite3_column_text(st, 0));
    sqlite3_finalize(st);
    return ret;
}

static void write_folders(sqlite3 *db, const char *value)
{
    sqlite3_stmt *st;
    if (sqlite3_prepare_v2(db, "UPDATE WOSSettings SET Value=?1 WHERE Name='LocalFoldersEx'", -1, &st, NULL) != SQLITE_OK)
        return;
    sqlite3_bind_text(st, 1, value, -1, SQLITE_TRANSIENT);
    sqlite3_step(st);
    sqlite3_finalize(st);
}

#define MAXF 8
/* Splits one record in place into at most MAXF tab-separated fields; returns the count. */
static int split_record(char *rec, char **f)
{
    int n = 0;
    f[n++] = rec;
    for (char *p = rec; *p && n < MAXF; p++)
        if (*p == '\t') { *p = 0; f[n++] = p + 1; }
    return n;
}

/* path lies at or under base (case-insensitive); returns the rest after base, or NULL. */
static const char *under(const char *path, const char *base)
{
    size_t n = strlen(base);
    if (n == 0 || strncasecmp(path, base, n) != 0) return NULL;
    if (path[n] == 0 || path[n] == '\\' || path[n] == '/') return path + n;
    if (base[n - 1] == '\\' || base[n - 1] == '/') return path + n;
    return NULL;
}

/* Converts a path under one side of an attached pair to the other side. */
static uint32_t convert(const char *path, int from, void **data, uint16_t *size)
{
    sqlite3 *db = open_settings();
    char *all, *save = NULL, *rec;
    uint32_t rc = WR_NOT_FOUND;
    *data = NULL;
    if (!db) return WR_NOT_FOUND;
    all = read_folders(db);
    for (rec = all ? strtok_r(all, "\n", &save) : NULL; rec && rc != WR_OK; rec = strtok_r(NULL, "\n", &save)) {
        char *f[MAXF];
        const char *rest;
        if (split_record(rec, f) <= 3 || !*f[2] || strcmp(f[2], "0") == 0) continue;
        if ((rest = under(path, f[from])) == NULL) continue;
        {
            const char *to = f[1 - from];
            char sep = (from == 0) ? '/' : (strchr(to, '/') ? '/' : '\\');
            char *out = malloc(strlen(to) + strlen(rest) + 2), *o = stpcpy(out, to);
            /* one separator between the two parts, whether or not either brings one */
            if (*rest && o > out && o[-1] != '\\' && o[-1] != '/') *o++ = sep;
            for (const char *p = rest; *p; p++)
                if (*p != '\\' && *p != '/') *o++ = *p;
                else if (o == out || (o[-1] != '\\' && o[-1] != '/')) *o++ = sep;
            *o = 0;
            *data = utf8_to_utf16(out, size);
            free(out);
            rc = WR_OK;
        }
    }
    free(all);
    sqlite3_close(db);
    return rc;
}

uint32_t WOSDropFolder_GetCloudPath(const char *local, void **data, uint16_t *size) { return convert(local, 0, data, size); }
uint32_t WOSDropFolder_GetLocalPath(const char *cloud, void **data, uint16_t *size) { return convert(cloud, 1, data, size); }

/* Sets field `field` to "0" in the record whose field `key` equals name (case-insensitive). */
static uint32_t clear_flag(const char *name, int key, int field)
{
    sqlite3 *db = open_settings();
    char *all, *out, *save = NULL, *rec;
    uint32_t rc = WR_NOT_FOUND;
    if (!db) return WR_NOT_FOUND;
    all = read_folders(db);
    if (!all) { sqlite3_close(db); return WR_NOT_FOUND; }
    out = calloc(1, strlen(all) * 2 + 8);
    for (rec = strtok_r(all, "\n", &save); rec; rec = strtok_r(NULL, "\n", &save)) {
        char *f[MAXF];
        int n = split_record(rec, f);
        if (n > field && strcasecmp(f[key], name) == 0) { f[field] = "0"; rc = WR_OK; }
        for (int i = 0; i < n; i++) {
            strcat(out, f[i]);
            strcat(out, i + 1 < n ? "\t" : "\n");
        }
    }
    if (rc == WR_OK) write_folders(db, out);
    free(out);
    free(all);
    sqlite3_close(db);
    return rc;
}

uint32_t WOSDropFolder_Deatch(const char *local) { return clear_flag(local, 0, 2); }
uint32_t WOSDropFolder_StopSync(const char *cloud) { return clear_flag(cloud, 1, 3); }

/* ---- subtasks, from the SubTasks table of <profile>\<user>\scheduler\<task>.db ---- */

void WOSScheduler_DeleteSubTask(const wch *task, int index)
{
    const char *root = getenv("WOS_PROFILE_ROOT");
    char id[128], pattern[4096];
    size_t n = 0;
    glob_t g;
    if (!root || !task) return;
    for (; task[n] && n + 1 < sizeof id; n++) id[n] = task[n] < 0x80 ? (char)task[n] : '_';
    id[n] = 0;
    snprintf(pattern, sizeof pattern, "%s\\*\\scheduler\\%s.db", root, id);
    if (glob(pattern, GLOB_NOESCAPE, NULL, &g) != 0) return;
    for (size_t i = 0; i < g.gl_pathc; i++) {
        sqlite3 *db = NULL;
        sqlite3_stmt *st;
        if (sqlite3_open_v2(g.gl_pathv[i], &db, SQLITE_OPEN_READWRITE, NULL) == SQLITE_OK &&
            sqlite3_prepare_v2(db, "DELETE FROM SubTasks WHERE TaskId=?1 AND SubIndex=?2", -1, &st, NULL) == SQLITE_OK) {
            sqlite3_bind_text(st, 1, id, -1, SQLITE_TRANSIENT);
            sqlite3_bind_int(st, 2, index);
            sqlite3_step(st);
            sqlite3_finalize(st);
        }
        sqlite3_close(db);
    }
    globfree(&g);
}

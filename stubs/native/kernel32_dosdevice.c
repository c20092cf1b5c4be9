/*
 * Stand-in for the MS-DOS device calls of kernel32.dll (part of libkernel32.so): DefineDosDeviceW
 * and QueryDosDeviceW over a real drive-letter table held by the process. As on Windows each
 * device name ("X:", any case) keeps a stack of targets: a definition pushes one, a removal
 * (DDD_REMOVE_DEFINITION) takes off the newest, or the newest that begins with the given target,
 * or with DDD_EXACT_MATCH_ON_REMOVE the newest equal to it. Strings are UTF-16.
 */
#include <errno.h>
#include <pthread.h>
#include <stdint.h>
#include <stdlib.h>
#include <string.h>

typedef uint16_t WCHAR;
#define DDD_REMOVE_DEFINITION 2
#define DDD_EXACT_MATCH_ON_REMOVE 4
#define MAX_DEVICES 64
#define MAX_TARGETS 16

typedef struct { WCHAR *Name; WCHAR *Targets[MAX_TARGETS]; int Count; } Device;

static pthread_mutex_t gDevLock = PTHREAD_MUTEX_INITIALIZER;
static Device gDevices[MAX_DEVICES];

static size_t Len(const WCHAR *s)
{
    size_t n = 0;
    while (s[n]) n++;
    return n;
}

static WCHAR *Dup(const WCHAR *s)
{
    size_t n = (Len(s) + 1) * sizeof(WCHAR);
    return memcpy(malloc(n), s, n);
}

static WCHAR Up(WCHAR c)
{
    return c >= 'a' && c <= 'z' ? c - 32 : c;
}

static int SameName(const WCHAR *a, const WCHAR *b)
{
    for (; *a && Up(*a) == Up(*b); a++, b++) ;
    return Up(*a) == Up(*b);
}

static Device *Lookup(const WCHAR *name, int create)
{
    Device *free_slot = NULL;
    for (int i = 0; i < MAX_DEVICES; i++) {
        if (gDevices[i].Name && SameName(gDevices[i].Name, name)) return &gDevices[i];
        if (!gDevices[i].Name && !free_slot) free_slot = &gDevices[i];
    }
    if (create && free_slot) free_slot->Name = Dup(name);
    return create ? free_slot : NULL;
}

int32_t DefineDosDeviceW(uint32_t dwFlags, const WCHAR *lpDeviceName, const WCHAR *lpTargetPath)
{
    int ok = 0;
    if (!lpDeviceName || !*lpDeviceName) { errno = EINVAL; return 0; }
    pthread_mutex_lock(&gDevLock);
    if (dwFlags & DDD_REMOVE_DEFINITION) {
        Device *d = Lookup(lpDeviceName, 0);
        for (int i = d ? d->Count - 1 : -1; i >= 0 && !ok; i--) {
            WCHAR *t = d->Targets[i];
            size_t n = lpTargetPath ? Len(lpTargetPath) : 0;
            if (lpTargetPath && ((dwFlags & DDD_EXACT_MATCH_ON_REMOVE) ? Len(t) != n : Len(t) < n)) continue;
            if (lpTargetPath && memcmp(t, lpTargetPath, n * sizeof(WCHAR))) continue;
            free(t);
            memmove(&d->Targets[i], &d->Targets[i + 1], (d->Count - i - 1) * sizeof(WCHAR *));
            ok = 1;
            if (--d->Count == 0) { free(d->Name); d->Name = NULL; }
        }
        if (!ok) errno = ENOENT;
    } else if (lpTargetPath) {
        Device *d = Lookup(lpDeviceName, 1);
        if (d && d->Count < MAX_TARGETS) {
            d->Targets[d->Count++] = Dup(lpTargetPath);
            ok = 1;
        } else {
            if (d && !d->Count) { free(d->Name); d->Name = NULL; }
            errno = ENOSPC;
        }
    } else errno = EINVAL;
    pthread_mutex_unlock(&gDevLock);
    return ok;
}

/*
 * The targets of a device, newest first, or with no name every defined device name; each ends
 * with a NUL and the list with one more. Returns the characters stored, 0 when the name is not
 * defined or the buffer is too small.
 */
uint32_t QueryDosDeviceW(const WCHAR *lpDeviceName, WCHAR *lpTargetPath, uint32_t ucchMax)
{
    uint32_t used = 0;
    int ok = 1;
    pthread_mutex_lock(&gDevLock);
    Device *d = lpDeviceName ? Lookup(lpDeviceName, 0) : NULL;
    int count = lpDeviceName ? (d ? d->Count : -1) : MAX_DEVICES;
    for (int i = count - 1; ok && i >= 0; i--) {
        const WCHAR *s = lpDeviceName ? d->Targets[i] : gDevices[i].Name;
        if (!s) continue;
        size_t n = Len(s) + 1;
        if (used + n + 1 > ucchMax) ok = 0;
        else { memcpy(lpTargetPath + used, s, n * sizeof(WCHAR)); used += n; }
    }
    pthread_mutex_unlock(&gDevLock);
    if (count < 0) { errno = ENOENT; return 0; }
    if (!ok || used + 1 > ucchMax) { errno = ENOBUFS; return 0; }
    lpTargetPath[used++] = 0;
    return used;
}

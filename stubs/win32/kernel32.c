/*
 * Stand-in for the Windows kernel32 calls PowerBoost makes, over /proc (Linux), reached from Mono
 * through a dllmap. Handles are heap blocks: a process handle holds a pid, a snapshot the list of
 * processes taken at CreateToolhelp32Snapshot. SetProcessInformation accepts only the
 * power-throttling class with a 12-byte version-1 state, for a process that still exists.
 */
#include <ctype.h>
#include <dirent.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>

typedef struct { uint32_t Version, ControlMask, StateMask; } PROCESS_POWER_THROTTLING_STATE;
typedef struct {
    uint32_t dwSize, cntUsage, th32ProcessID;
    uintptr_t th32DefaultHeapID;
    uint32_t th32ModuleID, cntThreads, th32ParentProcessID;
    int32_t pcPriClassBase;
    uint32_t dwFlags;
    uint16_t szExeFile[260];
} PROCESSENTRY32W;
typedef struct { int pid, ppid; char name[64]; } Proc;
typedef struct { int kind, pid, count, next; Proc *procs; } Handle;   /* kind 1 process, 2 snapshot */

static int alive(int pid)
{
    char p[64]; struct stat s;
    snprintf(p, sizeof p, "/proc/%d", pid);
    return stat(p, &s) == 0;
}

void *OpenProcess(uint32_t access, int inherit, int pid)
{
    (void)access; (void)inherit;
    if (pid <= 0 || !alive(pid)) return NULL;
    Handle *h = calloc(1, sizeof *h);
    h->kind = 1; h->pid = pid;
    return h;
}

int SetProcessInformation(void *hp, int cls, PROCESS_POWER_THROTTLING_STATE *info, int len)
{
    Handle *h = hp;
    return h && h->kind == 1 && cls == 4 && len == (int)sizeof(PROCESS_POWER_THROTTLING_STATE) && info && info->Version == 1 && alive(h->pid);
}

int CloseHandle(void *hp)
{
    Handle *h = hp;
    if (!h) return 0;
    free(h->procs); free(h);
    return 1;
}

/* Reads pid, parent pid and the command name from /proc/<pid>/stat ("pid (comm) state ppid ..."). */
static int readStat(int pid, Proc *p)
{
    char path[64], buf[512];
    snprintf(path, sizeof path, "/proc/%d/stat", pid);
    FILE *f = fopen(path, "r");
    if (!f) return 0;
    size_t n = fread(buf, 1, sizeof buf - 1, f);
    fclose(f);
    buf[n] = 0;
    char *l = strchr(buf, '('), *r = strrchr(buf, ')');
    if (!l || !r || r < l) return 0;
    size_t k = (size_t)(r - l - 1) < sizeof p->name - 1 ? (size_t)(r - l - 1) : sizeof p->name - 1;
    memcpy(p->name, l + 1, k); p->name[k] = 0;
    p->pid = pid;
    return sscanf(r + 2, "%*c %d", &p->ppid) == 1;
}

void *CreateToolhelp32Snapshot(uint32_t flags, uint32_t pid)
{
    (void)flags; (void)pid;
    DIR *d = opendir("/proc");
    if (!d) return (void *)(intptr_t)-1;
    Handle *h = calloc(1, sizeof *h);
    h->kind = 2;
    int cap = 0;
    struct dirent *e;
    while ((e = readdir(d))) {
        if (!isdigit((unsigned char)e->d_name[0])) continue;
        if (h->count == cap) { cap = cap ? cap * 2 : 256; h->procs = realloc(h->procs, cap * sizeof(Proc)); }
        if (readStat(atoi(e->d_name), &h->procs[h->count])) h->count++;
    }
    closedir(d);
    return h;
}

static int fill(Handle *h, PROCESSENTRY32W *e)
{
    if (!h || h->kind != 2 || !e || h->next >= h->count) return 0;
    Proc *p = &h->procs[h->next++];
    e->th32ProcessID = (uint32_t)p->pid;
    e->th32ParentProcessID = (uint32_t)p->ppid;
    e->cntThreads = 1;
    size_t i = 0;
    for (; p->name[i] && i < 259; i++) e->szExeFile[i] = (unsigned char)p->name[i];
    e->szExeFile[i] = 0;
    return 1;
}

int Process32FirstW(void *snap, PROCESSENTRY32W *e)
{
    if (snap) ((Handle *)snap)->next = 0;
    return fill(snap, e);
}

int Process32NextW(void *snap, PROCESSENTRY32W *e) { return fill(snap, e); }

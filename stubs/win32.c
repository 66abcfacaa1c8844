/* STAND-IN for the Windows DLLs the launcher imports (kernel32, ntdll, advapi32, user32, dwmapi,
 * ole32), for Linux/Mono. Built with gcc into lib<dll>.so beside DraneVex.exe (see README).
 * Processes and modules come from /proc, so the anti-bot scan really runs; the debugger checks read
 * TracerPid; the registry holds no values; there are no windows; window, icon and DWM calls do
 * nothing; COM, job objects and process creation fail. */
#include <dirent.h>
#include <signal.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <unistd.h>

typedef uint16_t WCHAR;
typedef int BOOL;
#define INVALID_HANDLE ((void *)(intptr_t)-1)
#define MAX_ITEMS 4096

typedef struct { uint32_t dwSize, cntUsage, th32ProcessID; uintptr_t th32DefaultHeapID;
                 uint32_t th32ModuleID, cntThreads, th32ParentProcessID; int32_t pcPriClassBase;
                 uint32_t dwFlags; WCHAR szExeFile[260]; } PROCESSENTRY32W;
typedef struct { uint32_t dwSize, th32ModuleID, th32ProcessID, GlblcntUsage, ProccntUsage;
                 uintptr_t modBaseAddr; uint32_t modBaseSize; uintptr_t hModule;
                 WCHAR szModule[256]; WCHAR szExePath[260]; } MODULEENTRY32W;

/* A snapshot: pids with names, or module paths of one process. A process handle: its pid. */
typedef struct { int kind; int count, next; uint32_t pid[MAX_ITEMS]; char *text[MAX_ITEMS]; } Snapshot;
typedef struct { int kind; uint32_t pid; } ProcessHandle;
enum { KIND_SNAPSHOT = 1, KIND_PROCESS = 2 };

static void widen(WCHAR *dst, size_t cap, const char *src)
{
    size_t i = 0;
    for (; src[i] && i + 1 < cap; i++) dst[i] = (unsigned char)src[i];
    dst[i] = 0;
}

static const char *base_name(const char *path) { const char *s = strrchr(path, '/'); return s ? s + 1 : path; }

static int exe_path(uint32_t pid, char *buf, size_t cap)
{
    char link[64];
    snprintf(link, sizeof link, "/proc/%u/exe", pid);
    ssize_t n = readlink(link, buf, cap - 1);
    if (n <= 0) return 0;
    buf[n] = 0;
    return 1;
}

static int tracer_pid(void)
{
    FILE *f = fopen("/proc/self/status", "r");
    char line[256];
    int tracer = 0;
    if (!f) return 0;
    while (fgets(line, sizeof line, f))
        if (sscanf(line, "TracerPid: %d", &tracer) == 1) break;
    fclose(f);
    return tracer;
}

/* ---- kernel32 ---- */
BOOL IsDebuggerPresent(void) { return tracer_pid() != 0; }
BOOL CheckRemoteDebuggerPresent(void *process, BOOL *present) { *present = tracer_pid() != 0; return 1; }
void *GetCurrentProcess(void) { return INVALID_HANDLE; }

void *CreateToolhelp32Snapshot(uint32_t flags, uint32_t pid)
{
    Snapshot *s = calloc(1, sizeof *s);
    char path[4096];
    s->kind = KIND_SNAPSHOT;
    if (flags & 0x2) {
        DIR *d = opendir("/proc");
        struct dirent *e;
        while (d && (e = readdir(d)) && s->count < MAX_ITEMS) {
            char *end;
            unsigned long p = strtoul(e->d_name, &end, 10);
            if (*end || p == 0) continue;
            if (!exe_path((uint32_t)p, path, sizeof path)) {
                char comm[64];
                FILE *f;
                snprintf(comm, sizeof comm, "/proc/%lu/comm", p);
                if (!(f = fopen(comm, "r"))) continue;
                if (!fgets(path, sizeof path, f)) path[0] = 0;
                fclose(f);
                path[strcspn(path, "\n")] = 0;
            }
            s->pid[s->count] = (uint32_t)p;
            s->text[s->count++] = strdup(base_name(path));
        }
        if (d) closedir(d);
    } else {
        char maps[64], line[4096 + 128];
        FILE *f;
        snprintf(maps, sizeof maps, "/proc/%u/maps", pid ? pid : (uint32_t)getpid());
        if (!(f = fopen(maps, "r"))) { free(s); return INVALID_HANDLE; }
        while (fgets(line, sizeof line, f) && s->count < MAX_ITEMS) {
            char *file = strchr(line, '/');
            int seen = 0;
            if (!file) continue;
            file[strcspn(file, "\n")] = 0;
            for (int i = 0; i < s->count && !seen; i++) seen = strcmp(s->text[i], file) == 0;
            if (!seen) s->text[s->count++] = strdup(file);
        }
        fclose(f);
        /* The first module is the executable itself, as on Windows. */
        if (exe_path(pid ? pid : (uint32_t)getpid(), path, sizeof path))
            for (int i = 1; i < s->count; i++)
                if (strcmp(s->text[i], path) == 0) { char *t = s->text[0]; s->text[0] = s->text[i]; s->text[i] = t; }
    }
    return s;
}

static BOOL next_process(Snapshot *s, PROCESSENTRY32W *e)
{
    if (!s || s->next >= s->count) return 0;
    memset((char *)e + sizeof e->dwSize, 0, sizeof *e - sizeof e->dwSize);
    e->th32ProcessID = s->pid[s->next];
    widen(e->szExeFile, 260, s->text[s->next++]);
    return 1;
}
BOOL Process32FirstW(Snapshot *s, PROCESSENTRY32W *e) { s->next = 0; return next_process(s, e); }
BOOL Process32NextW(Snapshot *s, PROCESSENTRY32W *e) { return next_process(s, e); }

static BOOL next_module(Snapshot *s, MODULEENTRY32W *e)
{
    if (!s || s->next >= s->count) return 0;
    memset((char *)e + sizeof e->dwSize, 0, sizeof *e - sizeof e->dwSize);
    widen(e->szModule, 256, base_name(s->text[s->next]));
    widen(e->szExePath, 260, s->text[s->next++]);
    return 1;
}
BOOL Module32FirstW(Snapshot *s, MODULEENTRY32W *e) { s->next = 0; return next_module(s, e); }
BOOL Module32NextW(Snapshot *s, MODULEENTRY32W *e) { return next_module(s, e); }

void *OpenProcess(uint32_t desired, BOOL inherit, uint32_t pid)
{
    char dir[64];
    ProcessHandle *h;
    snprintf(dir, sizeof dir, "/proc/%u", pid);
    if (access(dir, F_OK) != 0) return NULL;
    h = malloc(sizeof *h);
    h->kind = KIND_PROCESS;
    h->pid = pid;
    return h;
}

BOOL QueryFullProcessImageNameW(ProcessHandle *h, uint32_t flags, WCHAR *name, uint32_t *size)
{
    char path[4096];
    if (!h || h == INVALID_HANDLE || !exe_path(h->pid, path, sizeof path) || strlen(path) + 1 > *size) return 0;
    widen(name, *size, path);
    *size = (uint32_t)strlen(path);
    return 1;
}

static uint32_t handle_pid(ProcessHandle *h)
{
    return h == INVALID_HANDLE ? (uint32_t)getpid() : (h && h->kind == KIND_PROCESS ? h->pid : 0);
}

uint32_t GetProcessId(ProcessHandle *h) { return handle_pid(h); }

uint32_t WaitForSingleObject(ProcessHandle *h, uint32_t ms)
{
    char dir[64];
    uint32_t pid = handle_pid(h);
    if (!pid) return 0xFFFFFFFF;
    snprintf(dir, sizeof dir, "/proc/%u", pid);
    for (uint32_t waited = 0; access(dir, F_OK) == 0; waited += 50) {
        if (waited >= ms) return 0x102; /* WAIT_TIMEOUT */
        usleep(50 * 1000);
    }
    return 0;
}

BOOL TerminateProcess(ProcessHandle *h, uint32_t code) { uint32_t pid = handle_pid(h); return pid && kill((pid_t)pid, SIGKILL) == 0; }
BOOL GetExitCodeProcess(ProcessHandle *h, uint32_t *code) { *code = 0; return handle_pid(h) != 0; }

BOOL CloseHandle(void *h)
{
    if (!h || h == INVALID_HANDLE) return 0;
    if (*(int *)h == KIND_SNAPSHOT) {
        Snapshot *s = h;
        for (int i = 0; i < s->count; i++) free(s->text[i]);
    }
    free(h);
    return 1;
}

void *CreateJobObjectW(void *attributes, const WCHAR *name) { return NULL; }
BOOL SetInformationJobObject(void *job, int cls, void *info, uint32_t size) { return 0; }
BOOL AssignProcessToJobObject(void *job, void *process) { return 0; }
BOOL CreateProcessW(const WCHAR *app, WCHAR *cmd, void *pa, void *ta, BOOL inherit, uint32_t flags,
                    void *env, const WCHAR *dir, void *si, void *pi) { return 0; }
uint32_t ResumeThread(void *thread) { return 0xFFFFFFFF; }

/* ---- ntdll ---- */
int32_t NtQueryInformationProcess(void *process, int cls, intptr_t *info, uint32_t len, uint32_t *ret)
{
    int tracer = tracer_pid();
    if (cls == 7) { *info = tracer; return 0; }                     /* ProcessDebugPort */
    if (cls == 0x1e) { *info = 0; return tracer ? 0 : (int32_t)0xC0000353; } /* ProcessDebugObjectHandle */
    if (cls == 0x1f) { *(uint32_t *)info = tracer ? 0 : 1; return 0; }      /* ProcessDebugFlags */
    return (int32_t)0xC0000003; /* STATUS_INVALID_INFO_CLASS */
}

/* ---- advapi32 ---- */
int32_t RegGetValueW(void *key, const WCHAR *sub, const WCHAR *value, uint32_t flags, uint32_t *type, void *data, uint32_t *size)
{
    if (type) *type = 0;
    return 2; /* ERROR_FILE_NOT_FOUND */
}

/* ---- user32 ---- */
BOOL EnumWindows(void *callback, intptr_t param) { return 1; }
int GetClassNameW(void *wnd, WCHAR *name, int max) { return 0; }
uint32_t GetWindowThreadProcessId(void *wnd, uint32_t *pid) { *pid = 0; return 0; }
BOOL ReleaseCapture(void) { return 1; }
intptr_t SendMessage(void *wnd, uint32_t msg, intptr_t w, intptr_t l) { return 0; }
intptr_t SendMessageW(void *wnd, uint32_t msg, intptr_t w, intptr_t l) { return 0; }
intptr_t SetClassLongPtrW(void *wnd, int index, intptr_t value) { return 0; }

/* ---- dwmapi ---- */
int32_t DwmSetWindowAttribute(void *wnd, uint32_t attr, const void *value, uint32_t size) { return 0; }

/* ---- ole32 ---- */
int32_t CoInitializeEx(void *reserved, uint32_t mode) { return (int32_t)0x80004001; } /* E_NOTIMPL */
void CoUninitialize(void) { }
int32_t CoCreateInstance(const void *clsid, void *outer, uint32_t ctx, const void *iid, void **ppv)
{
    *ppv = NULL;
    return (int32_t)0x80040154; /* REGDB_E_CLASSNOTREG */
}

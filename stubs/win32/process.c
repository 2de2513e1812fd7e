/* Stand-in (stubs/win32) for kernel32's error mode, processes and job objects, over Linux.
   A process is a fork: CREATE_SUSPENDED stops it (SIGSTOP) before it execs, ResumeThread continues it.
   A job is a watcher process holding the read end of a pipe: assignments and limit flags go down the pipe,
   and when the last handle closes or the owner dies the pipe ends, so the watcher kills the job's processes
   if KILL_ON_JOB_CLOSE is set; without SILENT_BREAKAWAY_OK the watcher follows what the members start. */
#define _GNU_SOURCE
#include <dirent.h>
#include <fcntl.h>
#include <poll.h>
#include <pthread.h>
#include <signal.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/syscall.h>
#include <sys/uio.h>
#include <sys/wait.h>
#include <time.h>
#include <unistd.h>
#include "win32.h"

#define KILL_ON_CLOSE 0x2000
#define SILENT_BREAKAWAY 0x1000
#define EXTENDED_LIMITS 9
#define EXTENDED_SIZE 144
#define MAX_PIDS 256

typedef struct { pid_t pid; int refs, suspended, reaped; DWORD code, terminated; } Proc;
typedef struct Job { int fd; pid_t watcher; DWORD flags; int count; pid_t pids[MAX_PIDS]; struct Job *next; } Job;
static DWORD error_mode;
static Job *jobs;
static pthread_mutex_t jobs_lock = PTHREAD_MUTEX_INITIALIZER;

EXPORT DWORD SetErrorMode(DWORD mode)
{
    DWORD previous = error_mode;
    error_mode = mode;
    return previous;
}

EXPORT HANDLE GetCurrentProcess(void) { return INVALID_HANDLE; }

static void close_from(int first)
{
    if (syscall(SYS_close_range, first, ~0U, 0) != 0)
        for (int fd = first; fd < 4096; fd++) close(fd);
}

/* Parent pid from /proc/<pid>/stat, with calls that are safe in a fork of a threaded process. */
static pid_t parent_of(const char *name)
{
    char path[64] = "/proc/", stat[512], *close_paren;
    int fd, n;
    strcat(strcat(path, name), "/stat");
    if ((fd = open(path, O_RDONLY)) < 0) return 0;
    n = read(fd, stat, sizeof stat - 1);
    close(fd);
    if (n <= 0) return 0;
    stat[n] = 0;
    close_paren = strrchr(stat, ')');
    return close_paren ? (pid_t)atoi(close_paren + 4) : 0;
}

/* Adds every descendant of the listed processes; with stop, stops each so it cannot start more meanwhile. */
static int add_descendants(pid_t *pids, int count, int stop)
{
    char buffer[4096];
    for (int grew = 1; grew && count < MAX_PIDS;) {
        int dir = open("/proc", O_RDONLY | O_DIRECTORY), n;
        grew = 0;
        if (dir < 0) break;
        while ((n = syscall(SYS_getdents64, dir, buffer, sizeof buffer)) > 0) {
            for (int at = 0; at < n; at += *(unsigned short *)(buffer + at + 16)) {
                char *name = buffer + at + 19;
                pid_t pid = atoi(name), parent;
                int known = 0;
                if (pid <= 0) continue;
                for (int i = 0; i < count; i++) known |= pids[i] == pid;
                if (known || !(parent = parent_of(name))) continue;
                for (int i = 0; i < count && !known; i++) known = pids[i] == parent;
                if (known && count < MAX_PIDS) { if (stop) kill(pid, SIGSTOP); pids[count++] = pid; grew = 1; }
            }
        }
        close(dir);
    }
    return count;
}

/* The watcher: reads {kind, value} pairs (1 = limit flags, 2 = a process id) until the pipe ends. */
static void watch(int fd)
{
    pid_t pids[MAX_PIDS];
    int32_t message[2];
    int count = 0;
    DWORD flags = 0;
    signal(SIGINT, SIG_IGN);
    signal(SIGHUP, SIG_IGN);
    struct pollfd wait = { fd, POLLIN, 0 };
    for (;;) {
        /* As on Windows, what a member starts joins the job unless it breaks away silently. */
        if (poll(&wait, 1, 50) == 0) {
            int alive = 0;
            for (int i = 0; i < count; i++) if (kill(pids[i], 0) == 0) pids[alive++] = pids[i];
            count = flags & SILENT_BREAKAWAY ? alive : add_descendants(pids, alive, 0);
            continue;
        }
        if (read(fd, message, sizeof message) != sizeof message) break;
        if (message[0] == 1) flags = (DWORD)message[1];
        else if (message[0] == 2 && count < MAX_PIDS) pids[count++] = message[1];
    }
    if (flags & KILL_ON_CLOSE) {
        if (!(flags & SILENT_BREAKAWAY)) count = add_descendants(pids, count, 1);
        for (int i = 0; i < count; i++) kill(pids[i], SIGKILL);
    }
    _exit(0);
}

static void close_job(void *obj)
{
    Job *job = obj;
    pthread_mutex_lock(&jobs_lock);
    for (Job **link = &jobs; *link; link = &(*link)->next) if (*link == job) { *link = job->next; break; }
    pthread_mutex_unlock(&jobs_lock);
    close(job->fd);
    waitpid(job->watcher, NULL, 0);
    free(job);
}

static HANDLE create_job(void)
{
    int ends[2];
    Job *job = calloc(1, sizeof *job);
    if (pipe2(ends, O_CLOEXEC) != 0) { free(job); win_error(8); return NULL; }
    job->watcher = fork();
    if (job->watcher == 0) {
        dup2(ends[0], 3);
        close_from(4);
        watch(3);
    }
    close(ends[0]);
    if (job->watcher < 0) { close(ends[1]); free(job); win_error(8); return NULL; }
    job->fd = ends[1];
    pthread_mutex_lock(&jobs_lock);
    job->next = jobs;
    jobs = job;
    pthread_mutex_unlock(&jobs_lock);
    return handle_new(H_JOB, job, close_job);
}

EXPORT HANDLE CreateJobObjectW(void *attributes, const WCHAR *name) { return create_job(); }
EXPORT HANDLE CreateJobObjectA(void *attributes, const char *name) { return create_job(); }
EXPORT HANDLE CreateJobObject(void *attributes, const WCHAR *name) { return create_job(); }

static BOOL send_job(Job *job, int32_t kind, int32_t value)
{
    int32_t message[2] = { kind, value };
    if (write(job->fd, message, sizeof message) == sizeof message) return TRUE;
    win_error(6);
    return FALSE;
}

EXPORT BOOL SetInformationJobObject(HANDLE handle, int kind, void *info, DWORD size)
{
    Job *job = handle_get(handle, H_JOB);
    if (!job) { win_error(6); return FALSE; }
    if (kind != EXTENDED_LIMITS || size < EXTENDED_SIZE) { win_error(kind != EXTENDED_LIMITS ? 87 : 24); return FALSE; }
    job->flags = *(DWORD *)((char *)info + 16);
    return send_job(job, 1, (int32_t)job->flags);
}

/* The job that holds a process, among the jobs this process has open. */
static Job *job_of(pid_t pid)
{
    Job *found = NULL;
    pthread_mutex_lock(&jobs_lock);
    for (Job *job = jobs; job && !found; job = job->next)
        for (int i = 0; i < job->count; i++) if (job->pids[i] == pid) found = job;
    pthread_mutex_unlock(&jobs_lock);
    return found;
}

EXPORT BOOL QueryInformationJobObject(HANDLE handle, int kind, void *info, DWORD size, DWORD *returned)
{
    Job *job = handle ? handle_get(handle, H_JOB) : job_of(getpid());
    if (!job) { win_error(6); return FALSE; }
    if (kind != EXTENDED_LIMITS || size < EXTENDED_SIZE) { win_error(kind != EXTENDED_LIMITS ? 87 : 24); return FALSE; }
    memset(info, 0, EXTENDED_SIZE);
    *(DWORD *)((char *)info + 16) = job->flags;
    if (returned) *returned = EXTENDED_SIZE;
    return TRUE;
}

/* Mono hands out its own process handles (Process.Handle): a MonoW32Handle of type 4 (process) whose
   "specific" data at offset 104 starts with the pid (Mono 6.8, w32handle.h and w32process-unix.c). The
   memory is read with process_vm_readv, so a value that is no such handle is refused, not dereferenced. */
static pid_t mono_process_pid(HANDLE handle)
{
    char data[112];
    void *specific;
    pid_t pid;
    struct iovec local = { data, sizeof data }, remote = { handle, sizeof data };
    if (process_vm_readv(getpid(), &local, 1, &remote, 1, 0) != sizeof data || *(int32_t *)data != 4) return 0;
    memcpy(&specific, data + 104, sizeof specific);
    local.iov_base = &pid; local.iov_len = sizeof pid; remote.iov_base = specific; remote.iov_len = sizeof pid;
    if (process_vm_readv(getpid(), &local, 1, &remote, 1, 0) != sizeof pid || pid <= 0 || kill(pid, 0) != 0) return 0;
    return pid;
}

static pid_t pid_of(HANDLE handle)
{
    Proc *proc = handle_get(handle, H_PROCESS);
    if (handle == INVALID_HANDLE) return getpid();
    return proc ? proc->pid : mono_process_pid(handle);
}

EXPORT BOOL IsProcessInJob(HANDLE process, HANDLE handle, BOOL *result)
{
    pid_t pid = pid_of(process);
    Job *job = handle ? handle_get(handle, H_JOB) : NULL;
    if (!pid || (handle && !job)) { win_error(6); return FALSE; }
    *result = FALSE;
    if (job) { for (int i = 0; i < job->count; i++) if (job->pids[i] == pid) *result = TRUE; }
    else *result = job_of(pid) != NULL;
    return TRUE;
}

EXPORT BOOL AssignProcessToJobObject(HANDLE handle, HANDLE process)
{
    Job *job = handle_get(handle, H_JOB);
    pid_t pid = pid_of(process);
    if (!job || !pid) { win_error(6); return FALSE; }
    if (job_of(pid)) { win_error(5); return FALSE; }
    if (job->count == MAX_PIDS) { win_error(8); return FALSE; }
    job->pids[job->count++] = pid;
    return send_job(job, 2, pid);
}

/* Splits a Windows command line by the argv rules: 2n backslashes before a quote give n and toggle
   quoting, 2n+1 give n and a literal quote, other backslashes are literal. */
static char **split_command(const char *line)
{
    size_t length = strlen(line);
    char **argv = calloc(length / 2 + 2, sizeof *argv), *out;
    int argc = 0;
    while (*line) {
        int quoted = 0;
        while (*line == ' ' || *line == '\t') line++;
        if (!*line) break;
        argv[argc++] = out = malloc(length + 1);
        for (; *line && (quoted || (*line != ' ' && *line != '\t')); line++) {
            size_t slashes = 0;
            while (line[slashes] == '\\') slashes++;
            if (line[slashes] == '"') {
                memset(out, '\\', slashes / 2);
                out += slashes / 2;
                line += slashes;
                if (slashes % 2) *out++ = '"';
                else if (quoted && line[1] == '"') { *out++ = '"'; line++; }
                else quoted = !quoted;
            } else if (slashes) {
                memset(out, '\\', slashes);
                out += slashes;
                line += slashes - 1;
            } else *out++ = *line;
        }
        *out = 0;
    }
    return argv;
}

static void close_process(void *obj)
{
    Proc *proc = obj;
    if (!proc->reaped && waitpid(proc->pid, NULL, WNOHANG) == proc->pid) proc->reaped = 1;
    if (--proc->refs == 0) free(proc);
}

typedef struct { HANDLE process, thread; DWORD process_id, thread_id; } ProcessInformation;

EXPORT BOOL CreateProcessW(const WCHAR *application, WCHAR *command, void *process_attributes, void *thread_attributes,
    BOOL inherit, DWORD flags, void *environment, const WCHAR *directory, void *startup, ProcessInformation *info)
{
    char *path = linux_path(application), *line = utf8_from_wide(command), *cwd = directory ? linux_path(directory) : NULL;
    char *full = NULL, **argv;
    extern char **environ;
    Proc *proc;
    if (!path || !line || (directory && !cwd)) { free(path); free(line); free(cwd); win_error(path ? 267 : 2); return FALSE; }
    /* A relative program name is found from this process's current directory, before the child moves. */
    if (path[0] != '/') { char *here = getcwd(NULL, 0); asprintf(&full, "%s/%s", here, path); free(here); free(path); path = full; }
    if (access(path, X_OK) != 0 || (cwd && access(cwd, X_OK) != 0)) { win_error(access(path, X_OK) ? (access(path, F_OK) ? 2 : 5) : 267); free(path); free(line); free(cwd); return FALSE; }
    argv = split_command(line);
    proc = calloc(1, sizeof *proc);
    proc->pid = fork();
    if (proc->pid == 0) {
        sigset_t all;
        sigemptyset(&all);
        sigprocmask(SIG_SETMASK, &all, NULL);
        signal(SIGPIPE, SIG_DFL);
        close_from(3);
        if (cwd && chdir(cwd) != 0) _exit(127);
        if (flags & 0x4) raise(SIGSTOP);
        execve(path, argv, environ);
        _exit(127);
    }
    for (int i = 0; argv[i]; i++) free(argv[i]);
    free(argv); free(path); free(line); free(cwd);
    if (proc->pid < 0) { free(proc); win_error(8); return FALSE; }
    if (flags & 0x4) { int status; waitpid(proc->pid, &status, WUNTRACED); proc->suspended = 1; }
    proc->refs = 2;
    info->process = handle_new(H_PROCESS, proc, close_process);
    info->thread = handle_new(H_THREAD, proc, close_process);
    info->process_id = info->thread_id = (DWORD)proc->pid;
    return TRUE;
}

/* A handle to a process this one did not start (the host's Builder worker adopts its child by pid). */
EXPORT HANDLE OpenProcess(DWORD access, BOOL inherit, DWORD pid)
{
    Proc *proc;
    if (pid == 0 || kill((pid_t)pid, 0) != 0) { win_error(87); return NULL; }
    proc = calloc(1, sizeof *proc);
    proc->pid = (pid_t)pid;
    proc->refs = 1;
    return handle_new(H_PROCESS, proc, close_process);
}

EXPORT DWORD ResumeThread(HANDLE thread)
{
    Proc *proc = handle_get(thread, H_THREAD);
    if (!proc) { win_error(6); return 0xFFFFFFFF; }
    if (!proc->suspended) return 0;
    proc->suspended = 0;
    kill(proc->pid, SIGCONT);
    return 1;
}

/* Reaps the process if it has ended; TRUE once it has. */
static int ended(Proc *proc)
{
    int status;
    if (!proc->reaped && waitpid(proc->pid, &status, WNOHANG) == proc->pid) {
        proc->reaped = 1;
        if (proc->terminated) return 1;
        proc->code = WIFEXITED(status) ? (DWORD)WEXITSTATUS(status) : 1;
    }
    return proc->reaped;
}

EXPORT DWORD WaitForSingleObject(HANDLE handle, DWORD milliseconds)
{
    Proc *proc = handle_get(handle, H_PROCESS);
    struct timespec tick = { 0, 10000000 };
    if (!proc) { win_error(6); return 0xFFFFFFFF; }
    for (DWORD waited = 0; !ended(proc); waited += 10) {
        if (milliseconds != 0xFFFFFFFF && waited >= milliseconds) return 258;
        nanosleep(&tick, NULL);
    }
    return 0;
}

EXPORT BOOL GetExitCodeProcess(HANDLE handle, DWORD *code)
{
    Proc *proc = handle_get(handle, H_PROCESS);
    if (!proc) { win_error(6); return FALSE; }
    *code = ended(proc) ? proc->code : 259; /* STILL_ACTIVE */
    return TRUE;
}

EXPORT BOOL TerminateProcess(HANDLE handle, DWORD code)
{
    Proc *proc = handle_get(handle, H_PROCESS);
    if (!proc) { win_error(6); return FALSE; }
    if (ended(proc)) { win_error(5); return FALSE; }
    if (!proc->terminated) { proc->terminated = 1; proc->code = code; }
    kill(proc->pid, SIGKILL);
    return TRUE;
}

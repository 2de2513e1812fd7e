/* Stand-in (stubs/win32): kill-on-close job objects for the desktop host's Builder worker.
   // shared: also needed by process.c (CreateJobObjectW, SetInformationJobObject,
   // AssignProcessToJobObject, OpenProcess); drop this file once process.c answers them.
   A job follows its processes and, like a Windows job, every process they start: a watcher adds the
   children of members as they appear (so descendants stay members after their parent exits). With
   JOB_OBJECT_LIMIT_KILL_ON_JOB_CLOSE, closing the job's last handle kills every member. */
#define _GNU_SOURCE
#include <dirent.h>
#include <pthread.h>
#include <signal.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <unistd.h>
#include "win32.h"

typedef struct {
    pthread_mutex_t lock;
    pthread_t watcher;
    int stop, kill_on_close, count;
    pid_t members[1024];
} Job;

static int member(Job *job, pid_t pid)
{
    for (int i = 0; i < job->count; i++) if (job->members[i] == pid) return 1;
    return 0;
}

static pid_t parent_of(pid_t pid)
{
    char path[64], line[512], *end;
    FILE *file;
    int parent = 0;
    snprintf(path, sizeof path, "/proc/%d/stat", (int)pid);
    if (!(file = fopen(path, "r"))) return 0;
    if (fgets(line, sizeof line, file) && (end = strrchr(line, ')'))) sscanf(end + 1, " %*c %d", &parent);
    fclose(file);
    return parent;
}

static void *watch(void *argument)
{
    Job *job = argument;
    while (!__atomic_load_n(&job->stop, __ATOMIC_SEQ_CST)) {
        DIR *processes = opendir("/proc");
        struct dirent *entry;
        while (processes && (entry = readdir(processes))) {
            pid_t pid = (pid_t)atoi(entry->d_name), parent;
            if (pid <= 0) continue;
            parent = parent_of(pid);
            pthread_mutex_lock(&job->lock);
            if (parent > 0 && member(job, parent) && !member(job, pid) && job->count < 1024) job->members[job->count++] = pid;
            pthread_mutex_unlock(&job->lock);
        }
        if (processes) closedir(processes);
        usleep(50000);
    }
    return NULL;
}

static void job_close(void *object)
{
    Job *job = object;
    __atomic_store_n(&job->stop, 1, __ATOMIC_SEQ_CST);
    pthread_join(job->watcher, NULL);
    if (job->kill_on_close) for (int i = 0; i < job->count; i++) kill(job->members[i], SIGKILL);
    free(job);
}

EXPORT HANDLE CreateJobObjectW(void *security, const WCHAR *name)
{
    Job *job = calloc(1, sizeof *job);
    HANDLE handle;
    (void)security;
    if (name) { free(job); win_error(50); return NULL; } /* named jobs are not supported */
    pthread_mutex_init(&job->lock, NULL);
    if (pthread_create(&job->watcher, NULL, watch, job) != 0) { free(job); win_error(8); return NULL; }
    if (!(handle = handle_new(H_JOB, job, job_close))) job_close(job);
    return handle;
}

/* Classes 2 (basic) and 9 (extended) carry LimitFlags at offset 16. */
EXPORT BOOL SetInformationJobObject(HANDLE handle, int kind, void *information, DWORD length)
{
    Job *job = handle_get(handle, H_JOB);
    if (!job) { win_error(6); return FALSE; }
    if ((kind != 2 && kind != 9) || length < 20) { win_error(87); return FALSE; }
    job->kill_on_close = (*(uint32_t *)((char *)information + 16) & 0x2000) != 0;
    return TRUE;
}

static void no_close(void *object) { (void)object; }

EXPORT HANDLE OpenProcess(DWORD access, BOOL inherit, DWORD pid)
{
    (void)access; (void)inherit;
    if (pid == 0 || kill((pid_t)pid, 0) != 0) { win_error(87); return NULL; }
    return handle_new(H_PROCESS, (void *)(intptr_t)pid, no_close);
}

EXPORT BOOL AssignProcessToJobObject(HANDLE handle, HANDLE process)
{
    Job *job = handle_get(handle, H_JOB);
    pid_t pid = (pid_t)(intptr_t)handle_get(process, H_PROCESS);
    if (!job || pid <= 0) { win_error(6); return FALSE; }
    pthread_mutex_lock(&job->lock);
    if (!member(job, pid) && job->count < 1024) job->members[job->count++] = pid;
    pthread_mutex_unlock(&job->lock);
    return TRUE;
}

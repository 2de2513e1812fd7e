/* Stand-in for the SOLIDWORKS application process (SLDWORKS.exe): the one CAD process of the user's
   session that the bridge finds by name (Process.GetProcessesByName("SLDWORKS")) and attaches to
   (SolidWorks.StandIn.StandInApplication.Attach(pid)). It owns the CAD frame window and its view window in
   the stubs/win32 window table, shown normal and in front. It runs until it is ended (SIGTERM, SIGINT) or
   its frame window is destroyed; its windows go with it. Usage: SLDWORKS [left top width height] */
#include <signal.h>
#include <stdio.h>
#include <stdlib.h>
#include <unistd.h>
#include "win32.h"

HANDLE CreateWindowExW(DWORD, const WCHAR *, const WCHAR *, DWORD, int, int, int, int, HANDLE, HANDLE, HANDLE, void *);
BOOL DestroyWindow(HANDLE);
BOOL IsWindow(HANDLE);
BOOL ShowWindow(HANDLE, int);

static volatile sig_atomic_t stopping;
static void stop(int signal) { stopping = 1; }

int main(int argc, char **argv)
{
    static const WCHAR frameClass[] = { 'S', 'l', 'd', 'W', 'o', 'r', 'k', 's', 0 }, viewClass[] = { 'V', 'i', 'e', 'w', 0 };
    int left = argc > 4 ? atoi(argv[1]) : 100, top = argc > 4 ? atoi(argv[2]) : 100;
    int width = argc > 4 ? atoi(argv[3]) : 1280, height = argc > 4 ? atoi(argv[4]) : 800;
    HANDLE frame = CreateWindowExW(0, frameClass, frameClass, 0x00CF0000 /*WS_OVERLAPPEDWINDOW*/, left, top, width, height, NULL, NULL, NULL, NULL);
    HANDLE view = frame ? CreateWindowExW(0, viewClass, NULL, 0x50000000 /*WS_CHILD | WS_VISIBLE*/, 0, 0, width, height, frame, NULL, NULL, NULL) : NULL;
    if (!view) { fprintf(stderr, "SLDWORKS: the window table is unavailable\n"); return 1; }
    signal(SIGTERM, stop);
    signal(SIGINT, stop);
    ShowWindow(frame, 1 /*SW_SHOWNORMAL*/);
    printf("%d %ld %ld\n", (int)getpid(), (long)(intptr_t)frame, (long)(intptr_t)view);
    fflush(stdout);
    while (!stopping && IsWindow(frame)) usleep(100000);
    DestroyWindow(frame);
    return 0;
}

/* Stand-in for the Windows Mobile device's coredll.dll, built to libcoredll.so. A named event is
   a file in the temporary folder that the holder keeps locked; CeRunAppAtTime prints what it was
   asked and schedules nothing. */
#include <errno.h>
#include <fcntl.h>
#include <stdio.h>
#include <stdlib.h>
#include <sys/file.h>
#include <unistd.h>

#define ERROR_ALREADY_EXISTS 183

typedef struct {
    unsigned short wYear, wMonth, wDayOfWeek, wDay, wHour, wMinute, wSecond, wMilliseconds;
} SYSTEMTIME;

long CreateEvent(void *attributes, int manualReset, int initialState, const char *name)
{
    char path[4096];
    const char *tmp = getenv("TMPDIR");
    snprintf(path, sizeof path, "%s/%s.event", tmp ? tmp : "/tmp", name);
    int fd = open(path, O_RDWR | O_CREAT, 0666);
    int held = flock(fd, LOCK_EX | LOCK_NB) != 0;
    errno = held ? ERROR_ALREADY_EXISTS : 0;
    return fd;
}

int CloseHandle(long handle)
{
    return close((int)handle) == 0;
}

int CeRunAppAtTime(const char *app, const SYSTEMTIME *time)
{
    printf("CeRunAppAtTime %s %04d-%02d-%02d %02d:%02d:%02d\n", app, time->wYear, time->wMonth,
           time->wDay, time->wHour, time->wMinute, time->wSecond);
    fflush(stdout);
    return 1;
}

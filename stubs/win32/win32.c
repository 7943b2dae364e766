/*
 * Stand-in for the few Win32 functions that the project P/Invokes (winmm.dll, kernel32.dll),
 * so that they run under Mono on Linux. Mono maps the DLL names to this library through the
 * <dllmap> entries in Selvirel.dll.config. Each function does the nearest Linux equivalent.
 */
#define _GNU_SOURCE
#include <unistd.h>
#include <sys/syscall.h>

typedef struct { unsigned int wPeriodMin, wPeriodMax; } TIMECAPS;

/* Linux timers already have sub-millisecond resolution: nothing to raise or lower. */
unsigned int timeBeginPeriod(unsigned int period) { (void)period; return 0; }
unsigned int timeEndPeriod(unsigned int period) { (void)period; return 0; }

int timeGetDevCaps(TIMECAPS *caps, unsigned int size)
{
    if (!caps || size < sizeof(TIMECAPS)) return 97; /* TIMERR_NOCANDO */
    caps->wPeriodMin = 1;
    caps->wPeriodMax = 1000000;
    return 0;
}

/* The OS thread id, as ProcessThread.Id reports it. */
int GetCurrentThreadId(void) { return (int)syscall(SYS_gettid); }

/* Console modes: a Linux terminal has no QuickEdit or other Win32 console modes to change, so
 * the mode reads as none and setting one succeeds. The handle is the file descriptor. */
long GetStdHandle(int nStdHandle) { return nStdHandle == -10 ? 0 : nStdHandle == -11 ? 1 : 2; }
int GetConsoleMode(long handle, unsigned int *mode) { (void)handle; if (mode) *mode = 0; return 1; }
int SetConsoleMode(long handle, unsigned int mode) { (void)handle; (void)mode; return 1; }

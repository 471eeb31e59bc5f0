/*
 * Stand-in for the two kernel32.dll calls that PTRServer and PTRClient make,
 * for running under Mono on Linux: a performance counter over the monotonic
 * clock, in nanoseconds. Built as libkernel32.so by Masslets.csproj.
 */
#include <time.h>

short QueryPerformanceFrequency(long long *x)
{
    *x = 1000000000LL;
    return 1;
}

short QueryPerformanceCounter(long long *x)
{
    struct timespec ts;
    if (clock_gettime(CLOCK_MONOTONIC, &ts) != 0)
        return 0;
    *x = (long long)ts.tv_sec * 1000000000LL + ts.tv_nsec;
    return 1;
}

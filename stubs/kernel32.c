/* Stand-in for the three Windows kernel32 functions that HiResTimer and
   ImageProcessing/Cpu/IPLclass.cs import, so that they run under Mono on Linux.
   Built into libkernel32stub.so; BraroTec.Peldarel.Imaging.dll.config maps
   kernel32.dll to it. */
#include <stdint.h>
#include <string.h>
#include <time.h>

/* Counter in nanoseconds of the monotonic clock. */
int QueryPerformanceCounter(int64_t *count)
{
    struct timespec ts;
    if (clock_gettime(CLOCK_MONOTONIC, &ts) != 0)
        return 0;
    *count = (int64_t)ts.tv_sec * 1000000000LL + ts.tv_nsec;
    return 1;
}

int QueryPerformanceFrequency(int64_t *frequency)
{
    *frequency = 1000000000LL;
    return 1;
}

void RtlMoveMemory(void *dest, const void *src, uint32_t length)
{
    memmove(dest, src, length);
}

/* Stand-in for kernel32.dll's GlobalMemoryStatus, which SignalStudio.StaticMethods.AvailablePhysicalMemory
 * (SignalStudio.Models, 001) calls through DllImport to size waveforms in memory. Not Windows: it fills the
 * MEMORYSTATUS struct (001's MEMORYSTATUS.cs: two uint32 then six uint64, 56 bytes) from Linux's /proc/meminfo.
 * Mapped by SignalStudio.Models.dll.config (a dllentry for this one function; the other kernel32 functions stay as
 * Mono maps them). */
#include <stdint.h>
#include <stdio.h>
#include <string.h>
#include <sys/resource.h>

typedef struct {
    uint32_t dwLength;
    uint32_t dwMemoryLoad;
    uint64_t dwTotalPhys;
    uint64_t dwAvailPhys;
    uint64_t dwTotalPageFile;
    uint64_t dwAvailPageFile;
    uint64_t dwTotalVirtual;
    uint64_t dwAvailVirtual;
} MEMORYSTATUS;

_Static_assert(sizeof(MEMORYSTATUS) == 56, "MEMORYSTATUS is 56 bytes");

/* Value in bytes of a "Name:   123 kB" line of a /proc file, or -1. */
static int64_t proc_value(const char *file, const char *name)
{
    FILE *f = fopen(file, "r");
    if (f == NULL) {
        return -1;
    }
    char line[256];
    size_t nameLength = strlen(name);
    int64_t result = -1;
    while (fgets(line, sizeof line, f) != NULL) {
        if (strncmp(line, name, nameLength) == 0 && line[nameLength] == ':') {
            unsigned long long v = 0;
            char unit[8] = "";
            if (sscanf(line + nameLength + 1, "%llu %7s", &v, unit) >= 1) {
                result = (int64_t)v * (strcmp(unit, "kB") == 0 ? 1024 : 1);
            }
            break;
        }
    }
    fclose(f);
    return result;
}

void GlobalMemoryStatus(MEMORYSTATUS *lpBuffer)
{
    if (lpBuffer == NULL) {
        return;
    }
    int64_t total = proc_value("/proc/meminfo", "MemTotal");
    int64_t avail = proc_value("/proc/meminfo", "MemAvailable");
    if (avail < 0) {
        int64_t freeMem = proc_value("/proc/meminfo", "MemFree");
        int64_t buffers = proc_value("/proc/meminfo", "Buffers");
        int64_t cached = proc_value("/proc/meminfo", "Cached");
        avail = (freeMem > 0 ? freeMem : 0) + (buffers > 0 ? buffers : 0) + (cached > 0 ? cached : 0);
    }
    int64_t swapTotal = proc_value("/proc/meminfo", "SwapTotal");
    int64_t swapFree = proc_value("/proc/meminfo", "SwapFree");
    if (total < 0) total = 0;
    if (avail > total) avail = total;
    if (swapTotal < 0) swapTotal = 0;
    if (swapFree < 0) swapFree = 0;

    /* the user address space: the address-space limit if one is set, else 128 TiB as on 64-bit Windows */
    uint64_t totalVirtual = 1ULL << 47;
    struct rlimit limit;
    if (getrlimit(RLIMIT_AS, &limit) == 0 && limit.rlim_cur != RLIM_INFINITY && limit.rlim_cur < totalVirtual) {
        totalVirtual = limit.rlim_cur;
    }
    int64_t used = proc_value("/proc/self/status", "VmSize");
    uint64_t availVirtual = (used > 0 && (uint64_t)used < totalVirtual) ? totalVirtual - (uint64_t)used : 0;

    lpBuffer->dwLength = (uint32_t)sizeof(MEMORYSTATUS);
    lpBuffer->dwMemoryLoad = total > 0 ? (uint32_t)(100 * (total - avail) / total) : 0;
    lpBuffer->dwTotalPhys = (uint64_t)total;
    lpBuffer->dwAvailPhys = (uint64_t)avail;
    lpBuffer->dwTotalPageFile = (uint64_t)(total + swapTotal);
    lpBuffer->dwAvailPageFile = (uint64_t)(avail + swapFree);
    lpBuffer->dwTotalVirtual = totalVirtual;
    lpBuffer->dwAvailVirtual = availVirtual;
}

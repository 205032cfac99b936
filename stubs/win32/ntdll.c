/* Stand-in for ntdll.dll (see kernel32.c): processor frequencies of this machine, in the layouts
 * Windows gives them. Maximum and current MHz come from cpufreq where the kernel has it, else from
 * /proc/cpuinfo; each processor's time (/proc/stat) counts as spent at its current frequency. */
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <unistd.h>
#include "win32.h"

#define PROCESSOR_INFORMATION 11
#define SYSTEM_PROCESSOR_PERFORMANCE_DISTRIBUTION 100
#define STATUS_SUCCESS 0
#define STATUS_INVALID_INFO_CLASS 0xC0000003u
#define STATUS_INFO_LENGTH_MISMATCH 0xC0000004u
#define DISTRIBUTION_SIZE 40 /* a processor's entry, room for two frequency states */

typedef struct {
    DWORD Number, MaxMhz, CurrentMhz, MhzLimit, MaxIdleState, CurrentIdleState;
} PROCESSOR_POWER_INFORMATION;

static int processor_count(void)
{
    return (int)sysconf(_SC_NPROCESSORS_ONLN);
}

/* cpufreq's value in kHz as MHz, or 0 when the kernel has none. */
static DWORD cpufreq_mhz(int cpu, const char *name)
{
    char path[128];
    unsigned long khz = 0;
    snprintf(path, sizeof path, "/sys/devices/system/cpu/cpu%d/cpufreq/%s", cpu, name);
    FILE *file = fopen(path, "r");
    if (file) {
        if (fscanf(file, "%lu", &khz) != 1)
            khz = 0;
        fclose(file);
    }
    return (DWORD)(khz / 1000);
}

/* The "cpu MHz" line of the processor in /proc/cpuinfo. */
static DWORD cpuinfo_mhz(int cpu)
{
    char line[256];
    int current = -1;
    double mhz = 0;
    FILE *file = fopen("/proc/cpuinfo", "r");
    if (!file)
        return 0;
    while (fgets(line, sizeof line, file)) {
        if (strncmp(line, "processor", 9) == 0)
            current = atoi(strchr(line, ':') + 1);
        else if (current == cpu && strncmp(line, "cpu MHz", 7) == 0) {
            mhz = atof(strchr(line, ':') + 1);
            break;
        }
    }
    fclose(file);
    return (DWORD)(mhz + 0.5);
}

static DWORD max_mhz(int cpu)
{
    DWORD mhz = cpufreq_mhz(cpu, "cpuinfo_max_freq");
    return mhz ? mhz : cpuinfo_mhz(cpu);
}

static DWORD current_mhz(int cpu)
{
    DWORD mhz = cpufreq_mhz(cpu, "scaling_cur_freq");
    return mhz ? mhz : cpuinfo_mhz(cpu);
}

/* The processor's ticks so far, all states together, from its "cpuN" line of /proc/stat. */
static uint64_t processor_ticks(int cpu)
{
    char line[512], name[16];
    uint64_t total = 0;
    snprintf(name, sizeof name, "cpu%d ", cpu);
    FILE *file = fopen("/proc/stat", "r");
    if (!file)
        return 0;
    while (fgets(line, sizeof line, file)) {
        if (strncmp(line, name, strlen(name)) == 0) {
            char *cursor = line + strlen(name);
            char *end;
            for (unsigned long long value; (value = strtoull(cursor, &end, 10)), end != cursor; cursor = end)
                total += value;
            break;
        }
    }
    fclose(file);
    return total;
}

uint32_t NtPowerInformation(int level, void *input, int inputSize, void *output, int outputSize)
{
    (void)input;
    (void)inputSize;
    if (level != PROCESSOR_INFORMATION)
        return STATUS_INVALID_INFO_CLASS;
    PROCESSOR_POWER_INFORMATION *info = output;
    int count = outputSize / (int)sizeof *info;
    for (int cpu = 0; cpu < count && cpu < processor_count(); cpu++) {
        memset(&info[cpu], 0, sizeof info[cpu]);
        info[cpu].Number = (DWORD)cpu;
        info[cpu].MaxMhz = info[cpu].MhzLimit = max_mhz(cpu);
        info[cpu].CurrentMhz = current_mhz(cpu);
    }
    return STATUS_SUCCESS;
}

/* Layout: processor count, one offset per processor, then per processor its number, its state
 * count (1 here) and states of 16 bytes: hits (8 bytes) and the percent of maximum frequency. */
uint32_t NtQuerySystemInformation(int informationClass, void *information, int length, int *returnLength)
{
    if (informationClass != SYSTEM_PROCESSOR_PERFORMANCE_DISTRIBUTION)
        return STATUS_INVALID_INFO_CLASS;
    int count = processor_count();
    int header = 4 * (1 + count);
    int needed = header + count * DISTRIBUTION_SIZE;
    *returnLength = needed;
    if (length < needed || !information)
        return STATUS_INFO_LENGTH_MISMATCH;
    unsigned char *buffer = information;
    memset(buffer, 0, (size_t)needed);
    memcpy(buffer, &count, 4);
    for (int cpu = 0; cpu < count; cpu++) {
        int offset = header + cpu * DISTRIBUTION_SIZE;
        uint32_t states = 1;
        uint64_t hits = processor_ticks(cpu);
        DWORD max = max_mhz(cpu);
        memcpy(buffer + 4 * (1 + cpu), &offset, 4);
        memcpy(buffer + offset, &cpu, 4);
        memcpy(buffer + offset + 4, &states, 4);
        memcpy(buffer + offset + 8, &hits, 8);
        buffer[offset + 16] = (unsigned char)(max ? (100 * current_mhz(cpu) + max / 2) / max : 100);
    }
    return STATUS_SUCCESS;
}

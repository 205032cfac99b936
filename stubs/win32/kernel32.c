/*
 * Stand-in for the kernel32.dll functions the suite calls, for running it under Mono on Linux.
 * Mono resolves kernel32.dll in its own process, so this library is loaded with LD_PRELOAD.
 * Each function does the real thing where Linux has one; otherwise it answers as a Windows
 * machine whose one user is logged on in session 1 with first-run setup complete.
 */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <fcntl.h>
#include <limits.h>
#include <signal.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/socket.h>
#include <sys/utsname.h>
#include <unistd.h>
#include "win32.h"

#define MOVEFILE_DELAY_UNTIL_REBOOT 4
#define APPMODEL_ERROR_NO_PACKAGE 15700
#define PACKAGE_VARIABLE "PACKAGE_FAMILY_NAME="

/* Only the delay-until-reboot form is called. Windows records the path for deletion at the next
 * start; this machine keeps no such list, so the request is accepted and nothing is recorded. */
BOOL MoveFileExW(const WCHAR *existing, const WCHAR *newName, DWORD flags)
{
    (void)existing;
    (void)newName;
    return (flags & MOVEFILE_DELAY_UNTIL_REBOOT) ? TRUE : FALSE;
}

BOOL CreateHardLink(const char *fileName, const char *existingFileName, void *securityAttributes)
{
    (void)securityAttributes;
    char target[4096], source[4096];
    snprintf(target, sizeof target, "%s", fileName);
    snprintf(source, sizeof source, "%s", existingFileName);
    linux_path(target);
    linux_path(source);
    if (link(source, target) != 0)
        FAIL(ERROR_ACCESS_DENIED);
    return TRUE;
}

BOOL OOBEComplete(BOOL *isOobeComplete)
{
    *isOobeComplete = TRUE;
    return TRUE;
}

/* This process runs natively (no WOW64); the machine is the one uname names. */
BOOL IsWow64Process2(HANDLE process, uint16_t *processMachine, uint16_t *nativeMachine)
{
    (void)process;
    struct utsname name;
    uname(&name);
    *processMachine = 0;
    *nativeMachine = strcmp(name.machine, "aarch64") == 0 ? 0xAA64 : strcmp(name.machine, "x86_64") == 0 ? 0x8664 : 0x14C;
    return TRUE;
}

/* The answer of 64-bit Windows; called (CharSet.Auto, so narrow) to tell a 64-bit system. */
DWORD GetSystemWow64Directory(char *buffer, DWORD size)
{
    static const char folder[] = "C:\\Windows\\SysWOW64";
    if (size < sizeof folder)
        return sizeof folder;
    memcpy(buffer, folder, sizeof folder);
    return sizeof folder - 1;
}

DWORD WTSGetActiveConsoleSessionId(void)
{
    return 1;
}

BOOL CloseHandle(HANDLE handle)
{
    (void)handle;
    return TRUE;
}

/* Under Mono a named pipe is a Unix socket, and the pipe handle is its descriptor: the peer's
 * credentials give the client's process id. */
BOOL GetNamedPipeClientProcessId(HANDLE pipe, DWORD *clientProcessId)
{
    struct ucred cred;
    socklen_t length = sizeof cred;
    if (getsockopt((int)(intptr_t)pipe, SOL_SOCKET, SO_PEERCRED, &cred, &length) != 0)
        FAIL(ERROR_INVALID_HANDLE);
    *clientProcessId = (DWORD)cred.pid;
    return TRUE;
}

HANDLE OpenProcess(DWORD access, BOOL inherit, DWORD pid)
{
    (void)access;
    (void)inherit;
    if (pid == 0 || (kill((pid_t)pid, 0) != 0 && errno != EPERM)) {
        errno = ERROR_INVALID_PARAMETER;
        return NULL;
    }
    return (HANDLE)(intptr_t)pid;
}

/* Reads /proc/<pid>/<name> whole; NUL-separated entries stay as they are. */
static size_t read_proc(int pid, const char *name, char *buffer, size_t size)
{
    char path[64];
    snprintf(path, sizeof path, "/proc/%d/%s", pid, name);
    int fd = open(path, O_RDONLY);
    if (fd < 0)
        return 0;
    size_t total = 0;
    ssize_t n;
    while (total + 1 < size && (n = read(fd, buffer + total, size - 1 - total)) > 0)
        total += (size_t)n;
    close(fd);
    buffer[total] = 0;
    return total;
}

static int ends_with_exe(const char *arg)
{
    size_t n = strlen(arg);
    return n > 4 && strcasecmp(arg + n - 4, ".exe") == 0;
}

/* The program the process runs. Under Mono the process is mono itself, so the answer is the
 * first .exe on its command line other than mono-service.exe, which hosts a service. */
BOOL QueryFullProcessImageNameW(HANDLE process, DWORD flags, WCHAR *exeName, DWORD *size)
{
    (void)flags;
    int pid = HANDLE_PID(process);
    char cmdline[8192], image[2 * PATH_MAX], link[64];
    image[0] = 0;
    size_t length = read_proc(pid, "cmdline", cmdline, sizeof cmdline);
    for (size_t i = 0; i < length; i += strlen(cmdline + i) + 1) {
        const char *arg = cmdline + i;
        const char *base = strrchr(arg, '/') ? strrchr(arg, '/') + 1 : arg;
        if (i > 0 && ends_with_exe(arg) && strcasecmp(base, "mono-service.exe") != 0) {
            if (arg[0] == '/')
                snprintf(image, sizeof image, "%s", arg);
            else {
                char cwd[PATH_MAX];
                snprintf(link, sizeof link, "/proc/%d/cwd", pid);
                ssize_t n = readlink(link, cwd, sizeof cwd - 1);
                cwd[n > 0 ? n : 0] = 0;
                snprintf(image, sizeof image, "%s/%s", cwd, arg);
            }
            break;
        }
    }
    if (!image[0]) {
        snprintf(link, sizeof link, "/proc/%d/exe", pid);
        ssize_t n = readlink(link, image, sizeof image - 1);
        if (n <= 0)
            FAIL(ERROR_INVALID_HANDLE);
        image[n] = 0;
    }
    if (strlen(image) + 1 > *size)
        FAIL(ERROR_INSUFFICIENT_BUFFER);
    *size = (DWORD)to_utf16(image, exeName, *size);
    return TRUE;
}

/* A process's package identity is the PACKAGE_FAMILY_NAME variable of its environment, so a run
 * can play a packaged app. */
long GetPackageFamilyName(HANDLE process, uint32_t *length, WCHAR *name)
{
    char environ[65536];
    size_t total = read_proc(HANDLE_PID(process), "environ", environ, sizeof environ);
    size_t prefix = strlen(PACKAGE_VARIABLE);
    for (size_t i = 0; i < total; i += strlen(environ + i) + 1) {
        if (strncmp(environ + i, PACKAGE_VARIABLE, prefix) == 0) {
            const char *value = environ + i + prefix;
            uint32_t needed = (uint32_t)strlen(value) + 1;
            if (name == NULL || *length < needed) {
                *length = needed;
                return ERROR_INSUFFICIENT_BUFFER;
            }
            *length = (uint32_t)to_utf16(value, name, *length) + 1;
            return 0;
        }
    }
    return APPMODEL_ERROR_NO_PACKAGE;
}

#define RSMB 0x52534D42
#define SMBIOS_TABLE_MAX 65536

/* The SMBIOS structure table: the machine's own, else the firmware stand-in smbios.txt beside
 * this library (hex after its first line). The version comes from the machine's entry point
 * ("_SM3_" or "_SM_"); the stand-in is written to SMBIOS 3.2. */
static size_t read_smbios(uint8_t *table, uint8_t *major, uint8_t *minor)
{
    uint8_t entry[32];
    int fd = open("/sys/firmware/dmi/tables/DMI", O_RDONLY);
    if (fd >= 0) {
        ssize_t n = read(fd, table, SMBIOS_TABLE_MAX);
        close(fd);
        fd = open("/sys/firmware/dmi/tables/smbios_entry_point", O_RDONLY);
        ssize_t e = fd < 0 ? 0 : read(fd, entry, sizeof entry);
        if (fd >= 0)
            close(fd);
        int v3 = e > 8 && memcmp(entry, "_SM3_", 5) == 0;
        *major = e > 8 ? entry[v3 ? 7 : 6] : 0;
        *minor = e > 8 ? entry[v3 ? 8 : 7] : 0;
        return n > 0 ? (size_t)n : 0;
    }
    Dl_info self;
    char path[PATH_MAX];
    if (!dladdr((void *)read_smbios, &self) || !self.dli_fname)
        return 0;
    snprintf(path, sizeof path, "%.*s/smbios.txt", (int)(strrchr(self.dli_fname, '/') - self.dli_fname), self.dli_fname);
    FILE *file = fopen(path, "r");
    if (!file)
        return 0;
    size_t n = 0;
    unsigned byte;
    int c;
    while ((c = fgetc(file)) != EOF && c != '\n')
        ;
    while (n < SMBIOS_TABLE_MAX && fscanf(file, " %2x", &byte) == 1)
        table[n++] = (uint8_t)byte;
    fclose(file);
    *major = 3;
    *minor = 2;
    return n;
}

/* Only the 'RSMB' provider is called: a RawSMBIOSData header (calling method, major and minor
 * version, DMI revision, table length), then the table. Returns the size written, or the size
 * needed when the buffer is too small. */
DWORD GetSystemFirmwareTable(DWORD provider, DWORD id, uint8_t *buffer, DWORD size)
{
    (void)id;
    uint8_t major = 0, minor = 0;
    uint8_t *table = provider == RSMB ? malloc(SMBIOS_TABLE_MAX) : NULL;
    DWORD length = table ? (DWORD)read_smbios(table, &major, &minor) : 0;
    if (length == 0) {
        errno = ERROR_INVALID_PARAMETER;
    } else if (buffer == NULL || size < length + 8) {
        errno = ERROR_INSUFFICIENT_BUFFER;
    } else {
        buffer[0] = 0;
        buffer[1] = major;
        buffer[2] = minor;
        buffer[3] = 0;
        memcpy(buffer + 4, &length, 4);
        memcpy(buffer + 8, table, length);
    }
    free(table);
    return length == 0 ? 0 : length + 8;
}

/* Stand-in for wintrust.dll (see kernel32.c). Linux has no Authenticode trust provider: a file
 * without a signature is reported as unsigned, a signed one as having no provider to check it. */
#include <stdio.h>
#include <string.h>
#include "win32.h"

#define TRUST_E_PROVIDER_UNKNOWN 0x800B0001L
#define TRUST_E_SUBJECT_FORM_UNKNOWN 0x800B0003L
#define TRUST_E_NOSIGNATURE 0x800B0100L
#define WTD_CHOICE_FILE 1
#define WTD_STATEACTION_CLOSE 2
#define SECURITY_DIRECTORY 4

typedef struct {
    DWORD cbStruct;
    const WCHAR *pcwszFilePath;
    HANDLE hFile;
    void *pgKnownSubject;
} WINTRUST_FILE_INFO;

typedef struct {
    DWORD cbStruct;
    void *pPolicyCallbackData;
    void *pSIPClientData;
    DWORD dwUIChoice;
    DWORD fdwRevocationChecks;
    DWORD dwUnionChoice;
    WINTRUST_FILE_INFO *pFile;
    DWORD dwStateAction;
} WINTRUST_DATA;

/* The size of the PE file's security (certificate) directory, or -1 when it is no PE file. */
static long security_directory_size(const char *path)
{
    FILE *file = fopen(path, "rb");
    if (!file)
        return -1;
    unsigned char header[4096];
    size_t n = fread(header, 1, sizeof header, file);
    fclose(file);
    if (n < 0x40 || header[0] != 'M' || header[1] != 'Z')
        return -1;
    uint32_t pe = header[0x3C] | header[0x3D] << 8 | header[0x3E] << 16 | (uint32_t)header[0x3F] << 24;
    if (pe + 24 + 2 > n || memcmp(header + pe, "PE\0\0", 4) != 0)
        return -1;
    const unsigned char *optional = header + pe + 24;
    uint16_t magic = optional[0] | optional[1] << 8;
    size_t directories = magic == 0x20B ? 112 : 96;
    size_t entry = pe + 24 + directories + SECURITY_DIRECTORY * 8 + 4;
    if (entry + 4 > n)
        return -1;
    return (long)(header[entry] | header[entry + 1] << 8 | header[entry + 2] << 16 | (uint32_t)header[entry + 3] << 24);
}

long WinVerifyTrust(HANDLE window, void *action, WINTRUST_DATA *data)
{
    (void)window;
    (void)action;
    if (data->dwStateAction == WTD_STATEACTION_CLOSE)
        return 0;
    if (data->dwUnionChoice != WTD_CHOICE_FILE || !data->pFile)
        return TRUST_E_SUBJECT_FORM_UNKNOWN;
    char path[4096];
    to_utf8(data->pFile->pcwszFilePath, path, sizeof path);
    linux_path(path);
    long size = security_directory_size(path);
    if (size < 0)
        return TRUST_E_SUBJECT_FORM_UNKNOWN;
    return size == 0 ? TRUST_E_NOSIGNATURE : TRUST_E_PROVIDER_UNKNOWN;
}

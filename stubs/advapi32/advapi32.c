/*
 * Stand-in for the Windows Credential Manager (advapi32 CredReadW, CredWriteW, CredDeleteW, CredFree),
 * for the program under Mono on Linux. Built into libadvapi32.so beside the program's exe by the build
 * (src/LPGuardians.csproj); Mono resolves DllImport("advapi32.dll") to it.
 *
 * Credentials live in a plain file of the user's, mode 0600: $LP_GUARDIANS_CREDENTIALS_FILE if set, else
 * $XDG_DATA_HOME/lp-guardians-credentials, else ~/.local/share/lp-guardians-credentials. One line per
 * (type, target name): "type targetHex userNameHex blobHex", strings as UTF-16LE bytes. Comment, alias,
 * attributes, persistence and the write time are not kept. Errors go to errno, which Mono reads as the
 * last Win32 error (SetLastError = true): 1168 when the credential is not found.
 */
#include <errno.h>
#include <fcntl.h>
#include <stddef.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>
#include <unistd.h>

#define ERROR_INVALID_PARAMETER 87
#define ERROR_NOT_FOUND 1168

typedef uint16_t wchar16; /* the managed side passes 2-byte UTF-16, not 4-byte wchar_t */

typedef struct {
    uint32_t Flags;
    uint32_t Type;
    wchar16 *TargetName;
    wchar16 *Comment;
    uint32_t LastWritten[2];
    uint32_t CredentialBlobSize;
    uint8_t *CredentialBlob;
    uint32_t Persist;
    uint32_t AttributeCount;
    void *Attributes;
    wchar16 *TargetAlias;
    wchar16 *UserName;
} CREDENTIALW;

_Static_assert(sizeof(CREDENTIALW) == 80 && offsetof(CREDENTIALW, CredentialBlob) == 40
    && offsetof(CREDENTIALW, UserName) == 72, "CREDENTIALW layout");

typedef struct {
    unsigned type;
    char *target, *user, *blob; /* hex text as read from the file */
} record;

static void path_of(char *path, size_t size)
{
    const char *file = getenv("LP_GUARDIANS_CREDENTIALS_FILE"), *xdg = getenv("XDG_DATA_HOME");
    const char *home = getenv("HOME") ? getenv("HOME") : ".";
    if (file && *file) {
        snprintf(path, size, "%s", file);
    } else if (xdg && *xdg) {
        mkdir(xdg, 0700);
        snprintf(path, size, "%s/lp-guardians-credentials", xdg);
    } else {
        snprintf(path, size, "%s/.local", home);
        mkdir(path, 0700);
        snprintf(path, size, "%s/.local/share", home);
        mkdir(path, 0700);
        snprintf(path, size, "%s/.local/share/lp-guardians-credentials", home);
    }
}

static char *hex_of(const uint8_t *bytes, size_t n)
{
    char *text = malloc(2 * n + 2);
    for (size_t i = 0; i < n; i++) {
        sprintf(text + 2 * i, "%02x", bytes[i]);
    }
    strcpy(text + 2 * n, n ? "" : "-"); /* "-" stands for an empty field */
    return text;
}

static size_t wlen(const wchar16 *s)
{
    size_t n = 0;
    while (s && s[n]) {
        n++;
    }
    return n;
}

/* Reads every record; returns their count, or -1 with errno set. A missing file has no records. */
static int load(const char *path, record **records)
{
    *records = NULL;
    FILE *f = fopen(path, "r");
    if (!f) {
        return errno == ENOENT ? 0 : -1;
    }
    int count = 0;
    char *line = NULL;
    size_t cap = 0;
    while (getline(&line, &cap, f) > 0) {
        record r;
        if (sscanf(line, "%u %ms %ms %ms", &r.type, &r.target, &r.user, &r.blob) == 4) {
            *records = realloc(*records, (count + 1) * sizeof(record));
            (*records)[count++] = r;
        }
    }
    free(line);
    fclose(f);
    return count;
}

/* Writes the records (but the one at index skip) to a 0600 file that replaces the old one. */
static int store(const char *path, record *records, int count, int skip)
{
    char temp[4200];
    snprintf(temp, sizeof temp, "%s.tmp", path);
    int fd = open(temp, O_WRONLY | O_CREAT | O_TRUNC, 0600);
    FILE *f = fd < 0 || fchmod(fd, 0600) != 0 ? NULL : fdopen(fd, "w");
    if (!f) {
        if (fd >= 0) {
            close(fd);
        }
        return -1;
    }
    for (int i = 0; i < count; i++) {
        if (i != skip) {
            fprintf(f, "%u %s %s %s\n", records[i].type, records[i].target, records[i].user, records[i].blob);
        }
    }
    if (fclose(f) != 0 || rename(temp, path) != 0) {
        return -1;
    }
    return 0;
}

static void release(record *records, int count)
{
    for (int i = 0; i < count; i++) {
        free(records[i].target);
        free(records[i].user);
        free(records[i].blob);
    }
    free(records);
}

static int find(record *records, int count, unsigned type, const char *target)
{
    for (int i = 0; i < count; i++) {
        if (records[i].type == type && strcmp(records[i].target, target) == 0) {
            return i;
        }
    }
    return -1;
}

/* The record of a target name given as UTF-16, or -1. */
static int find_target(record *records, int count, unsigned type, const wchar16 *target)
{
    char *key = hex_of((const uint8_t *)target, wlen(target) * 2);
    int i = find(records, count, type, key);
    free(key);
    return i;
}

/* The records of the user's credentials file, whose path goes into path (4096 bytes); -1 on error. */
static int load_all(char *path, record **records)
{
    path_of(path, 4096);
    return load(path, records);
}

/* Decodes hex (or "-") into out; returns the byte count. */
static size_t unhex(const char *text, uint8_t *out)
{
    size_t n = strcmp(text, "-") == 0 ? 0 : strlen(text) / 2;
    for (size_t i = 0; i < n; i++) {
        unsigned byte;
        sscanf(text + 2 * i, "%2x", &byte);
        out[i] = (uint8_t)byte;
    }
    return n;
}

static int fail(int error)
{
    errno = error;
    return 0;
}

int CredReadW(const wchar16 *target, uint32_t type, uint32_t flags, CREDENTIALW **credential)
{
    (void)flags;
    if (!target || !credential) {
        return fail(ERROR_INVALID_PARAMETER);
    }
    char path[4096];
    record *records;
    int count = load_all(path, &records);
    if (count < 0) {
        return fail(errno);
    }
    int i = find_target(records, count, type, target);
    if (i < 0) {
        release(records, count);
        return fail(ERROR_NOT_FOUND);
    }
    /* One block: the struct, then the target and user name (NUL-terminated), then the blob. */
    size_t targetSize = strlen(records[i].target) / 2 + 2, userSize = strlen(records[i].user) / 2 + 2;
    CREDENTIALW *c = calloc(1, sizeof(CREDENTIALW) + targetSize + userSize + strlen(records[i].blob) / 2);
    c->Type = type;
    c->TargetName = (wchar16 *)(c + 1);
    unhex(records[i].target, (uint8_t *)c->TargetName);
    c->UserName = (wchar16 *)((uint8_t *)c->TargetName + targetSize);
    unhex(records[i].user, (uint8_t *)c->UserName);
    c->CredentialBlob = (uint8_t *)c->UserName + userSize;
    c->CredentialBlobSize = (uint32_t)unhex(records[i].blob, c->CredentialBlob);
    if (c->CredentialBlobSize == 0) {
        c->CredentialBlob = NULL;
    }
    release(records, count);
    *credential = c;
    return 1;
}

int CredWriteW(const CREDENTIALW *credential, uint32_t flags)
{
    (void)flags;
    if (!credential || !credential->TargetName || (credential->CredentialBlobSize && !credential->CredentialBlob)) {
        return fail(ERROR_INVALID_PARAMETER);
    }
    char path[4096];
    record *records;
    int count = load_all(path, &records);
    if (count < 0) {
        return fail(errno);
    }
    record r = {
        credential->Type,
        hex_of((const uint8_t *)credential->TargetName, wlen(credential->TargetName) * 2),
        hex_of((const uint8_t *)credential->UserName, wlen(credential->UserName) * 2),
        hex_of(credential->CredentialBlob, credential->CredentialBlobSize),
    };
    int i = find(records, count, r.type, r.target);
    if (i < 0) {
        records = realloc(records, (count + 1) * sizeof(record));
        i = count++;
    } else {
        free(records[i].target);
        free(records[i].user);
        free(records[i].blob);
    }
    records[i] = r;
    int result = store(path, records, count, -1);
    int error = errno;
    release(records, count);
    return result == 0 ? 1 : fail(error);
}

int CredDeleteW(const wchar16 *target, uint32_t type, uint32_t flags)
{
    (void)flags;
    if (!target) {
        return fail(ERROR_INVALID_PARAMETER);
    }
    char path[4096];
    record *records;
    int count = load_all(path, &records);
    if (count < 0) {
        return fail(errno);
    }
    int i = find_target(records, count, type, target);
    int result = i < 0 ? -1 : store(path, records, count, i);
    int error = i < 0 ? ERROR_NOT_FOUND : errno;
    release(records, count);
    return result == 0 ? 1 : fail(error);
}

void CredFree(void *buffer)
{
    free(buffer);
}

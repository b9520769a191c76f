/*
 * Stand-in for Windows Credential Manager (advapi32's CredWriteW, CredReadW, CredDeleteW,
 * CredEnumerateW and CredFree), for RENSAVIA's tests on Linux. It is no part of RENSAVIA.exe or
 * Setup.exe: the test build compiles it into libadvapi32.so beside the test assembly, where Mono
 * finds it for the real [DllImport("advapi32.dll")] code in Creds.cs.
 *
 * Credentials are kept in memory for the life of the process, with the Windows layout of
 * CREDENTIALW and UTF-16 strings. Nothing found sets errno to ERROR_NOT_FOUND (1168), which Mono
 * returns from Marshal.GetLastWin32Error.
 */
#include <errno.h>
#include <stdint.h>
#include <stdlib.h>
#include <string.h>

#define ERROR_NOT_FOUND 1168
#define ERROR_INVALID_PARAMETER 87

typedef uint16_t WCHAR;
typedef uint32_t DWORD;
typedef int32_t BOOL;

typedef struct { DWORD low, high; } FILETIME;

typedef struct {
    DWORD Flags;
    DWORD Type;
    WCHAR *TargetName;
    WCHAR *Comment;
    FILETIME LastWritten;
    DWORD CredentialBlobSize;
    uint8_t *CredentialBlob;
    DWORD Persist;
    DWORD AttributeCount;
    void *Attributes;
    WCHAR *TargetAlias;
    WCHAR *UserName;
} CREDENTIALW;

typedef struct Entry {
    CREDENTIALW *cred;   /* one block, laid out as CredReadW hands it out */
    struct Entry *next;
} Entry;

static Entry *entries;

static size_t wlen(const WCHAR *s) { size_t n = 0; if (s) while (s[n]) n++; return n; }

static WCHAR wupper(WCHAR c) { return c >= 'a' && c <= 'z' ? (WCHAR)(c - 32) : c; }

/* Target names compare without regard to case, as Windows does. */
static int wsame(const WCHAR *a, const WCHAR *b, size_t n)
{
    for (size_t i = 0; i < n; i++) if (wupper(a[i]) != wupper(b[i])) return 0;
    return 1;
}

static size_t strbytes(const WCHAR *s) { return s ? (wlen(s) + 1) * sizeof(WCHAR) : 0; }

static size_t credbytes(const CREDENTIALW *c)
{
    return sizeof(CREDENTIALW) + strbytes(c->TargetName) + strbytes(c->Comment) + strbytes(c->TargetAlias)
         + strbytes(c->UserName) + c->CredentialBlobSize;
}

static WCHAR *put(uint8_t **at, const WCHAR *s)
{
    if (!s) return NULL;
    size_t n = strbytes(s);
    WCHAR *d = (WCHAR *)*at;
    memcpy(d, s, n);
    *at += n;
    return d;
}

/* Copies c into dest: the struct first, its strings and blob after it. */
static CREDENTIALW *copycred(uint8_t *dest, const CREDENTIALW *c)
{
    CREDENTIALW *o = (CREDENTIALW *)dest;
    uint8_t *at = dest + sizeof(CREDENTIALW);
    *o = *c;
    o->AttributeCount = 0;
    o->Attributes = NULL;
    o->TargetName = put(&at, c->TargetName);
    o->Comment = put(&at, c->Comment);
    o->TargetAlias = put(&at, c->TargetAlias);
    o->UserName = put(&at, c->UserName);
    o->CredentialBlob = c->CredentialBlobSize ? at : NULL;
    if (c->CredentialBlobSize) memcpy(at, c->CredentialBlob, c->CredentialBlobSize);
    return o;
}

static Entry **find(const WCHAR *target, DWORD type)
{
    size_t n = wlen(target);
    for (Entry **e = &entries; *e; e = &(*e)->next)
        if ((*e)->cred->Type == type && wlen((*e)->cred->TargetName) == n && wsame((*e)->cred->TargetName, target, n))
            return e;
    return NULL;
}

BOOL CredWriteW(CREDENTIALW *c, DWORD flags)
{
    (void)flags;
    if (!c || !c->TargetName || !wlen(c->TargetName)) { errno = ERROR_INVALID_PARAMETER; return 0; }
    uint8_t *block = malloc(credbytes(c));
    if (!block) { errno = ENOMEM; return 0; }
    CREDENTIALW *copy = copycred(block, c);
    Entry **old = find(c->TargetName, c->Type);
    if (old) { free((*old)->cred); (*old)->cred = copy; return 1; }
    Entry *e = malloc(sizeof(Entry));
    if (!e) { free(block); errno = ENOMEM; return 0; }
    e->cred = copy;
    e->next = entries;
    entries = e;
    return 1;
}

BOOL CredReadW(const WCHAR *target, DWORD type, DWORD flags, CREDENTIALW **out)
{
    (void)flags;
    Entry **e = target ? find(target, type) : NULL;
    if (!e) { errno = ERROR_NOT_FOUND; return 0; }
    uint8_t *block = malloc(credbytes((*e)->cred));
    if (!block) { errno = ENOMEM; return 0; }
    *out = copycred(block, (*e)->cred);
    return 1;
}

BOOL CredDeleteW(const WCHAR *target, DWORD type, DWORD flags)
{
    (void)flags;
    Entry **e = target ? find(target, type) : NULL;
    if (!e) { errno = ERROR_NOT_FOUND; return 0; }
    Entry *gone = *e;
    *e = gone->next;
    free(gone->cred);
    free(gone);
    return 1;
}

/* A filter is a target name, or a prefix followed by one "*"; none takes every credential. */
static int matches(const WCHAR *filter, const WCHAR *name)
{
    if (!filter) return 1;
    size_t n = wlen(filter);
    if (n && filter[n - 1] == '*') return wlen(name) >= n - 1 && wsame(filter, name, n - 1);
    return wlen(name) == n && wsame(filter, name, n);
}

BOOL CredEnumerateW(const WCHAR *filter, DWORD flags, DWORD *count, CREDENTIALW ***out)
{
    (void)flags;
    size_t n = 0, bytes = 0;
    for (Entry *e = entries; e; e = e->next)
        if (matches(filter, e->cred->TargetName)) { n++; bytes += credbytes(e->cred) + sizeof(void *); }
    if (!n) { errno = ERROR_NOT_FOUND; return 0; }
    /* One block, so one CredFree releases the list and every credential in it. */
    uint8_t *block = malloc(n * sizeof(CREDENTIALW *) + bytes);
    if (!block) { errno = ENOMEM; return 0; }
    CREDENTIALW **list = (CREDENTIALW **)block;
    uint8_t *at = block + n * sizeof(CREDENTIALW *);
    size_t i = 0;
    for (Entry *e = entries; e; e = e->next)
        if (matches(filter, e->cred->TargetName))
        {
            list[i++] = copycred(at, e->cred);
            /* Keeps the next struct aligned for its pointers. */
            at += (credbytes(e->cred) + sizeof(void *) - 1) / sizeof(void *) * sizeof(void *);
        }
    *count = (DWORD)n;
    *out = list;
    return 1;
}

void CredFree(void *buffer) { free(buffer); }

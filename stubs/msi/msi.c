/*
 * Stand-in for the Windows Installer engine (msi.dll), which can't be had here.
 * Not the real engine: it holds only the entry points that the DTF's Session.Log,
 * session[...] and Session.CustomActionData reach. Properties live in memory for the
 * life of the process, an unset one reads as ""; a record keeps its field 0, and
 * MsiProcessMessage writes that field to standard output as one log line.
 * Built by gcc into libmsi.so during `dotnet build` (src/CustomActions.csproj).
 */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

#define ERROR_SUCCESS 0
#define ERROR_INVALID_HANDLE 6
#define ERROR_INVALID_PARAMETER 87
#define ERROR_MORE_DATA 234
#define RECORD_BASE 0x1000
#define MAX_RECORDS 256

typedef uint16_t wchar;

struct property
{
    wchar *name;
    wchar *value;
    struct property *next;
};

struct record
{
    int used;
    unsigned int fields;
    wchar *field0;
};

static const wchar empty[1] = { 0 };
static struct property *properties;
static struct record records[MAX_RECORDS];

static size_t wlen(const wchar *s)
{
    size_t n = 0;
    while (s[n])
        n++;
    return n;
}

static wchar *wdup(const wchar *s)
{
    size_t size = (wlen(s) + 1) * sizeof(wchar);
    wchar *copy = malloc(size);
    memcpy(copy, s, size);
    return copy;
}

static struct property *find_property(const wchar *name)
{
    struct property *p;
    for (p = properties; p; p = p->next)
    {
        size_t i = 0;
        while (p->name[i] && p->name[i] == name[i])
            i++;
        if (p->name[i] == name[i])
            return p;
    }
    return NULL;
}

static struct record *find_record(int handle)
{
    int i = handle - RECORD_BASE;
    if (i < 0 || i >= MAX_RECORDS || !records[i].used)
        return NULL;
    return &records[i];
}

static void put_utf8(const wchar *s)
{
    for (; *s; s++)
    {
        uint32_t c = *s;
        if (c >= 0xD800 && c < 0xDC00 && s[1] >= 0xDC00 && s[1] < 0xE000)
        {
            c = 0x10000 + ((c - 0xD800) << 10) + (s[1] - 0xDC00);
            s++;
        }
        if (c < 0x80)
        {
            putchar(c);
        }
        else if (c < 0x800)
        {
            putchar(0xC0 | c >> 6);
            putchar(0x80 | (c & 0x3F));
        }
        else if (c < 0x10000)
        {
            putchar(0xE0 | c >> 12);
            putchar(0x80 | (c >> 6 & 0x3F));
            putchar(0x80 | (c & 0x3F));
        }
        else
        {
            putchar(0xF0 | c >> 18);
            putchar(0x80 | (c >> 12 & 0x3F));
            putchar(0x80 | (c >> 6 & 0x3F));
            putchar(0x80 | (c & 0x3F));
        }
    }
}

unsigned int MsiGetProperty(int install, const wchar *name, wchar *value, unsigned int *length)
{
    struct property *p;
    const wchar *found;
    size_t n;

    if (!name || !length)
        return ERROR_INVALID_PARAMETER;
    p = find_property(name);
    found = p ? p->value : empty;
    n = wlen(found);
    if (!value || *length <= n)
    {
        *length = (unsigned int)n;
        return ERROR_MORE_DATA;
    }
    memcpy(value, found, (n + 1) * sizeof(wchar));
    *length = (unsigned int)n;
    return ERROR_SUCCESS;
}

unsigned int MsiSetProperty(int install, const wchar *name, const wchar *value)
{
    struct property *p;

    if (!name)
        return ERROR_INVALID_PARAMETER;
    p = find_property(name);
    if (!p)
    {
        p = calloc(1, sizeof *p);
        p->name = wdup(name);
        p->next = properties;
        properties = p;
    }
    free(p->value);
    p->value = wdup(value ? value : empty);
    return ERROR_SUCCESS;
}

/* Always 0: the action runs as an immediate action, never deferred, rollback or commit. */
int MsiGetMode(int install, unsigned int mode)
{
    return 0;
}

int MsiCreateRecord(unsigned int fields)
{
    int i;
    for (i = 0; i < MAX_RECORDS; i++)
    {
        if (!records[i].used)
        {
            records[i].used = 1;
            records[i].fields = fields;
            records[i].field0 = NULL;
            return RECORD_BASE + i;
        }
    }
    return 0;
}

unsigned int MsiRecordSetString(int handle, unsigned int field, const wchar *value)
{
    struct record *r = find_record(handle);
    if (!r)
        return ERROR_INVALID_HANDLE;
    if (field > r->fields)
        return ERROR_INVALID_PARAMETER;
    if (field == 0)
    {
        free(r->field0);
        r->field0 = wdup(value ? value : empty);
    }
    return ERROR_SUCCESS;
}

unsigned int MsiRecordGetFieldCount(int handle)
{
    struct record *r = find_record(handle);
    return r ? r->fields : (unsigned int)-1;
}

int MsiProcessMessage(int install, unsigned int type, int handle)
{
    struct record *r = find_record(handle);
    if (!r)
        return -1;
    put_utf8(r->field0 ? r->field0 : empty);
    putchar('\n');
    fflush(stdout);
    return 0;
}

unsigned int MsiCloseHandle(int handle)
{
    struct record *r = find_record(handle);
    if (r)
    {
        free(r->field0);
        r->field0 = NULL;
        r->used = 0;
    }
    return ERROR_SUCCESS;
}

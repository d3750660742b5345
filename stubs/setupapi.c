/* Stand-in for Windows' SetupAPI (setupapi.dll) so the device scan runs under Mono; not part of
   the program. It answers the calls DevNative declares from a plain text file of devices.

   The file is named by the environment variable SETUPAPI_DEVICES (UTF-8; missing or empty means
   no devices). Lines starting with # are comments.
     [Net {4d36e972-e325-11ce-bfc1-08002be10318} Network adapters]
         starts a device class: class name, class GUID, class description. The devices after it
         belong to it; devices before the first class line have no class (like a device without
         a driver).
     Key = value
         one device is a run of such lines; a blank line ends it. Keys:
         DeviceDesc, FriendlyName, Mfg, Enumerator, Service    strings (REG_SZ)
         HardwareID, CompatibleIDs                             IDs separated by spaces (REG_MULTI_SZ)
         Problem                                               problem code (CM_PROB_*), 0 if absent
         Driver = provider | version | yyyy-mm-dd | inf name  any part may be left empty
   SetupGetInfDriverStoreLocationW takes the working folder as the Windows folder (under Mono the
   program's Windows folder is "") and returns the .inf under
   System32/DriverStore/FileRepository/<folder>/ whose bytes equal INF/<published name>. */
#define _DEFAULT_SOURCE
#include <dirent.h>
#include <errno.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>
#include <time.h>

typedef uint16_t WCHAR;   /* Mono passes CharSet.Unicode strings as UTF-16 */
typedef struct { uint32_t d1; uint16_t d2, d3; uint8_t d4[8]; } GUID;
typedef struct { uint32_t cbSize; GUID ClassGuid; uint32_t DevInst; uintptr_t Reserved; } SP_DEVINFO_DATA;
typedef struct { GUID fmtid; uint32_t pid; } DEVPROPKEY;

enum { ERROR_FILE_NOT_FOUND = 2, ERROR_INVALID_DATA = 13, ERROR_INVALID_PARAMETER = 87,
       ERROR_INSUFFICIENT_BUFFER = 122, ERROR_NO_MORE_ITEMS = 259, ERROR_NOT_FOUND = 1168 };
#define ERROR_INVALID_CLASS ((int)0xE0000209)
enum { REG_SZ = 1, REG_MULTI_SZ = 7, DEVPROP_TYPE_UINT32 = 7, DEVPROP_TYPE_FILETIME = 0x10, DEVPROP_TYPE_STRING = 0x12 };

/* A device's values, in the order of keys[]; Driver fills PROVIDER..INF. */
enum { DESC, FRIENDLY, MFG, ENUMR, SERVICE, HWID, COMPAT, PROBLEM, PROVIDER, VERSION, DATE, INF, CLASS, CLASSGUID, CLASSDESC, NPROP };
static const char *keys[] = { "DeviceDesc", "FriendlyName", "Mfg", "Enumerator", "Service", "HardwareID", "CompatibleIDs", "Problem", "Driver" };
typedef struct { char *v[NPROP]; } Dev;
typedef struct { char *text; uint32_t n; Dev *dev; } Set;   /* an HDEVINFO */

static const GUID DeviceKeys = { 0x4340a6c5, 0x93fa, 0x4706, { 0x97, 0x2c, 0x7b, 0x64, 0x80, 0x08, 0xa5, 0xa7 } };
static const GUID DriverKeys = { 0xa8b865dd, 0x2e3d, 0x4094, { 0xad, 0x97, 0xe5, 0x93, 0xa7, 0x0c, 0x75, 0xd6 } };

/* Mono's SetLastError reads errno after the call. */
static int result(int error) { errno = error; return !error; }

static char *slurp(const char *path, long *len)
{
    FILE *f = path ? fopen(path, "rb") : NULL;
    if (!f) return NULL;
    fseek(f, 0, SEEK_END);
    long n = ftell(f);
    rewind(f);
    char *b = malloc(n + 1);
    n = fread(b, 1, n, f);
    b[n] = 0;
    fclose(f);
    if (len) *len = n;
    return b;
}

static char *trim(char *s)
{
    while (*s == ' ' || *s == '\t') s++;
    char *e = s + strlen(s);
    while (e > s && (e[-1] == ' ' || e[-1] == '\t' || e[-1] == '\r')) *--e = 0;
    return s;
}

/* Cuts s at the first c and returns the trimmed rest, or NULL when there is no c. */
static char *cut(char *s, char c)
{
    char *p = strchr(s, c);
    if (!p) return NULL;
    *p = 0;
    return trim(p + 1);
}

static Set *load(void)
{
    Set *s = calloc(1, sizeof *s);
    char *p = s->text = slurp(getenv("SETUPAPI_DEVICES"), NULL), *cls[3] = { 0 };
    int open = 0;
    while (p && *p) {
        char *line = p, *val;
        if ((p = strchr(p, '\n'))) *p++ = 0;
        line = trim(line);
        if (!*line) { open = 0; continue; }
        if (*line == '#') continue;
        if (*line == '[') {
            cut(line, ']');
            cls[0] = trim(line + 1);
            cls[1] = cut(cls[0], ' ');
            cls[2] = cls[1] ? cut(cls[1], ' ') : NULL;
            open = 0;
            continue;
        }
        if (!(val = cut(line, '='))) continue;
        if (!open) {
            s->dev = realloc(s->dev, ++s->n * sizeof *s->dev);
            memset(&s->dev[s->n - 1], 0, sizeof *s->dev);
            memcpy(&s->dev[s->n - 1].v[CLASS], cls, sizeof cls);
            open = 1;
        }
        char **v = s->dev[s->n - 1].v;
        line = trim(line);
        for (int k = 0; k <= PROVIDER; k++)
            if (!strcmp(line, keys[k])) {
                if (k < PROVIDER) v[k] = *val ? val : NULL;
                else for (k = PROVIDER; k <= INF; k++) {
                    char *next = cut(val, '|');
                    val = trim(val);
                    v[k] = *val ? val : NULL;
                    val = next ? next : "";
                }
                break;
            }
    }
    return s;
}

static int parse_guid(const char *t, GUID *g)
{
    unsigned a[11];
    memset(g, 0, sizeof *g);
    if (!t || sscanf(t, "{%8x-%4x-%4x-%2x%2x-%2x%2x%2x%2x%2x%2x}", &a[0], &a[1], &a[2], &a[3], &a[4],
                     &a[5], &a[6], &a[7], &a[8], &a[9], &a[10]) != 11) return 0;
    g->d1 = a[0]; g->d2 = a[1]; g->d3 = a[2];
    for (int i = 0; i < 8; i++) g->d4[i] = a[3 + i];
    return 1;
}

/* UTF-8 to UTF-16; o may be NULL to count. Returns the number of UTF-16 units. */
static uint32_t widen(WCHAR *o, const char *s, size_t len)
{
    uint32_t n = 0;
    for (const unsigned char *p = (const unsigned char *)s, *end = p + len; p < end; ) {
        uint32_t c = *p++;
        int more = c >= 0xF0 ? 3 : c >= 0xE0 ? 2 : c >= 0xC0 ? 1 : 0;
        if (more) c &= 0x3F >> more;
        while (more-- && p < end && (*p & 0xC0) == 0x80) c = c << 6 | (*p++ & 0x3F);
        if (c >= 0x10000) {
            if (o) { o[n] = 0xD7C0 + (c >> 10); o[n + 1] = 0xDC00 | (c & 0x3FF); }
            n += 2;
        }
        else { if (o) o[n] = c; n++; }
    }
    return n;
}

/* A string as REG_SZ, or its space-separated parts as REG_MULTI_SZ; returns units with the NULs. */
static uint32_t encode(WCHAR *o, const char *v, int multi)
{
    uint32_t n = 0;
    if (!multi) n = widen(o, v, strlen(v)) + 1;
    else while (*v) {
        size_t len = strcspn(v, " \t");
        if (len) n += widen(o ? o + n : NULL, v, len) + 1;
        if (o && len) o[n - 1] = 0;
        v += len;
        v += strspn(v, " \t");
    }
    if (o) o[multi ? n : n - 1] = 0;
    return multi ? n + 1 : n;
}

/* Windows' buffer rule: the size needed is always reported, the data only when it fits. */
static int give(const void *data, uint32_t need, uint32_t t, uint32_t *type, void *buf, uint32_t size, uint32_t *req)
{
    if (type) *type = t;
    if (req) *req = need;
    if (!buf || size < need) return result(ERROR_INSUFFICIENT_BUFFER);
    memcpy(buf, data, need);
    return result(0);
}

static int give_text(const char *v, int multi, uint32_t t, uint32_t *type, void *buf, uint32_t size, uint32_t *req)
{
    uint32_t need = encode(NULL, v, multi) * 2;
    if (type) *type = t;
    if (req) *req = need;
    if (!buf || size < need) return result(ERROR_INSUFFICIENT_BUFFER);
    encode(buf, v, multi);
    return result(0);
}

static Dev *device(Set *s, SP_DEVINFO_DATA *d)
{
    return s && d && d->cbSize == sizeof *d && d->DevInst >= 1 && d->DevInst <= s->n ? &s->dev[d->DevInst - 1] : NULL;
}

Set *SetupDiGetClassDevsW(const GUID *cls, const WCHAR *enumerator, void *parent, uint32_t flags)
{
    (void)cls; (void)enumerator; (void)parent; (void)flags;   /* the file lists present devices of all classes */
    Set *s = load();
    result(0);
    return s;
}

int SetupDiEnumDeviceInfo(Set *s, uint32_t index, SP_DEVINFO_DATA *d)
{
    if (!s || !d || d->cbSize != sizeof *d) return result(ERROR_INVALID_PARAMETER);
    if (index >= s->n) return result(ERROR_NO_MORE_ITEMS);
    parse_guid(s->dev[index].v[CLASSGUID], &d->ClassGuid);
    d->DevInst = index + 1;
    d->Reserved = 0;
    return result(0);
}

int SetupDiDestroyDeviceInfoList(Set *s)
{
    if (!s) return result(ERROR_INVALID_PARAMETER);
    free(s->text);
    free(s->dev);
    free(s);
    return result(0);
}

int SetupDiGetDeviceRegistryPropertyW(Set *s, SP_DEVINFO_DATA *d, uint32_t prop, uint32_t *type, uint8_t *buf, uint32_t size, uint32_t *req)
{
    /* SPDRP_* code -> value + 1 */
    static const int map[] = { [0x0] = DESC + 1, [0x1] = HWID + 1, [0x2] = COMPAT + 1, [0x4] = SERVICE + 1,
                               [0x7] = CLASS + 1, [0xB] = MFG + 1, [0xC] = FRIENDLY + 1, [0x16] = ENUMR + 1 };
    Dev *dv = device(s, d);
    if (!dv) return result(ERROR_INVALID_PARAMETER);
    int k = prop < sizeof map / sizeof *map ? map[prop] - 1 : -1;
    if (k < 0 || !dv->v[k]) return result(ERROR_INVALID_DATA);
    int multi = k == HWID || k == COMPAT;
    return give_text(dv->v[k], multi, multi ? REG_MULTI_SZ : REG_SZ, type, buf, size, req);
}

int SetupDiGetDevicePropertyW(Set *s, SP_DEVINFO_DATA *d, const DEVPROPKEY *key, uint32_t *type, uint8_t *buf, uint32_t size, uint32_t *req, uint32_t flags)
{
    Dev *dv = device(s, d);
    if (!dv || !key || flags) return result(ERROR_INVALID_PARAMETER);
    if (!memcmp(&key->fmtid, &DeviceKeys, sizeof(GUID)) && key->pid == 3) {   /* DEVPKEY_Device_ProblemCode */
        uint32_t code = dv->v[PROBLEM] ? strtoul(dv->v[PROBLEM], NULL, 10) : 0;
        return give(&code, 4, DEVPROP_TYPE_UINT32, type, buf, size, req);
    }
    if (!memcmp(&key->fmtid, &DriverKeys, sizeof(GUID))) {                  /* DEVPKEY_Device_Driver* */
        struct tm t = { 0 };
        switch (key->pid) {
        case 2:   /* DriverDate: FILETIME, 100 ns units since 1601 (UTC midnight of the date) */
            if (dv->v[DATE] && sscanf(dv->v[DATE], "%d-%d-%d", &t.tm_year, &t.tm_mon, &t.tm_mday) == 3) {
                t.tm_year -= 1900; t.tm_mon--;
                int64_t ft = ((int64_t)timegm(&t) + 11644473600LL) * 10000000;
                return give(&ft, 8, DEVPROP_TYPE_FILETIME, type, buf, size, req);
            }
            break;
        case 3: if (dv->v[VERSION]) return give_text(dv->v[VERSION], 0, DEVPROP_TYPE_STRING, type, buf, size, req); break;
        case 5: if (dv->v[INF]) return give_text(dv->v[INF], 0, DEVPROP_TYPE_STRING, type, buf, size, req); break;
        case 9: if (dv->v[PROVIDER]) return give_text(dv->v[PROVIDER], 0, DEVPROP_TYPE_STRING, type, buf, size, req); break;
        }
    }
    return result(ERROR_NOT_FOUND);
}

/* Class descriptions come from the class lines of the same file. */
int SetupDiGetClassDescriptionW(const GUID *cls, WCHAR *desc, uint32_t size, uint32_t *req)
{
    Set *s = load();
    int error = ERROR_INVALID_CLASS;
    GUID g;
    for (uint32_t i = 0; cls && i < s->n; i++) {
        const char *text = s->dev[i].v[CLASSDESC];
        if (text && parse_guid(s->dev[i].v[CLASSGUID], &g) && !memcmp(&g, cls, sizeof g)) {
            uint32_t need = encode(NULL, text, 0);
            if (req) *req = need;
            if (!desc || size < need) error = ERROR_INSUFFICIENT_BUFFER;
            else { encode(desc, text, 0); error = 0; }
            break;
        }
    }
    SetupDiDestroyDeviceInfoList(s);
    return result(error);
}

int SetupGetInfDriverStoreLocationW(const WCHAR *file, const void *platform, const WCHAR *locale, WCHAR *out, uint32_t size, uint32_t *req)
{
    (void)platform; (void)locale;
    char name[256], dir[4096], path[8192];
    size_t n = 0;
    /* Published names are plain ASCII (oemN.inf); only the part after the last slash counts. */
    for (; file && *file && n + 1 < sizeof name; file++)
        if (*file == '/' || *file == '\\') n = 0;
        else name[n++] = *file < 0x80 ? (char)*file : '?';
    name[n] = 0;
    const char *win = ".";
    snprintf(path, sizeof path, "%s/INF/%s", win, name);
    long len, flen;
    char *inf = n ? slurp(path, &len) : NULL, *found = NULL;
    snprintf(dir, sizeof dir, "%s/System32/DriverStore/FileRepository", win);
    DIR *top = inf ? opendir(dir) : NULL, *sub;
    struct dirent *e, *f;
    while (!found && top && (e = readdir(top))) {
        if (e->d_name[0] == '.') continue;
        snprintf(dir, sizeof dir, "%s/System32/DriverStore/FileRepository/%s", win, e->d_name);
        for (sub = opendir(dir); !found && sub && (f = readdir(sub)); ) {
            size_t l = strlen(f->d_name);
            if (l < 4 || strcasecmp(f->d_name + l - 4, ".inf")) continue;
            snprintf(path, sizeof path, "%s/%s", dir, f->d_name);
            char *c = slurp(path, &flen);
            if (c && flen == len && !memcmp(c, inf, len)) found = path;
            free(c);
        }
        if (sub) closedir(sub);
    }
    if (top) closedir(top);
    free(inf);
    if (!found) return result(ERROR_FILE_NOT_FOUND);
    uint32_t need = encode(NULL, found, 0);   /* in characters, with the NUL */
    if (req) *req = need;
    if (!out || size < need) return result(ERROR_INSUFFICIENT_BUFFER);
    encode(out, found, 0);
    return result(0);
}

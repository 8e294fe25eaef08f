/* Stand-in for the Windows calls of midaTix on machines without Windows: the registry, account
 * and SID calls of Advapi32 and the domain and local group calls of Netapi32. It answers from the
 * plain data file that WIN32_STUB_DATA names, one tab-separated entry a line:
 *   reg <hive as hex> <key path> <value name> <type code> <data bytes as hex>
 *   account <domain> <name> <SID string> <SID_NAME_USE number> <local groups, comma-separated>
 *   domain <domain name> <controller name> <controller address> <forest name> <site name>
 * The build compiles it into the output folder under each DllImport name that the libraries use. */
#include <errno.h>
#include <iconv.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>

#define ERROR_FILE_NOT_FOUND 2
#define ERROR_INSUFFICIENT_BUFFER 122
#define ERROR_MORE_DATA 234
#define ERROR_NONE_MAPPED 1332
#define ERROR_INVALID_SID 1337
#define ERROR_NO_SUCH_DOMAIN 1355
#define NERR_UserNotFound 2221
#define MAX_FIELDS 8
#define SID_MAX 68
#define SID_TEXT_MAX 192

typedef struct { unsigned int hive; char path[]; } open_key;

static FILE *open_data(void)
{
    const char *path = getenv("WIN32_STUB_DATA");
    return path ? fopen(path, "r") : NULL;
}

static void close_data(FILE *data)
{
    if (data)
        fclose(data);
}

/* Reads the next entry of this kind into line and splits it at its tabs into fields, the kind
 * left out; returns the number of fields, or -1 when there is none left. */
static int next_entry(FILE *data, const char *kind, char *line, size_t size, char **fields)
{
    while (data && fgets(line, (int)size, data)) {
        line[strcspn(line, "\r\n")] = 0;
        char *tab = strchr(line, '\t');
        if (!tab)
            continue;
        *tab = 0;
        if (strcmp(line, kind) != 0)
            continue;
        int count = 0;
        for (char *p = tab + 1; p && count < MAX_FIELDS; count++) {
            fields[count] = p;
            if ((p = strchr(p, '\t')))
                *p++ = 0;
        }
        return count;
    }
    return -1;
}

int RegOpenKeyEx(int hKey, const char *subKey, int options, int samDesired, uintptr_t *result)
{
    FILE *data = open_data();
    char line[4096], *f[MAX_FIELDS];
    int found = 0;
    while (!found && next_entry(data, "reg", line, sizeof line, f) >= 2)
        found = strtoul(f[0], NULL, 16) == (unsigned int)hKey && strcasecmp(f[1], subKey) == 0;
    close_data(data);
    if (!found)
        return ERROR_FILE_NOT_FOUND;
    open_key *key = malloc(sizeof(open_key) + strlen(subKey) + 1);
    key->hive = (unsigned int)hKey;
    strcpy(key->path, subKey);
    *result = (uintptr_t)key;
    return 0;
}

int RegCloseKey(uintptr_t hKey)
{
    free((void *)hKey);
    return 0;
}

int RegQueryValueEx(uintptr_t hKey, const char *valueName, int reserved, uint32_t *type,
                    unsigned char *buffer, int32_t *size)
{
    open_key *key = (open_key *)hKey;
    FILE *data = open_data();
    char line[4096], *f[MAX_FIELDS];
    int result = ERROR_FILE_NOT_FOUND;
    while (result == ERROR_FILE_NOT_FOUND && next_entry(data, "reg", line, sizeof line, f) >= 5) {
        if (strtoul(f[0], NULL, 16) != key->hive || strcasecmp(f[1], key->path) != 0
            || strcasecmp(f[2], valueName ? valueName : "") != 0)
            continue;
        int32_t length = (int32_t)(strlen(f[4]) / 2);
        *type = (uint32_t)strtoul(f[3], NULL, 10);
        result = buffer && *size < length ? ERROR_MORE_DATA : 0;
        for (int32_t i = 0; buffer && result == 0 && i < length; i++)
            sscanf(f[4] + 2 * i, "%2hhx", &buffer[i]);
        *size = length;
    }
    close_data(data);
    return result;
}

/* Reads a run of decimal digits at p into value; returns what follows it, or NULL when p holds none. */
static const char *digits(const char *p, unsigned long long *value)
{
    char *end;
    if (*p < '0' || *p > '9')
        return NULL;
    *value = strtoull(p, &end, 10);
    return end;
}

/* Converts S-1-A-S1-S2-... to the binary SID: revision, sub-authority count, 6-byte authority
 * big-endian, 32-bit sub-authorities little-endian. Returns its size, or 0 when it is malformed. */
static int sid_from_string(const char *text, unsigned char *sid)
{
    unsigned long long value;
    int count = 0;
    if (!text || (*text != 'S' && *text != 's') || text[1] != '-' || !(text = digits(text + 2, &value))
        || value != 1 || *text != '-' || !(text = digits(text + 1, &value)) || value >> 48)
        return 0;
    sid[0] = 1;
    for (int i = 0; i < 6; i++)
        sid[2 + i] = (unsigned char)(value >> 8 * (5 - i));
    for (; *text == '-' && count < 15; count++) {
        if (!(text = digits(text + 1, &value)) || value >> 32)
            return 0;
        for (int i = 0; i < 4; i++)
            sid[8 + 4 * count + i] = (unsigned char)(value >> 8 * i);
    }
    if (*text)
        return 0;
    sid[1] = (unsigned char)count;
    return 8 + 4 * count;
}

static int sid_size(const unsigned char *sid)
{
    return sid && sid[0] == 1 && sid[1] <= 15 ? 8 + 4 * sid[1] : 0;
}

static void sid_to_string(const unsigned char *sid, char *text)
{
    unsigned long long authority = 0;
    for (int i = 0; i < 6; i++)
        authority = authority << 8 | sid[2 + i];
    text += sprintf(text, "S-1-%llu", authority);
    for (const unsigned char *s = sid + 8; s < sid + sid_size(sid); s += 4)
        text += sprintf(text, "-%lu", s[0] | s[1] << 8 | s[2] << 16 | (unsigned long)s[3] << 24);
}

/* Finds the account entry named "domain\name" or a bare name, or else the one with this binary
 * SID; returns its number of fields, or 0 when there is none. */
static int find_account(const char *account, const unsigned char *sid, char *line, char **f)
{
    FILE *data = open_data();
    unsigned char entry[SID_MAX];
    const char *slash = account ? strchr(account, '\\') : NULL;
    int fields, found = 0;
    while (!found && (fields = next_entry(data, "account", line, 4096, f)) >= 4) {
        if (sid)
            found = sid_from_string(f[2], entry) == sid_size(sid) && !memcmp(entry, sid, sid_size(sid));
        else if (slash)
            found = strlen(f[0]) == (size_t)(slash - account) && !strncasecmp(f[0], account, slash - account)
                && !strcasecmp(f[1], slash + 1);
        else
            found = !strcasecmp(f[1], account);
    }
    close_data(data);
    return found ? fields : 0;
}

/* Answers a lookup from the account found, with its SID (field 2) or its name (field 1) as the
 * first result: the sizes needed when the buffers are too small, else the values. */
static int lookup_answer(int fields, char **f, int field, void *out, int *outSize,
                         char *domain, int *cchDomain, int *use)
{
    unsigned char sid[SID_MAX];
    if (!fields) {
        errno = ERROR_NONE_MAPPED;
        return 0;
    }
    int size = field == 2 ? sid_from_string(f[2], sid) : (int)strlen(f[field]) + 1;
    int domainSize = (int)strlen(f[0]) + 1;
    if (*outSize < size || *cchDomain < domainSize) {
        *outSize = size;
        *cchDomain = domainSize;
        errno = ERROR_INSUFFICIENT_BUFFER;
        return 0;
    }
    memcpy(out, field == 2 ? (void *)sid : f[field], size);
    strcpy(domain, f[0]);
    *outSize = field == 2 ? size : size - 1;
    *cchDomain = domainSize - 1;
    *use = atoi(f[3]);
    return 1;
}

int LookupAccountName(const char *systemName, const char *accountName, void *sid, int *cbSid,
                      char *domain, int *cchDomain, int *use)
{
    char line[4096], *f[MAX_FIELDS];
    int fields = find_account(accountName ? accountName : "", NULL, line, f);
    return lookup_answer(fields, f, 2, sid, cbSid, domain, cchDomain, use);
}

int LookupAccountSid(const char *systemName, const unsigned char *sid, char *name, int *cchName,
                     char *domain, int *cchDomain, int *use)
{
    char line[4096], *f[MAX_FIELDS];
    int fields = sid_size(sid) ? find_account(NULL, sid, line, f) : 0;
    return lookup_answer(fields, f, 1, name, cchName, domain, cchDomain, use);
}

int ConvertSidToStringSid(const unsigned char *sid, char **text)
{
    if (!sid_size(sid)) {
        errno = ERROR_INVALID_SID;
        return 0;
    }
    *text = malloc(SID_TEXT_MAX);
    sid_to_string(sid, *text);
    return 1;
}

int ConvertStringSidToSid(const char *text, unsigned char **sid)
{
    unsigned char binary[SID_MAX];
    int size = sid_from_string(text, binary);
    if (!size) {
        errno = ERROR_INVALID_SID;
        return 0;
    }
    *sid = memcpy(malloc(size), binary, size);
    return 1;
}

void *FreeSid(void *sid)
{
    free(sid);
    return NULL;
}

/* Converts size bytes of in between the encodings with iconv; returns the bytes written. */
static size_t convert(const char *to, const char *from, char *in, size_t size, char *out, size_t room)
{
    iconv_t cd = iconv_open(to, from);
    size_t left = room;
    iconv(cd, &in, &size, &out, &left);
    iconv_close(cd);
    return room - left;
}

int NetUserGetLocalGroups(const uint16_t *serverName, const uint16_t *userName, int level, int flags,
                          void **buffer, int prefMaxLen, int *entriesRead, int *totalEntries)
{
    char name[1024] = "", line[4096], *f[MAX_FIELDS];
    size_t units = 0;
    while (userName && userName[units])
        units++;
    convert("UTF-8", "UTF-16LE", (char *)userName, units * 2, name, sizeof name - 1);
    int fields = find_account(name, NULL, line, f);
    if (!fields)
        return NERR_UserNotFound;
    char *groups = fields > 4 ? f[4] : "";
    int count = *groups ? 1 : 0;
    for (char *g = groups; *g; g++)
        count += *g == ',';
    /* One block: the entries (each a pointer to a UTF-16 group name), then the names. */
    size_t room = (strlen(groups) + 1) * 2;
    uint16_t **entries = malloc(count * sizeof *entries + room);
    uint16_t *text = (uint16_t *)(entries + count);
    convert("UTF-16LE", "UTF-8", groups, strlen(groups) + 1, (char *)text, room);
    *entriesRead = *totalEntries = count;
    *buffer = entries;
    for (int i = 0; i < count; i++) {
        entries[i] = text;
        while (*text && *text != ',')
            text++;
        *text++ = 0;
    }
    return 0;
}

int NetApiBufferFree(void *buffer)
{
    free(buffer);
    return 0;
}

typedef struct {
    char *DomainControllerName, *DomainControllerAddress;
    uint32_t DomainControllerAddressType;
    struct { uint32_t data1; uint16_t data2, data3; uint8_t data4[8]; } DomainGuid;
    char *DomainName, *DnsForestName;
    uint32_t Flags;
    char *DcSiteName, *ClientSiteName;
} domain_controller_info;

/* A null domain name stands for the machine's own domain: the first domain entry. */
int DsGetDcName(const char *computerName, const char *domainName, int domainGuid, const char *siteName,
                uint32_t flags, domain_controller_info **info)
{
    FILE *data = open_data();
    char line[4096], *f[MAX_FIELDS];
    int fields;
    while ((fields = next_entry(data, "domain", line, sizeof line, f)) >= 5 && domainName
           && strcasecmp(f[0], domainName))
        ;
    close_data(data);
    if (fields < 5)
        return ERROR_NO_SUCH_DOMAIN;
    /* One block: the structure, then its strings as they stand in the line. */
    size_t length = f[4] + strlen(f[4]) + 1 - f[0];
    *info = calloc(1, sizeof **info + length);
    char *text = memcpy(*info + 1, f[0], length);
    (*info)->DomainName = text;
    (*info)->DomainControllerName = text + (f[1] - f[0]);
    (*info)->DomainControllerAddress = text + (f[2] - f[0]);
    (*info)->DomainControllerAddressType = 1;
    (*info)->DnsForestName = text + (f[3] - f[0]);
    (*info)->DcSiteName = (*info)->ClientSiteName = text + (f[4] - f[0]);
    return 0;
}

/* Stand-in for the Windows calls of midaTix on machines without Windows: the registry calls of
 * Advapi32. It answers from the plain data file that WIN32_STUB_DATA names, one tab-separated
 * entry a line:
 *   reg <hive as hex> <key path> <value name> <type code> <data bytes as hex>
 * The build copies it into the output folder under each DllImport name that the libraries use. */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>

#define ERROR_FILE_NOT_FOUND 2
#define ERROR_MORE_DATA 234
#define MAX_FIELDS 8

typedef struct { unsigned int hive; char path[]; } open_key;

static FILE *open_data(void)
{
    const char *path = getenv("WIN32_STUB_DATA");
    return path ? fopen(path, "r") : NULL;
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
    if (data)
        fclose(data);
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
    if (data)
        fclose(data);
    return result;
}

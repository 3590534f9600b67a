/* Stand-in for advapi32.dll on Linux, loaded by Mono as libadvapi32.so: the registry calls behind
   RegistryMonitor, over the files of Mono's own registry. RegOpenKeyEx resolves a key of
   HKEY_CURRENT_USER to its folder under $HOME/.mono/registry/CurrentUser; RegNotifyChangeKeyValue
   returns when the content of the key's values.xml differs from what the handle last saw (at the
   open, or at the last change returned), so that no change made meanwhile is lost; RegCloseKey ends
   a wait in progress. */
#include <ctype.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>
#include <unistd.h>

#define HKEY_CURRENT_USER 0x80000001u
#define ERROR_SUCCESS 0
#define ERROR_FILE_NOT_FOUND 2
#define ERROR_INVALID_HANDLE 6

typedef struct { char *values, *seen; volatile int closed; } regkey_t;

static char *read_all(const char *path)
{
    char *text = calloc(1, 1);
    size_t n = 0, got;
    char buf[4096];
    FILE *f = fopen(path, "r");
    if (!f)
        return text;
    while ((got = fread(buf, 1, sizeof buf, f)) > 0) {
        text = realloc(text, n + got + 1);
        memcpy(text + n, buf, got);
        text[n += got] = 0;
    }
    fclose(f);
    return text;
}

/* Mono truncates values.xml before it writes it: the content counts once two reads agree. */
static char *read_settled(const char *path)
{
    char *text = read_all(path), *again;
    for (;;) {
        usleep(50 * 1000);
        again = read_all(path);
        if (strcmp(text, again) == 0)
            break;
        free(text);
        text = again;
    }
    free(again);
    return text;
}

long RegOpenKeyEx(void *hkey, const char *subkey, unsigned int options, unsigned int sam, regkey_t **result)
{
    const char *home = getenv("HOME");
    char dir[4096], *c;
    struct stat st;
    regkey_t *key;
    if ((uint32_t)(uintptr_t)hkey != HKEY_CURRENT_USER || !home)
        return ERROR_INVALID_HANDLE;
    c = dir + snprintf(dir, sizeof dir, "%s/.mono/registry/CurrentUser/", home);
    snprintf(c, dir + sizeof dir - c, "%s", subkey);
    for (; *c; c++)
        *c = *c == '\\' ? '/' : tolower((unsigned char)*c);
    if (stat(dir, &st) != 0 || !S_ISDIR(st.st_mode))
        return ERROR_FILE_NOT_FOUND;
    key = calloc(1, sizeof *key);
    key->values = malloc(strlen(dir) + sizeof "/values.xml");
    sprintf(key->values, "%s/values.xml", dir);
    key->seen = read_settled(key->values);
    *result = key;
    return ERROR_SUCCESS;
}

long RegNotifyChangeKeyValue(regkey_t *key, int subtree, unsigned int filter, void *event, int async)
{
    char *now;
    int changed = 0;
    while (!changed && !key->closed) {
        usleep(200 * 1000);
        now = read_all(key->values);
        if (strcmp(key->seen, now) != 0) {
            free(now);
            now = read_settled(key->values);
        }
        changed = strcmp(key->seen, now) != 0;
        free(changed ? key->seen : now);
        if (changed)
            key->seen = now;
    }
    return changed ? ERROR_SUCCESS : ERROR_INVALID_HANDLE;
}

/* The key is kept, so that a late call on a closed handle fails instead of reading freed memory. */
long RegCloseKey(regkey_t *key)
{
    key->closed = 1;
    return ERROR_SUCCESS;
}

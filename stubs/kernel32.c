/* Stand-in for kernel32.dll on Linux, loaded by Mono as libkernel32.so: the private profile (ini
   file) functions as Windows does them, and Beep, which writes a line to stderr. */
#include <ctype.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>
#include <unistd.h>

/* Line indexes of the section's header, of the key's line, and after the section's last line. */
typedef struct { int section, key, end; } place_t;

static char *unix_path(const char *path)
{
    char *copy = strdup(path), *c;
    for (c = copy; *c; c++)
        if (*c == '\\')
            *c = '/';
    return copy;
}

static char *trim(char *s)
{
    char *end;
    while (isspace((unsigned char)*s))
        s++;
    end = s + strlen(s);
    while (end > s && isspace((unsigned char)end[-1]))
        *--end = 0;
    return s;
}

static int read_lines(const char *path, char ***lines)
{
    char buf[1024];
    int n = 0;
    FILE *f = fopen(path, "r");
    *lines = NULL;
    if (!f)
        return 0;
    while (fgets(buf, sizeof buf, f)) {
        *lines = realloc(*lines, (n + 1) * sizeof(char *));
        (*lines)[n++] = strdup(buf);
    }
    fclose(f);
    return n;
}

static void free_lines(char **lines, int n)
{
    while (n > 0)
        free(lines[--n]);
    free(lines);
}

static place_t find(char **lines, int n, const char *section, const char *key)
{
    place_t place = { -1, -1, -1 };
    int in = 0, i;
    for (i = 0; i < n; i++) {
        char buf[1024], *s, *c;
        snprintf(buf, sizeof buf, "%s", lines[i]);
        s = trim(buf);
        if (*s == '[') {
            if ((c = strchr(s, ']')) != NULL)
                *c = 0;
            in = place.section < 0 && strcasecmp(trim(s + 1), section) == 0;
            if (in)
                place.section = i, place.end = i + 1;
            continue;
        }
        if (!in)
            continue;
        if (*s)
            place.end = i + 1;
        if ((c = strchr(s, '=')) != NULL && place.key < 0) {
            *c = 0;
            if (strcasecmp(trim(s), key) == 0)
                place.key = i;
        }
    }
    return place;
}

int GetPrivateProfileString(const char *section, const char *key, const char *def, char *ret, int size, const char *path)
{
    char *file = unix_path(path), **lines, buf[1024];
    int n = read_lines(file, &lines), len;
    place_t place = find(lines, n, section, key);
    const char *value = def ? def : "";
    if (place.key >= 0) {
        snprintf(buf, sizeof buf, "%s", lines[place.key]);
        value = trim(strchr(buf, '=') + 1);
    }
    len = 0;
    if (size > 0) {
        len = (int)strlen(value);
        if (len > size - 1)
            len = size - 1;
        memcpy(ret, value, len);
        ret[len] = 0;
    }
    free_lines(lines, n);
    free(file);
    return len;
}

int WritePrivateProfileString(const char *section, const char *key, const char *value, const char *path)
{
    char *file = unix_path(path), **lines;
    int n = read_lines(file, &lines), i;
    place_t place = find(lines, n, section, key);
    FILE *f = fopen(file, "w");
    free(file);
    if (!f) {
        free_lines(lines, n);
        return 0;
    }
    for (i = 0; i <= n; i++) {
        if (i == place.key || (place.key < 0 && i == place.end))
            fprintf(f, "%s=%s\r\n", key, value);
        if (i < n && i != place.key)
            fprintf(f, "%s%s", lines[i], strchr(lines[i], '\n') ? "" : "\r\n");
    }
    if (place.section < 0)
        fprintf(f, "[%s]\r\n%s=%s\r\n", section, key, value);
    fclose(f);
    free_lines(lines, n);
    return 1;
}

int Beep(unsigned int freq, unsigned int duration)
{
    fprintf(stderr, "kernel32: Beep %u Hz %u ms\n", freq, duration);
    usleep(duration * 1000);
    return 1;
}

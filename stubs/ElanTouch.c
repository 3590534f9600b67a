/* Stand-in for the touch controller's native library (ElanTouch.dll), loaded by Mono as
   libElanTouch.so. It simulates the devices described in the text file that the environment
   variable ELANTOUCH_DEVICES names, one line each:
       device VID PID XMAX YMAX    a device: VID and PID in hex, its range 0..XMAX, 0..YMAX
       report DELAY down|up X Y    a finger report of the device above, DELAY ms after the last
   Reports are handed out in order while the device is in mouse mode; each mode switch and each
   report handed out writes a line to stderr. */
#include <pthread.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <time.h>
#include <unistd.h>

#define TP_SUCCESS 0
#define TP_ERR_NO_DEVICE -1
#define TP_ERR_TIMEOUT -2
#define MAX_DEVICES 16

typedef struct { int delay, tip, x, y; } report_t;
typedef struct { int vid, pid, xmax, ymax, mouse, count, next; long long since; report_t *reports; } device_t;

static device_t g_devices[MAX_DEVICES];
static int g_count;
static pthread_mutex_t g_lock = PTHREAD_MUTEX_INITIALIZER;

static long long now_ms(void)
{
    struct timespec t;
    clock_gettime(CLOCK_MONOTONIC, &t);
    return t.tv_sec * 1000LL + t.tv_nsec / 1000000;
}

void Disconnect(void)
{
    pthread_mutex_lock(&g_lock);
    while (g_count > 0)
        free(g_devices[--g_count].reports);
    memset(g_devices, 0, sizeof g_devices);
    pthread_mutex_unlock(&g_lock);
}

/* Connects every listed device with this VID and, unless pid is 0, this PID. */
int Connect(int vid, int pid, int reserved)
{
    const char *path = getenv("ELANTOUCH_DEVICES");
    FILE *f = path ? fopen(path, "r") : NULL;
    char line[256], tip[16];
    device_t *device = NULL, d;
    report_t r;
    Disconnect();
    if (!f)
        return TP_ERR_NO_DEVICE;
    pthread_mutex_lock(&g_lock);
    while (fgets(line, sizeof line, f)) {
        memset(&d, 0, sizeof d);
        if (sscanf(line, " device %x %x %d %d", &d.vid, &d.pid, &d.xmax, &d.ymax) == 4) {
            device = d.vid == vid && (pid == 0 || d.pid == pid) && g_count < MAX_DEVICES ? &g_devices[g_count++] : NULL;
            if (device)
                *device = d;
        } else if (device && sscanf(line, " report %d %15s %d %d", &r.delay, tip, &r.x, &r.y) == 4) {
            r.tip = strcmp(tip, "down") == 0;
            device->reports = realloc(device->reports, (device->count + 1) * sizeof r);
            device->reports[device->count++] = r;
        }
    }
    fclose(f);
    pthread_mutex_unlock(&g_lock);
    return g_count > 0 ? TP_SUCCESS : TP_ERR_NO_DEVICE;
}

int GetHIDDeviceCount(void)
{
    return g_count;
}

int GetPID(int index)
{
    return index >= 0 && index < g_count ? g_devices[index].pid : 0;
}

int GetRange(int index, int *xmax, int *ymax)
{
    if (index < 0 || index >= g_count)
        return TP_ERR_NO_DEVICE;
    *xmax = g_devices[index].xmax;
    *ymax = g_devices[index].ymax;
    return TP_SUCCESS;
}

static int switch_mode(int index, int mouse)
{
    int ret = TP_ERR_NO_DEVICE;
    pthread_mutex_lock(&g_lock);
    if (index >= 0 && index < g_count) {
        g_devices[index].mouse = mouse;
        g_devices[index].since = now_ms();
        fprintf(stderr, "ElanTouch: device %d (PID %04X) in %s mode\n", index, g_devices[index].pid, mouse ? "mouse" : "TP");
        ret = TP_SUCCESS;
    }
    pthread_mutex_unlock(&g_lock);
    return ret;
}

int SwitchToMouse(int index)
{
    return switch_mode(index, 1);
}

int SwitchToTP(int index)
{
    return switch_mode(index, 0);
}

/* Waits up to timeout ms for the device's next report to fall due. */
int ReadFingerReport(int index, int *tip, int *x, int *y, int timeout)
{
    long long end = now_ms() + timeout;
    for (;;) {
        device_t *d = &g_devices[index];
        pthread_mutex_lock(&g_lock);
        if (index < 0 || index >= g_count) {
            pthread_mutex_unlock(&g_lock);
            return TP_ERR_NO_DEVICE;
        }
        if (d->mouse && d->next < d->count && now_ms() >= d->since + d->reports[d->next].delay) {
            report_t *r = &d->reports[d->next++];
            d->since = now_ms();
            *tip = r->tip, *x = r->x, *y = r->y;
            fprintf(stderr, "ElanTouch: device %d report %s %d %d\n", index, r->tip ? "down" : "up", r->x, r->y);
            pthread_mutex_unlock(&g_lock);
            return TP_SUCCESS;
        }
        pthread_mutex_unlock(&g_lock);
        if (now_ms() >= end)
            return TP_ERR_TIMEOUT;
        usleep(5000);
    }
}

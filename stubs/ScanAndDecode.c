/* Stand-in for the native scanning library (ScanAndDecode), its camera and its preview window.
 * Camera N is the binary PGM file camera<N>.pgm in the working folder, read afresh at every grab;
 * the preview window is not drawn, its place and size are only logged. zbar does the decoding.
 * Build: gcc -shared -fPIC -o libScanAndDecode.so ScanAndDecode.c -lzbar -lpthread */
#include <pthread.h>
#include <stdarg.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <unistd.h>
#include <zbar.h>

typedef void (*callback_t)(const char *data, const char *format, void *obj);

typedef struct {
    int timeout, interval, ean, brightness, mirror, logs;
    int continuous, preview, locX, locY, winSizeX, winSizeY, camera;
    callback_t cb;
    void *obj;
    pthread_t thread;
    int running, looping;
    volatile int stopping;
    pthread_mutex_t lock;
    char data[4096], format[32], version[32];
} gateway;

static void note(gateway *g, const char *fmt, ...)
{
    va_list args;
    if (!g->logs) return;
    va_start(args, fmt);
    fprintf(stderr, "ScanAndDecode: ");
    vfprintf(stderr, fmt, args);
    fputc('\n', stderr);
    va_end(args);
}

/* One frame of the camera with the brightness added, or NULL when there is none. */
static unsigned char *grab(gateway *g, int *w, int *h)
{
    char name[32];
    int max;
    unsigned char *px = NULL;
    snprintf(name, sizeof name, "camera%d.pgm", g->camera);
    FILE *f = fopen(name, "rb");
    if (!f) return NULL;
    if (fscanf(f, "P5 %d %d %d", w, h, &max) == 3 && fgetc(f) != EOF && *w > 0 && *h > 0 && max == 255) {
        size_t n = (size_t)*w * *h;
        px = malloc(n);
        if (fread(px, 1, n, f) != n) { free(px); px = NULL; }
        for (size_t i = 0; px && i < n; i++) {
            int v = px[i] + g->brightness;
            px[i] = v < 0 ? 0 : v > 255 ? 255 : v;
        }
    }
    fclose(f);
    return px;
}

static int decode(gateway *g, char *data, size_t size, char *format)
{
    int w, h, found = 0;
    unsigned char *px = grab(g, &w, &h);
    if (!px) return 0;
    zbar_image_scanner_t *scanner = zbar_image_scanner_create();
    zbar_image_scanner_set_config(scanner, 0, ZBAR_CFG_ENABLE, 0);
    zbar_image_scanner_set_config(scanner, ZBAR_QRCODE, ZBAR_CFG_ENABLE, 1);
    zbar_image_scanner_set_config(scanner, ZBAR_EAN13, ZBAR_CFG_ENABLE, g->ean);
    zbar_image_scanner_set_config(scanner, ZBAR_EAN8, ZBAR_CFG_ENABLE, g->ean);
    zbar_image_t *image = zbar_image_create();
    zbar_image_set_format(image, zbar_fourcc('Y', '8', '0', '0'));
    zbar_image_set_size(image, w, h);
    zbar_image_set_data(image, px, (unsigned long)w * h, zbar_image_free_data);
    if (zbar_scan_image(scanner, image) > 0) {
        const zbar_symbol_t *symbol = zbar_image_first_symbol(image);
        snprintf(data, size, "%s", zbar_symbol_get_data(symbol));
        strcpy(format, zbar_get_symbol_name(zbar_symbol_get_type(symbol)));
        note(g, "read %s: %s", format, data);
        found = 1;
    }
    zbar_image_destroy(image);
    zbar_image_scanner_destroy(scanner);
    return found;
}

static void *scan(void *arg)
{
    gateway *g = arg;
    char data[sizeof g->data], format[sizeof g->format];
    for (int waited = 0; !g->stopping; waited += 100) {
        if (decode(g, data, sizeof data, format)) {
            if (!g->looping) {
                pthread_mutex_lock(&g->lock);
                strcpy(g->data, data);
                strcpy(g->format, format);
                pthread_mutex_unlock(&g->lock);
                return NULL;
            }
            if (g->cb) g->cb(data, format, g->obj);
            for (int i = 0; i < g->interval * 10 && !g->stopping; i++) usleep(100000);
        } else if (!g->looping && waited >= g->timeout * 1000) {
            note(g, "timeout after %d s", g->timeout);
            return NULL;
        } else {
            usleep(100000);
        }
    }
    return NULL;
}

void qr_stop(gateway *g)
{
    if (!g->running) return;
    g->stopping = 1;
    pthread_join(g->thread, NULL);
    g->running = 0;
    note(g, "stopped");
}

static void start(gateway *g, int looping)
{
    qr_stop(g);
    g->stopping = 0;
    g->looping = looping;
    g->running = pthread_create(&g->thread, NULL, scan, g) == 0;
}

gateway *qr_create_gateway(void)
{
    gateway *g = calloc(1, sizeof *g);
    g->timeout = 20;
    g->interval = 5;
    pthread_mutex_init(&g->lock, NULL);
    return g;
}

void qr_gateway_init(gateway *g, int timeout, int isContinous, int isPreviewON, int locX, int locY,
                     int winSizeX, int winSizeY, int cameraID)
{
    g->timeout = timeout;
    g->continuous = isContinous;
    g->preview = isPreviewON;
    g->locX = locX;
    g->locY = locY;
    g->winSizeX = winSizeX;
    g->winSizeY = winSizeY;
    g->camera = cameraID;
    note(g, "init camera %d, preview %s at (%d,%d) size %dx%d", cameraID, isPreviewON ? "on" : "off",
         locX, locY, winSizeX, winSizeY);
}

void qr_set_continous_mode_callback(gateway *g, callback_t cb, void *obj)
{
    g->cb = cb;
    g->obj = obj;
}

void qr_update_brightness(gateway *g, int value) { g->brightness = value; }
void qr_set_preview_mirror(gateway *g, int value) { g->mirror = value; }
void qr_set_timeout(gateway *g, int timeout) { g->timeout = timeout; }
void qr_set_scan_interval(gateway *g, int scan_interval) { g->interval = scan_interval; }
void qr_set_ean_support(gateway *g, int value) { g->ean = value; }
void qr_logs_enable(gateway *g, int option) { g->logs = option; }
void qr_start_normal(gateway *g) { start(g, 0); }
void qr_start_continous(gateway *g) { start(g, 1); }

gateway *qr_destroy_gateway(gateway *g)
{
    qr_stop(g);
    pthread_mutex_destroy(&g->lock);
    free(g);
    return NULL;
}

const char *qr_get_barcode_data(gateway *g) { return g->data; }
const char *qr_get_barcode_format(gateway *g) { return g->format; }

const char *qr_get_current_version(gateway *g)
{
    strcpy(g->version, "1.0.0-stand-in");
    return g->version;
}

void qr_clear_db(gateway *g, int type)
{
    pthread_mutex_lock(&g->lock);
    if (type == 1) g->data[0] = 0;
    else if (type == 2) g->format[0] = 0;
    else if (type == 0) g->version[0] = 0;
    pthread_mutex_unlock(&g->lock);
}

void qr_get_current_preview(gateway *g, const char *path)
{
    int w, h;
    unsigned char *px = grab(g, &w, &h);
    if (!px) return;
    for (int y = 0; g->mirror && y < h; y++)
        for (int x = 0; x < w / 2; x++) {
            unsigned char t = px[y * w + x];
            px[y * w + x] = px[y * w + w - 1 - x];
            px[y * w + w - 1 - x] = t;
        }
    FILE *f = fopen(path, "wb");
    if (f) {
        fprintf(f, "P5\n%d %d\n255\n", w, h);
        fwrite(px, 1, (size_t)w * h, f);
        fclose(f);
    }
    free(px);
}

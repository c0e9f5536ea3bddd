/*
 * Stand-in for the Windows MCI sound device (winmm.dll) that plays no sound.
 * It exports mciSendString and mciGetErrorString as MciAudioPlayer (src/GH/Audio) declares them
 * (CharSet.Auto, which Mono on Linux marshals as UTF-8 char*) and answers the command strings that
 * class sends, keeping a clock per device in place of the sound:
 *   open "path" type waveaudio alias A     reads the length from the WAV header
 *   set A time format milliseconds
 *   status A length | position | mode      answers in the return buffer
 *   play A, pause A, resume A, stop A, seek A to start | end | N
 *   close A, close all
 * Position runs on a monotonic clock while playing, is clamped to the length (the device then
 * stops) and is held while paused or stopped. Error codes are those of the real winmm.
 */
#define _POSIX_C_SOURCE 200809L
#include <ctype.h>
#include <pthread.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>
#include <time.h>

#define E_UNRECOGNIZED_KEYWORD 259
#define E_UNRECOGNIZED_COMMAND 261
#define E_INVALID_DEVICE_NAME 263
#define E_OUT_OF_MEMORY 264
#define E_MISSING_COMMAND_STRING 267
#define E_PARAM_OVERFLOW 268
#define E_BAD_INTEGER 270
#define E_MISSING_PARAMETER 273
#define E_FILE_NOT_FOUND 275
#define E_OUTOFRANGE 282
#define E_DUPLICATE_ALIAS 289
#define E_MISSING_DEVICE_NAME 292
#define E_BAD_TIME_FORMAT 293
#define E_NO_CLOSING_QUOTE 294
#define E_INVALID_FILE 296

enum { STOPPED, PLAYING, PAUSED };
static const char *const mode_names[] = { "stopped", "playing", "paused" };

struct device {
    char *alias;
    unsigned long length;   /* ms */
    double base;            /* position (ms) when last stopped, paused or started */
    double since;           /* clock (ms) when playing started */
    int mode;
    struct device *next;
};

static struct device *devices;
static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;

static double now_ms(void)
{
    struct timespec t;
    clock_gettime(CLOCK_MONOTONIC, &t);
    return t.tv_sec * 1000.0 + t.tv_nsec / 1e6;
}

/* The current position; a playing device that has reached the end stops there. */
static double position(struct device *d)
{
    if (d->mode == PLAYING) {
        double p = d->base + (now_ms() - d->since);
        if (p < (double)d->length) return p;
        d->base = (double)d->length;
        d->mode = STOPPED;
    }
    return d->base;
}

static int is(const char *a, const char *b) { return strcasecmp(a, b) == 0; }

static unsigned long le32(const unsigned char *p)
{
    return p[0] | (unsigned long)p[1] << 8 | (unsigned long)p[2] << 16 | (unsigned long)p[3] << 24;
}

/* Length in ms from a RIFF/WAVE file: data bytes / byte rate * 1000. */
static unsigned read_length(const char *path, unsigned long *ms)
{
    unsigned char head[12], chunk[8], fmt[16];
    unsigned long rate = 0;
    unsigned err = E_INVALID_FILE;
    FILE *f = fopen(path, "rb");
    if (!f) return E_FILE_NOT_FOUND;
    if (fread(head, 1, 12, f) == 12 && !memcmp(head, "RIFF", 4) && !memcmp(head + 8, "WAVE", 4)) {
        while (fread(chunk, 1, 8, f) == 8) {
            unsigned long size = le32(chunk + 4);
            if (!memcmp(chunk, "fmt ", 4)) {
                if (size < 16 || fread(fmt, 1, 16, f) != 16) break;
                rate = le32(fmt + 8);   /* byte rate: after format, channels, sample rate */
                size -= 16;
            } else if (!memcmp(chunk, "data", 4)) {
                if (rate) { *ms = (unsigned long)((unsigned long long)size * 1000 / rate); err = 0; }
                break;
            }
            if (fseek(f, (long)(size + (size & 1)), SEEK_CUR) != 0) break;   /* chunks are word-aligned */
        }
    }
    fclose(f);
    return err;
}

static struct device *find(const char *alias)
{
    for (struct device *d = devices; d; d = d->next)
        if (is(d->alias, alias)) return d;
    return NULL;
}

static void drop(struct device *d)
{
    struct device **p = &devices;
    while (*p != d) p = &(*p)->next;
    *p = d->next;
    free(d->alias);
    free(d);
}

/* Splits the command into words in place; a double-quoted word may hold spaces. */
static int split(char *s, char **words, int max)
{
    int n = 0;
    for (;;) {
        while (isspace((unsigned char)*s)) s++;
        if (!*s) return n;
        if (n == max) return -1;
        if (*s == '"') {
            words[n++] = ++s;
            if (!(s = strchr(s, '"'))) return -2;
            *s++ = 0;
        } else {
            words[n++] = s;
            while (*s && !isspace((unsigned char)*s)) s++;
            if (*s) *s++ = 0;
        }
    }
}

/* open "path" [type waveaudio] [alias A]; without an alias the path names the device. */
static unsigned open_device(char **w, int n)
{
    const char *alias = w[1];
    unsigned long length = 0;
    unsigned err;
    struct device *d;
    for (int i = 2; i < n; i += 2) {
        if (i + 1 == n) return E_MISSING_PARAMETER;
        if (is(w[i], "alias")) alias = w[i + 1];
        else if (!is(w[i], "type") || !is(w[i + 1], "waveaudio")) return E_UNRECOGNIZED_KEYWORD;
    }
    if (find(alias)) return E_DUPLICATE_ALIAS;
    if ((err = read_length(w[1], &length)) != 0) return err;
    if (!(d = calloc(1, sizeof *d)) || !(d->alias = strdup(alias))) { free(d); return E_OUT_OF_MEMORY; }
    d->length = length;
    d->mode = STOPPED;
    d->next = devices;
    devices = d;
    return 0;
}

static unsigned status(struct device *d, const char *item, char *ret, int len)
{
    char out[32];
    if (is(item, "length")) snprintf(out, sizeof out, "%lu", d->length);
    else if (is(item, "position")) snprintf(out, sizeof out, "%lu", (unsigned long)position(d));
    else if (is(item, "mode")) { position(d); snprintf(out, sizeof out, "%s", mode_names[d->mode]); }
    else return E_UNRECOGNIZED_KEYWORD;
    if (!ret || len <= (int)strlen(out)) return E_PARAM_OVERFLOW;
    strcpy(ret, out);
    return 0;
}

static unsigned run(char **w, int n, char *ret, int len)
{
    struct device *d;
    if (n == 0) return E_MISSING_COMMAND_STRING;
    if (is(w[0], "open")) return n < 2 ? E_MISSING_DEVICE_NAME : open_device(w, n);
    if (n < 2) return E_MISSING_DEVICE_NAME;
    if (is(w[0], "close") && is(w[1], "all")) {
        while (devices) drop(devices);
        return 0;
    }
    if (!(d = find(w[1]))) return E_INVALID_DEVICE_NAME;
    if (is(w[0], "close")) { drop(d); return 0; }
    if (is(w[0], "set"))
        return n == 5 && is(w[2], "time") && is(w[3], "format")
            && (is(w[4], "milliseconds") || is(w[4], "ms")) ? 0 : E_BAD_TIME_FORMAT;
    if (is(w[0], "status")) return n == 3 ? status(d, w[2], ret, len) : E_MISSING_PARAMETER;
    if (is(w[0], "seek")) {
        unsigned long to;
        char *end;
        if (n != 4 || !is(w[2], "to")) return E_MISSING_PARAMETER;
        if (is(w[3], "start")) to = 0;
        else if (is(w[3], "end")) to = d->length;
        else {
            to = strtoul(w[3], &end, 10);
            if (*end || !isdigit((unsigned char)w[3][0])) return E_BAD_INTEGER;
            if (to > d->length) return E_OUTOFRANGE;
        }
        d->base = (double)to;   /* seeking stops playback, as in winmm */
        d->mode = STOPPED;
        return 0;
    }
    if (n != 2) return E_UNRECOGNIZED_KEYWORD;
    position(d);   /* settles a device that has reached the end */
    if (is(w[0], "play") || is(w[0], "resume")) {
        if (d->mode == PLAYING || (d->mode == STOPPED && is(w[0], "resume"))) return 0;
        d->since = now_ms();
        d->mode = PLAYING;
    } else if (is(w[0], "pause") || is(w[0], "stop")) {
        int to = is(w[0], "pause") ? PAUSED : STOPPED;
        if (d->mode == STOPPED) return 0;
        d->base = position(d);
        d->mode = to;
    } else {
        return E_UNRECOGNIZED_COMMAND;
    }
    return 0;
}

unsigned int mciSendString(const char *command, char *ret, int len, void *callback)
{
    char *copy, *words[12];
    unsigned err;
    int n;
    (void)callback;
    if (ret && len > 0) ret[0] = 0;
    if (!command) return E_MISSING_COMMAND_STRING;
    if (!(copy = strdup(command))) return E_OUT_OF_MEMORY;
    pthread_mutex_lock(&lock);
    n = split(copy, words, 12);
    err = n == -2 ? E_NO_CLOSING_QUOTE : n < 0 ? E_UNRECOGNIZED_KEYWORD : run(words, n, ret, len);
    pthread_mutex_unlock(&lock);
    free(copy);
    return err;
}

static const struct { unsigned code; const char *text; } texts[] = {
    { 0, "The specified command was carried out." },
    { E_UNRECOGNIZED_KEYWORD, "The driver cannot recognize the specified command parameter." },
    { E_UNRECOGNIZED_COMMAND, "The driver cannot recognize the specified command." },
    { E_INVALID_DEVICE_NAME, "The specified device is not open or is not recognized by MCI." },
    { E_OUT_OF_MEMORY, "Not enough memory available for this task." },
    { E_MISSING_COMMAND_STRING, "No command was specified." },
    { E_PARAM_OVERFLOW, "The output string was too large to fit in the return buffer." },
    { E_BAD_INTEGER, "The specified integer is invalid for this command." },
    { E_MISSING_PARAMETER, "The specified command requires a parameter." },
    { E_FILE_NOT_FOUND, "Cannot find the specified file." },
    { E_OUTOFRANGE, "The specified parameter is out of range for the specified command." },
    { E_DUPLICATE_ALIAS, "The specified alias is already being used in this application." },
    { E_MISSING_DEVICE_NAME, "A device name is required for this command." },
    { E_BAD_TIME_FORMAT, "The specified value for the time format is invalid." },
    { E_NO_CLOSING_QUOTE, "A closing double-quotation mark is missing." },
    { E_INVALID_FILE, "The file is not a readable WAV file." },
};

/* Writes the text of an error code; false (0) for a code it does not know. */
int mciGetErrorString(unsigned int code, char *text, unsigned int size)
{
    if (!text || size == 0) return 0;
    text[0] = 0;
    for (size_t i = 0; i < sizeof texts / sizeof texts[0]; i++)
        if (texts[i].code == code) {
            snprintf(text, size, "%s", texts[i].text);
            return 1;
        }
    return 0;
}

/*
 * Shared by the vendor-library stand-ins in this folder (not a vendor header): the one stand-in
 * device's signal, noise with a carrier at CARRIER_HZ, mixed down to the frequency it is tuned
 * to, and a thread that delivers it in blocks at the sample rate set.
 *
 * SELROVEL_STANDIN_UNPLUG_MS, when set as a stream starts, unplugs the device that many
 * milliseconds later: the stream ends as a pulled cable ends it, and the library says so.
 */
#ifndef SELROVEL_STANDIN_H
#define SELROVEL_STANDIN_H

#include <math.h>
#include <pthread.h>
#include <stdint.h>
#include <stdlib.h>
#include <string.h>
#include <time.h>

#define EXPORT __attribute__((visibility("default")))

/* Where the stand-in's one transmitter is. */
#define CARRIER_HZ 100100000.0

typedef struct standin_stream standin_stream;

/* Hands one block of interleaved float I/Q (full scale 1.0) to the library's caller. */
typedef void (*standin_deliver)(standin_stream *stream, const float *iq, int samples);

/* Told, on the stream's thread, that the device was unplugged; may be left null. */
typedef void (*standin_unplugged)(standin_stream *stream);

struct standin_stream {
    /* What the device is set to; written by the caller's thread, read per block. */
    volatile double rate_hz, frequency_hz, gain_db;
    int block;
    standin_deliver deliver;
    standin_unplugged on_unplug;
    void *owner;
    /* The running stream. */
    pthread_t thread;
    volatile int running, unplugged;
    int started;
    double phase;
    uint64_t noise;
    struct timespec began;
    double done;
    long unplug_ms;
    float *buffer;
};

static inline double standin_now(void)
{
    struct timespec now;
    clock_gettime(CLOCK_MONOTONIC, &now);
    return now.tv_sec + now.tv_nsec / 1e9;
}

/* Uniform in [-1, 1), xorshift64. */
static inline float standin_uniform(standin_stream *s)
{
    s->noise ^= s->noise << 13;
    s->noise ^= s->noise >> 7;
    s->noise ^= s->noise << 17;
    return (float)((s->noise >> 11) * (2.0 / 9007199254740992.0) - 1.0);
}

/* Writes n samples of the signal as the device now hears it: the carrier by a rotating phasor. */
static inline void standin_fill(standin_stream *s, float *iq, int n)
{
    double step = 2 * M_PI * (CARRIER_HZ - s->frequency_hz) / s->rate_hz;
    double level = pow(10.0, s->gain_db / 20.0);
    double carrier = fmin(0.25 * level, 0.5), floor = fmin(0.005 * level, 0.1);
    /* A carrier the filters would not pass is not heard. */
    if (fabs(CARRIER_HZ - s->frequency_hz) > s->rate_hz / 2)
        carrier = 0;
    double re = carrier * cos(s->phase), im = carrier * sin(s->phase), turn_re = cos(step), turn_im = sin(step);
    for (int i = 0; i < n; i++) {
        iq[2 * i] = (float)(re + floor * (standin_uniform(s) + standin_uniform(s)));
        iq[2 * i + 1] = (float)(im + floor * (standin_uniform(s) + standin_uniform(s)));
        double next = re * turn_re - im * turn_im;
        im = re * turn_im + im * turn_re;
        re = next;
    }
    s->phase = fmod(s->phase + step * n, 2 * M_PI);
}

/* Marks the start of a stream: its clock, and the unplug asked for. */
static inline void standin_begin(standin_stream *s)
{
    const char *unplug = getenv("SELROVEL_STANDIN_UNPLUG_MS");
    s->unplug_ms = unplug && *unplug ? atol(unplug) : -1;
    s->unplugged = 0;
    s->done = 0;
    s->noise = 0x9E3779B97F4A7C15ull;
    clock_gettime(CLOCK_MONOTONIC, &s->began);
}

static inline double standin_elapsed(standin_stream *s)
{
    return standin_now() - (s->began.tv_sec + s->began.tv_nsec / 1e9);
}

/* Whether the unplug asked for has come. */
static inline int standin_unplug_due(standin_stream *s)
{
    if (s->unplug_ms >= 0 && standin_elapsed(s) * 1000 >= s->unplug_ms)
        s->unplugged = 1;
    return s->unplugged;
}

/* Waits until the samples made so far are due at the rate set. */
static inline void standin_pace(standin_stream *s, int samples)
{
    s->done += samples / s->rate_hz;
    double wait = s->done - standin_elapsed(s);
    if (wait > 0) {
        struct timespec pause = { (time_t)wait, (long)((wait - (time_t)wait) * 1e9) };
        nanosleep(&pause, NULL);
    }
}

/* Reads on demand, for the synchronous libraries: n samples, due at the rate. */
static inline int standin_read(standin_stream *s, float *iq, int n)
{
    if (standin_unplug_due(s))
        return -1;
    standin_fill(s, iq, n);
    standin_pace(s, n);
    return 0;
}

static inline void *standin_run(void *argument)
{
    standin_stream *s = argument;
    while (s->running) {
        if (standin_unplug_due(s))
            break;
        standin_fill(s, s->buffer, s->block);
        s->deliver(s, s->buffer, s->block);
        standin_pace(s, s->block);
    }
    if (s->unplugged && s->on_unplug)
        s->on_unplug(s);
    s->running = 0;
    return NULL;
}

/* Starts delivering on the stand-in's own thread; 0 on success. */
static inline int standin_start(standin_stream *s)
{
    if (s->started)
        return -1;
    standin_begin(s);
    s->buffer = malloc(sizeof(float) * 2 * s->block);
    s->running = 1;
    if (!s->buffer || pthread_create(&s->thread, NULL, standin_run, s) != 0) {
        s->running = 0;
        free(s->buffer);
        s->buffer = NULL;
        return -1;
    }
    s->started = 1;
    return 0;
}

/* Stops the thread and waits for it, so no block is delivered after. */
static inline void standin_stop(standin_stream *s)
{
    if (!s->started)
        return;
    s->running = 0;
    pthread_join(s->thread, NULL);
    s->started = 0;
    free(s->buffer);
    s->buffer = NULL;
}

#endif

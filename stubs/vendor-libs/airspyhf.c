/*
 * Stands in for libairspyhf (Airspy HF+ host library), built as libairspyhf.so.1 by build.sh: the
 * airspyhf_* functions the program imports, over one stand-in HF+ that streams noise and a carrier
 * as float I/Q on its own thread. Every failure is -1 (AIRSPYHF_ERROR), as in the library.
 */
#include <stdio.h>
#include "standin.h"

#define SUCCESS 0
#define ERROR -1
#define SERIAL 0x3B52A91C00000F17ull

typedef struct { uint32_t major, minor, revision; } lib_version_t;
typedef struct { uint32_t part_id; uint32_t serial_no[4]; } partid_serialno_t;
typedef struct {
    void *device;
    void *ctx;
    void *samples;
    int sample_count;
    uint64_t dropped_samples;
} transfer_t;
typedef int (*sample_block_cb_fn)(transfer_t *transfer);

typedef struct {
    int open, agc, lna;
    uint8_t attenuation;
    sample_block_cb_fn callback;
    void *ctx;
    standin_stream stream;
} device_t;

static device_t the_device;
static const uint32_t rates[] = { 912000, 768000, 456000, 384000, 256000, 192000 };
#define RATES 6

static void deliver(standin_stream *stream, const float *iq, int samples)
{
    device_t *device = stream->owner;
    transfer_t transfer = { device, device->ctx, (void *)iq, samples, 0 };
    device->callback(&transfer);
}

static int usable(device_t *device)
{
    return device == &the_device && device->open && !device->stream.unplugged ? SUCCESS : ERROR;
}

/* The level heard: the attenuator only counts with the AGC off, the LNA adds 6 dB. */
static void level(device_t *device)
{
    device->stream.gain_db = (device->agc ? 0 : -6.0 * device->attenuation) + (device->lna ? 6 : 0);
}

EXPORT void airspyhf_lib_version(lib_version_t *version)
{
    version->major = 1;
    version->minor = 6;
    version->revision = 8;
}

EXPORT int airspyhf_list_devices(uint64_t *serials, int count)
{
    if (serials && count > 0)
        serials[0] = SERIAL;
    return 1;
}

/* A device held elsewhere does not open; one unplugged is plugged in again. */
EXPORT int airspyhf_open_sn(device_t **device, uint64_t serial)
{
    if (serial != SERIAL || (the_device.open && !the_device.stream.unplugged))
        return ERROR;
    standin_stop(&the_device.stream);
    memset(&the_device, 0, sizeof the_device);
    the_device.open = 1;
    the_device.agc = 1;
    the_device.stream.rate_hz = rates[0];
    the_device.stream.frequency_hz = 7100000;
    the_device.stream.block = 1024;
    the_device.stream.deliver = deliver;
    the_device.stream.owner = &the_device;
    *device = &the_device;
    return SUCCESS;
}

EXPORT int airspyhf_open(device_t **device)
{
    return airspyhf_open_sn(device, SERIAL);
}

EXPORT int airspyhf_close(device_t *device)
{
    if (device != &the_device || !device->open)
        return ERROR;
    standin_stop(&device->stream);
    device->open = 0;
    return SUCCESS;
}

EXPORT int airspyhf_board_partid_serialno_read(device_t *device, partid_serialno_t *read)
{
    if (usable(device) != SUCCESS)
        return ERROR;
    memset(read, 0, sizeof *read);
    read->serial_no[2] = (uint32_t)(SERIAL >> 32);
    read->serial_no[3] = (uint32_t)SERIAL;
    return SUCCESS;
}

/* A length of 0 asks for the count. */
EXPORT int airspyhf_get_samplerates(device_t *device, uint32_t *buffer, uint32_t length)
{
    if (usable(device) != SUCCESS)
        return ERROR;
    if (length == 0)
        *buffer = RATES;
    else
        memcpy(buffer, rates, sizeof(uint32_t) * (length < RATES ? length : RATES));
    return SUCCESS;
}

EXPORT int airspyhf_set_samplerate(device_t *device, uint32_t rate)
{
    if (usable(device) != SUCCESS)
        return ERROR;
    for (int i = 0; i < RATES; i++)
        if (rates[i] == rate) {
            device->stream.rate_hz = rate;
            return SUCCESS;
        }
    return ERROR;
}

EXPORT int airspyhf_set_freq(device_t *device, uint32_t frequency)
{
    if (usable(device) != SUCCESS)
        return ERROR;
    device->stream.frequency_hz = frequency;
    return SUCCESS;
}

EXPORT int airspyhf_set_hf_agc(device_t *device, uint8_t flag)
{
    if (usable(device) != SUCCESS)
        return ERROR;
    device->agc = flag != 0;
    level(device);
    return SUCCESS;
}

EXPORT int airspyhf_set_hf_agc_threshold(device_t *device, uint8_t flag)
{
    (void)flag;
    return usable(device);
}

EXPORT int airspyhf_set_hf_att(device_t *device, uint8_t index)
{
    if (usable(device) != SUCCESS || index > 8)
        return ERROR;
    device->attenuation = index;
    level(device);
    return SUCCESS;
}

EXPORT int airspyhf_set_hf_lna(device_t *device, uint8_t flag)
{
    if (usable(device) != SUCCESS)
        return ERROR;
    device->lna = flag != 0;
    level(device);
    return SUCCESS;
}

EXPORT int airspyhf_set_calibration(device_t *device, int32_t ppb)
{
    (void)ppb;
    return usable(device);
}

EXPORT int airspyhf_start(device_t *device, sample_block_cb_fn callback, void *ctx)
{
    if (usable(device) != SUCCESS)
        return ERROR;
    device->callback = callback;
    device->ctx = ctx;
    return standin_start(&device->stream) == 0 ? SUCCESS : ERROR;
}

EXPORT int airspyhf_stop(device_t *device)
{
    if (device != &the_device || !device->open)
        return ERROR;
    standin_stop(&device->stream);
    return SUCCESS;
}

EXPORT int airspyhf_is_streaming(device_t *device)
{
    return device == &the_device && device->open && device->stream.running ? 1 : 0;
}

EXPORT int airspyhf_version_string_read(device_t *device, char *version, uint8_t length)
{
    if (usable(device) != SUCCESS)
        return ERROR;
    snprintf(version, length, "Selrovel stand-in HF+");
    return SUCCESS;
}

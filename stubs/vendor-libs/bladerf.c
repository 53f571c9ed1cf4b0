/*
 * Stands in for libbladeRF (bladeRF host library, 2.x API), built as libbladeRF.so.2 by build.sh:
 * the bladerf_* functions the program imports, over one stand-in bladeRF 2.0 micro whose
 * synchronous reads serve noise and a carrier as SC16 Q11 I/Q at the rate set. No device, no USB.
 */
#include <stdio.h>
#include <strings.h>
#include "standin.h"

#define BLADERF_ERR_INVAL -3
#define BLADERF_ERR_IO -5
#define BLADERF_ERR_NODEV -7
#define BLADERF_ERR_NOT_INIT -19

#define SERIAL "5e1f0a0c8b2d4e6f90a1b2c3d4e5f607"

struct bladerf_version { uint16_t major, minor, patch; const char *describe; };

struct bladerf_devinfo {
    int backend;
    char serial[33];
    uint8_t usb_bus, usb_addr;
    unsigned int instance;
    char manufacturer[33], product[33];
};

struct bladerf_range { int64_t min, max, step; float scale; };

typedef struct {
    int open, configured, enabled, manual;
    int gain;
    float *samples;
    unsigned int samples_length;
    standin_stream stream;
} device_t;

static device_t the_device;
static const struct bladerf_range frequency_range = { 70000000, 6000000000, 2, 1.0f };
static const struct bladerf_range gain_range = { -15, 60, 1, 1.0f };

static int usable(device_t *device)
{
    if (device != &the_device || !device->open)
        return BLADERF_ERR_INVAL;
    return device->stream.unplugged ? BLADERF_ERR_NODEV : 0;
}

/* The level heard: the gain set against 30 dB, or the AGC's own level. */
static void level(device_t *device)
{
    device->stream.gain_db = device->manual ? device->gain - 30 : 0;
}

EXPORT void bladerf_version(struct bladerf_version *version)
{
    version->major = 2;
    version->minor = 5;
    version->patch = 0;
    version->describe = "2.5.0-selrovel-stand-in";
}

EXPORT int bladerf_get_device_list(struct bladerf_devinfo **devices)
{
    struct bladerf_devinfo *list = calloc(1, sizeof *list);
    list->backend = 1;
    strcpy(list->serial, SERIAL);
    strcpy(list->manufacturer, "Nuand");
    strcpy(list->product, "bladeRF 2.0");
    *devices = list;
    return 1;
}

EXPORT void bladerf_free_device_list(struct bladerf_devinfo *devices)
{
    free(devices);
}

/* Opens by "*:serial=<serial>", or the first board for none; a board held elsewhere is no device, as libusb leaves it. */
EXPORT int bladerf_open(device_t **device, const char *identifier)
{
    const char *serial = identifier ? strstr(identifier, "serial=") : NULL;
    if (serial && strncasecmp(serial + 7, SERIAL, strlen(serial + 7)) != 0)
        return BLADERF_ERR_NODEV;
    if (the_device.open && !the_device.stream.unplugged)
        return BLADERF_ERR_NODEV;
    free(the_device.samples);
    memset(&the_device, 0, sizeof the_device);
    the_device.open = 1;
    the_device.stream.rate_hz = 30720000;
    the_device.stream.frequency_hz = 2400000000.0;
    *device = &the_device;
    return 0;
}

EXPORT void bladerf_close(device_t *device)
{
    if (device == &the_device)
        device->open = 0;
}

EXPORT int bladerf_get_serial(device_t *device, char *serial)
{
    int status = usable(device);
    if (status == 0)
        strcpy(serial, SERIAL);
    return status;
}

EXPORT const char *bladerf_get_board_name(device_t *device)
{
    (void)device;
    return "bladerf2";
}

EXPORT int bladerf_is_fpga_configured(device_t *device)
{
    int status = usable(device);
    return status == 0 ? 1 : status;
}

EXPORT int bladerf_get_frequency_range(device_t *device, int channel, const struct bladerf_range **range)
{
    (void)channel;
    *range = &frequency_range;
    return usable(device);
}

EXPORT int bladerf_get_gain_range(device_t *device, int channel, const struct bladerf_range **range)
{
    (void)channel;
    *range = &gain_range;
    return usable(device);
}

EXPORT int bladerf_set_sample_rate(device_t *device, int channel, uint32_t rate, uint32_t *actual)
{
    (void)channel;
    int status = usable(device);
    if (status == 0 && (rate < 520834 || rate > 61440000))
        return BLADERF_ERR_INVAL;
    if (status == 0) {
        device->stream.rate_hz = rate;
        if (actual)
            *actual = rate;
    }
    return status;
}

EXPORT int bladerf_set_bandwidth(device_t *device, int channel, uint32_t bandwidth, uint32_t *actual)
{
    (void)channel;
    if (actual)
        *actual = bandwidth;
    return usable(device);
}

EXPORT int bladerf_set_frequency(device_t *device, int channel, uint64_t frequency)
{
    (void)channel;
    int status = usable(device);
    if (status == 0 && ((int64_t)frequency < frequency_range.min || (int64_t)frequency > frequency_range.max))
        return BLADERF_ERR_INVAL;
    if (status == 0)
        device->stream.frequency_hz = (double)frequency;
    return status;
}

/* BLADERF_GAIN_MGC is manual; every other mode is an AGC. */
EXPORT int bladerf_set_gain_mode(device_t *device, int channel, int mode)
{
    (void)channel;
    int status = usable(device);
    if (status == 0) {
        device->manual = mode == 1;
        level(device);
    }
    return status;
}

EXPORT int bladerf_set_gain(device_t *device, int channel, int gain)
{
    (void)channel;
    int status = usable(device);
    if (status == 0) {
        device->gain = gain < gain_range.min ? (int)gain_range.min : gain > gain_range.max ? (int)gain_range.max : gain;
        level(device);
    }
    return status;
}

EXPORT int bladerf_set_bias_tee(device_t *device, int channel, uint8_t enable)
{
    (void)channel;
    (void)enable;
    return usable(device);
}

EXPORT int bladerf_sync_config(device_t *device, int layout, int format, unsigned int buffers, unsigned int buffer_size, unsigned int transfers, unsigned int timeout_ms)
{
    (void)buffers; (void)buffer_size; (void)transfers; (void)timeout_ms;
    int status = usable(device);
    /* BLADERF_RX_X1, BLADERF_FORMAT_SC16_Q11 only. */
    if (status == 0 && (layout != 0 || format != 0))
        return BLADERF_ERR_INVAL;
    if (status == 0)
        device->configured = 1;
    return status;
}

/* Enabling the receiver starts the stream's clock; disabling it stops the stream. */
EXPORT int bladerf_enable_module(device_t *device, int channel, uint8_t enable)
{
    (void)channel;
    int status = usable(device);
    if (status != 0)
        return status;
    device->enabled = enable != 0;
    if (device->enabled)
        standin_begin(&device->stream);
    return 0;
}

/* Fills num_samples I/Q pairs, due at the rate set; a board unplugged mid-stream answers with an I/O error. */
EXPORT int bladerf_sync_rx(device_t *device, int16_t *samples, unsigned int num_samples, void *metadata, unsigned int timeout_ms)
{
    (void)metadata;
    (void)timeout_ms;
    int status = usable(device);
    if (status != 0)
        return status;
    if (!device->configured || !device->enabled)
        return BLADERF_ERR_NOT_INIT;
    if (device->samples_length < num_samples) {
        free(device->samples);
        device->samples = malloc(sizeof(float) * 2 * num_samples);
        device->samples_length = num_samples;
    }
    if (standin_read(&device->stream, device->samples, (int)num_samples) != 0)
        return BLADERF_ERR_IO;
    for (unsigned int i = 0; i < 2 * num_samples; i++) {
        float value = device->samples[i] * 2048;
        samples[i] = (int16_t)(value > 2047 ? 2047 : value < -2048 ? -2048 : lrintf(value));
    }
    return 0;
}

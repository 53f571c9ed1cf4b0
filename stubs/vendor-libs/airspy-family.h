/*
 * The body shared by the libairspy and libhydrasdr stand-ins (airspy.c, hydrasdr.c): the two
 * libraries have the same C API under their own prefixes. Each file defines PREFIX, FREQUENCY_T
 * and SERIAL before including this. One stand-in device, streaming float I/Q on its own thread.
 */
#include <stdio.h>
#include "standin.h"

#define CAT(a, b) a##b
#define XCAT(a, b) CAT(a, b)
#define FN(name) XCAT(PREFIX, name)

/* enum airspy_error */
#define ERROR_SUCCESS 0
#define ERROR_INVALID_PARAM -2
#define ERROR_NOT_FOUND -5
#define ERROR_BUSY -6
#define ERROR_LIBUSB -1000
#define ERROR_STREAMING_THREAD_ERR -1002
#define ERROR_STREAMING_STOPPED -1003

typedef struct { uint32_t major, minor, revision; } lib_version_t;
typedef struct { uint32_t part_id[2]; uint32_t serial_no[4]; } partid_serialno_t;
typedef struct {
    void *device;
    void *ctx;
    void *samples;
    int sample_count;
    uint64_t dropped_samples;
    int sample_type;
} transfer_t;
typedef int (*sample_block_cb_fn)(transfer_t *transfer);

typedef struct {
    int open, streaming_asked, sample_type;
    uint8_t linearity_gain;
    sample_block_cb_fn callback;
    void *ctx;
    standin_stream stream;
} device_t;

static device_t the_device;
static const uint32_t rates[] = { 10000000, 2500000 };

static void deliver(standin_stream *stream, const float *iq, int samples)
{
    device_t *device = stream->owner;
    transfer_t transfer = { device, device->ctx, (void *)iq, samples, 0, device->sample_type };
    device->callback(&transfer);
}

static int usable(device_t *device)
{
    if (device != &the_device || !device->open)
        return ERROR_INVALID_PARAM;
    return device->stream.unplugged ? ERROR_LIBUSB : ERROR_SUCCESS;
}

EXPORT void FN(lib_version)(lib_version_t *version)
{
    version->major = 1;
    version->minor = 0;
    version->revision = 0;
}

EXPORT int FN(list_devices)(uint64_t *serials, int count)
{
    if (serials && count > 0)
        serials[0] = SERIAL;
    return 1;
}

/* Another open of the device that is held does not find it free; one unplugged is plugged in again. */
EXPORT int FN(open_sn)(device_t **device, uint64_t serial)
{
    if (serial != SERIAL || (the_device.open && !the_device.stream.unplugged))
        return ERROR_NOT_FOUND;
    standin_stop(&the_device.stream);
    memset(&the_device, 0, sizeof the_device);
    the_device.open = 1;
    the_device.stream.rate_hz = rates[0];
    the_device.stream.frequency_hz = 900000000;
    the_device.stream.block = 65536;
    the_device.stream.deliver = deliver;
    the_device.stream.owner = &the_device;
    *device = &the_device;
    return ERROR_SUCCESS;
}

EXPORT int FN(open)(device_t **device)
{
    return the_device.open && !the_device.stream.unplugged ? ERROR_BUSY : FN(open_sn)(device, SERIAL);
}

EXPORT int FN(close)(device_t *device)
{
    if (device != &the_device || !device->open)
        return ERROR_INVALID_PARAM;
    standin_stop(&device->stream);
    device->open = 0;
    return ERROR_SUCCESS;
}

EXPORT int FN(board_partid_serialno_read)(device_t *device, partid_serialno_t *read)
{
    int status = usable(device);
    if (status == ERROR_SUCCESS) {
        memset(read, 0, sizeof *read);
        read->serial_no[2] = (uint32_t)(SERIAL >> 32);
        read->serial_no[3] = (uint32_t)SERIAL;
    }
    return status;
}

/* A length of 0 asks for the count. */
EXPORT int FN(get_samplerates)(device_t *device, uint32_t *buffer, uint32_t length)
{
    int status = usable(device);
    if (status != ERROR_SUCCESS)
        return status;
    if (length == 0)
        *buffer = 2;
    else
        memcpy(buffer, rates, sizeof(uint32_t) * (length < 2 ? length : 2));
    return ERROR_SUCCESS;
}

EXPORT int FN(set_samplerate)(device_t *device, uint32_t rate)
{
    int status = usable(device);
    if (status == ERROR_SUCCESS && rate != rates[0] && rate != rates[1])
        return ERROR_INVALID_PARAM;
    if (status == ERROR_SUCCESS)
        device->stream.rate_hz = rate;
    return status;
}

EXPORT int FN(set_sample_type)(device_t *device, int sample_type)
{
    int status = usable(device);
    /* Only AIRSPY_SAMPLE_FLOAT32_IQ is made. */
    if (status == ERROR_SUCCESS && sample_type != 0)
        return ERROR_INVALID_PARAM;
    return status;
}

EXPORT int FN(set_freq)(device_t *device, FREQUENCY_T frequency)
{
    int status = usable(device);
    if (status == ERROR_SUCCESS)
        device->stream.frequency_hz = frequency;
    return status;
}

/* Steps of about 2 dB from step 14, the receiver's first choice. */
EXPORT int FN(set_linearity_gain)(device_t *device, uint8_t value)
{
    int status = usable(device);
    if (status == ERROR_SUCCESS && value > 21)
        return ERROR_INVALID_PARAM;
    if (status == ERROR_SUCCESS)
        device->stream.gain_db = 2.0 * (value - 14);
    return status;
}

EXPORT int FN(set_rf_bias)(device_t *device, uint8_t value)
{
    (void)value;
    return usable(device);
}

EXPORT int FN(set_packing)(device_t *device, uint8_t value)
{
    (void)value;
    return usable(device);
}

EXPORT int FN(start_rx)(device_t *device, sample_block_cb_fn callback, void *ctx)
{
    int status = usable(device);
    if (status != ERROR_SUCCESS)
        return status;
    device->callback = callback;
    device->ctx = ctx;
    return standin_start(&device->stream) == 0 ? ERROR_SUCCESS : ERROR_BUSY;
}

EXPORT int FN(stop_rx)(device_t *device)
{
    if (device != &the_device || !device->open)
        return ERROR_INVALID_PARAM;
    standin_stop(&device->stream);
    return ERROR_SUCCESS;
}

/* 1 while streaming; the thread's end otherwise. */
EXPORT int FN(is_streaming)(device_t *device)
{
    if (device != &the_device || !device->open)
        return ERROR_INVALID_PARAM;
    return device->stream.running ? 1 : device->stream.unplugged ? ERROR_STREAMING_THREAD_ERR : 0;
}

EXPORT int FN(version_string_read)(device_t *device, char *version, uint8_t length)
{
    int status = usable(device);
    if (status == ERROR_SUCCESS)
        snprintf(version, length, "Selrovel stand-in %s", STANDS_FOR);
    return status;
}

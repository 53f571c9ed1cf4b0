/*
 * Stands in for libhackrf (HackRF One host library), built as libhackrf.so.0 by build.sh: the
 * hackrf_* functions the program imports, over one stand-in HackRF that streams noise and a
 * carrier as signed 8-bit I/Q on its own thread. No device, no USB.
 */
#include <strings.h>
#include <stdio.h>
#include "standin.h"

#define HACKRF_SUCCESS 0
#define HACKRF_TRUE 1
#define HACKRF_ERROR_INVALID_PARAM -2
#define HACKRF_ERROR_NOT_FOUND -5
#define HACKRF_ERROR_BUSY -6
#define HACKRF_ERROR_LIBUSB -1000
#define HACKRF_ERROR_STREAMING_THREAD_ERR -1002
#define HACKRF_ERROR_STREAMING_EXIT_CALLED -1004

/* The serial as the list and hackrf_info write it: four 32-bit words in hex. */
static const uint32_t serial_words[4] = { 0, 0, 0x5e1f0a0c, 0x0000ac4f };
static char serial_text[33];

typedef struct {
    char **serial_numbers;
    int *usb_board_ids;
    int *usb_device_index;
    int devicecount;
    void **usb_devices;
    int usb_devicecount;
} hackrf_device_list_t;

typedef struct { uint32_t part_id[2]; uint32_t serial_no[4]; } read_partid_serialno_t;

typedef struct {
    void *device;
    uint8_t *buffer;
    int buffer_length;
    int valid_length;
    void *rx_ctx;
    void *tx_ctx;
} hackrf_transfer;
typedef int (*hackrf_sample_block_cb_fn)(hackrf_transfer *transfer);

typedef struct {
    int open;
    uint32_t lna, vga;
    int amp;
    hackrf_sample_block_cb_fn callback;
    void *ctx;
    int8_t *bytes;
    standin_stream stream;
} device_t;

static device_t the_device;

/* The level heard: LNA and VGA gain against the receiver's first choice (36 dB), 14 dB more with the amplifier. */
static void level(device_t *device)
{
    device->stream.gain_db = (double)device->lna + device->vga - 36 + (device->amp ? 14 : 0);
}

static void deliver(standin_stream *stream, const float *iq, int samples)
{
    device_t *device = stream->owner;
    for (int i = 0; i < 2 * samples; i++) {
        float value = iq[i] * 127;
        device->bytes[i] = (int8_t)(value > 127 ? 127 : value < -128 ? -128 : lrintf(value));
    }
    hackrf_transfer transfer = { device, (uint8_t *)device->bytes, 2 * samples, 2 * samples, device->ctx, NULL };
    device->callback(&transfer);
}

static int usable(device_t *device)
{
    if (device != &the_device || !device->open)
        return HACKRF_ERROR_INVALID_PARAM;
    return device->stream.unplugged ? HACKRF_ERROR_LIBUSB : HACKRF_SUCCESS;
}

EXPORT int hackrf_init(void)
{
    snprintf(serial_text, sizeof serial_text, "%08x%08x%08x%08x", serial_words[0], serial_words[1], serial_words[2], serial_words[3]);
    return HACKRF_SUCCESS;
}

EXPORT const char *hackrf_library_version(void) { return "selrovel-stand-in"; }

EXPORT const char *hackrf_library_release(void) { return "0.0"; }

EXPORT hackrf_device_list_t *hackrf_device_list(void)
{
    hackrf_device_list_t *list = calloc(1, sizeof *list);
    list->serial_numbers = calloc(1, sizeof(char *));
    list->usb_board_ids = calloc(1, sizeof(int));
    list->usb_device_index = calloc(1, sizeof(int));
    list->serial_numbers[0] = strdup(serial_text);
    list->usb_board_ids[0] = 0x6089;
    list->devicecount = list->usb_devicecount = 1;
    return list;
}

EXPORT void hackrf_device_list_free(hackrf_device_list_t *list)
{
    free(list->serial_numbers[0]);
    free(list->serial_numbers);
    free(list->usb_board_ids);
    free(list->usb_device_index);
    free(list);
}

/* The serial asked for matches the end of the device's, case aside, as the library's does. */
EXPORT int hackrf_open_by_serial(const char *desired, device_t **device)
{
    if (desired) {
        size_t length = strlen(desired), own = strlen(serial_text);
        if (length == 0 || length > own || strncasecmp(serial_text + own - length, desired, length) != 0)
            return HACKRF_ERROR_NOT_FOUND;
    }
    if (the_device.open && !the_device.stream.unplugged)
        return HACKRF_ERROR_BUSY;
    standin_stop(&the_device.stream);
    free(the_device.bytes);
    memset(&the_device, 0, sizeof the_device);
    the_device.open = 1;
    the_device.lna = 16;
    the_device.vga = 20;
    level(&the_device);
    the_device.stream.rate_hz = 10000000;
    the_device.stream.frequency_hz = 900000000;
    the_device.stream.block = 131072;
    the_device.stream.deliver = deliver;
    the_device.stream.owner = &the_device;
    the_device.bytes = malloc(2 * 131072);
    *device = &the_device;
    return HACKRF_SUCCESS;
}

EXPORT int hackrf_open(device_t **device)
{
    return hackrf_open_by_serial(NULL, device);
}

EXPORT int hackrf_close(device_t *device)
{
    if (device != &the_device || !device->open)
        return HACKRF_ERROR_INVALID_PARAM;
    standin_stop(&device->stream);
    device->open = 0;
    return HACKRF_SUCCESS;
}

EXPORT int hackrf_board_partid_serialno_read(device_t *device, read_partid_serialno_t *read)
{
    int status = usable(device);
    if (status == HACKRF_SUCCESS) {
        memset(read, 0, sizeof *read);
        memcpy(read->serial_no, serial_words, sizeof serial_words);
    }
    return status;
}

EXPORT int hackrf_version_string_read(device_t *device, char *version, uint8_t length)
{
    int status = usable(device);
    if (status == HACKRF_SUCCESS)
        snprintf(version, length, "selrovel-stand-in");
    return status;
}

EXPORT int hackrf_set_sample_rate(device_t *device, double rate)
{
    int status = usable(device);
    if (status == HACKRF_SUCCESS && (rate < 2e6 || rate > 20e6))
        return HACKRF_ERROR_INVALID_PARAM;
    if (status == HACKRF_SUCCESS)
        device->stream.rate_hz = rate;
    return status;
}

EXPORT int hackrf_set_freq(device_t *device, uint64_t frequency)
{
    int status = usable(device);
    if (status == HACKRF_SUCCESS)
        device->stream.frequency_hz = (double)frequency;
    return status;
}

EXPORT int hackrf_set_lna_gain(device_t *device, uint32_t value)
{
    int status = usable(device);
    if (status == HACKRF_SUCCESS && value > 40)
        return HACKRF_ERROR_INVALID_PARAM;
    if (status == HACKRF_SUCCESS) {
        device->lna = value & ~0x07u;
        level(device);
    }
    return status;
}

EXPORT int hackrf_set_vga_gain(device_t *device, uint32_t value)
{
    int status = usable(device);
    if (status == HACKRF_SUCCESS && value > 62)
        return HACKRF_ERROR_INVALID_PARAM;
    if (status == HACKRF_SUCCESS) {
        device->vga = value & ~0x01u;
        level(device);
    }
    return status;
}

EXPORT int hackrf_set_amp_enable(device_t *device, uint8_t value)
{
    int status = usable(device);
    if (status == HACKRF_SUCCESS) {
        device->amp = value != 0;
        level(device);
    }
    return status;
}

EXPORT int hackrf_set_antenna_enable(device_t *device, uint8_t value)
{
    (void)value;
    return usable(device);
}

EXPORT int hackrf_start_rx(device_t *device, hackrf_sample_block_cb_fn callback, void *rx_ctx)
{
    int status = usable(device);
    if (status != HACKRF_SUCCESS)
        return status;
    device->callback = callback;
    device->ctx = rx_ctx;
    return standin_start(&device->stream) == 0 ? HACKRF_SUCCESS : HACKRF_ERROR_BUSY;
}

EXPORT int hackrf_stop_rx(device_t *device)
{
    if (device != &the_device || !device->open)
        return HACKRF_ERROR_INVALID_PARAM;
    standin_stop(&device->stream);
    return HACKRF_SUCCESS;
}

/* HACKRF_TRUE while streaming; why it is not otherwise. */
EXPORT int hackrf_is_streaming(device_t *device)
{
    if (device != &the_device || !device->open)
        return HACKRF_ERROR_INVALID_PARAM;
    return device->stream.running ? HACKRF_TRUE
        : device->stream.unplugged ? HACKRF_ERROR_STREAMING_THREAD_ERR : HACKRF_ERROR_STREAMING_EXIT_CALLED;
}

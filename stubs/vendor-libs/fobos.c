/*
 * Stands in for libfobos (RigExpert Fobos SDR host library), built as libfobos.so.0 by build.sh:
 * the fobos_rx_* functions the program imports, over one stand-in Fobos SDR whose synchronous
 * reads serve noise and a carrier as float I/Q at the rate set. No device, no USB.
 */
#include <stdio.h>
#include "standin.h"

#define FOBOS_ERR_OK 0
#define FOBOS_ERR_NO_DEV -1
#define FOBOS_ERR_NOT_OPEN -2
#define FOBOS_ERR_SYNC_NOT_STARTED -7
#define FOBOS_ERR_LIBUSB -9

#define SERIAL "5E1F0A0C7B3D"

typedef struct {
    int open, syncing;
    unsigned int lna, vga;
    uint32_t block;
    standin_stream stream;
} device_t;

static device_t the_device;

/* The level heard: the VGA against the receiver's first choice (16), the LNA in 8 dB steps against 2. */
static void level(device_t *device)
{
    device->stream.gain_db = ((double)device->vga - 16) + 8.0 * ((double)device->lna - 2);
}

static int usable(device_t *device)
{
    if (device != &the_device || !device->open)
        return FOBOS_ERR_NOT_OPEN;
    return device->stream.unplugged ? FOBOS_ERR_NO_DEV : FOBOS_ERR_OK;
}

EXPORT int fobos_rx_get_api_info(char *lib_version, char *drv_version)
{
    strcpy(lib_version, "2.3.2");
    strcpy(drv_version, "selrovel-stand-in");
    return FOBOS_ERR_OK;
}

EXPORT int fobos_rx_get_device_count(void)
{
    return 1;
}

/* The serials, separated by spaces. */
EXPORT int fobos_rx_list_devices(char *serials)
{
    strcpy(serials, SERIAL);
    return 1;
}

/* A device held elsewhere fails to be claimed (FOBOS_ERR_LIBUSB); one unplugged is plugged in again. */
EXPORT int fobos_rx_open(device_t **device, uint32_t index)
{
    if (index != 0)
        return FOBOS_ERR_NO_DEV;
    if (the_device.open && !the_device.stream.unplugged)
        return FOBOS_ERR_LIBUSB;
    memset(&the_device, 0, sizeof the_device);
    the_device.open = 1;
    the_device.lna = 2;
    the_device.vga = 16;
    level(&the_device);
    the_device.stream.rate_hz = 10000000;
    the_device.stream.frequency_hz = 100000000;
    *device = &the_device;
    return FOBOS_ERR_OK;
}

EXPORT int fobos_rx_close(device_t *device)
{
    if (device != &the_device || !device->open)
        return FOBOS_ERR_NOT_OPEN;
    device->open = 0;
    return FOBOS_ERR_OK;
}

EXPORT int fobos_rx_get_board_info(device_t *device, char *hw_revision, char *fw_version, char *manufacturer, char *product, char *serial)
{
    int status = usable(device);
    if (status == FOBOS_ERR_OK) {
        strcpy(hw_revision, "3.0.0");
        strcpy(fw_version, "stand-in");
        strcpy(manufacturer, "RigExpert");
        strcpy(product, "Fobos SDR");
        strcpy(serial, SERIAL);
    }
    return status;
}

EXPORT int fobos_rx_set_samplerate(device_t *device, double value, double *actual)
{
    int status = usable(device);
    if (status == FOBOS_ERR_OK) {
        device->stream.rate_hz = value;
        *actual = value;
    }
    return status;
}

EXPORT int fobos_rx_set_frequency(device_t *device, double value, double *actual)
{
    int status = usable(device);
    if (status == FOBOS_ERR_OK) {
        device->stream.frequency_hz = value;
        *actual = value;
    }
    return status;
}

EXPORT int fobos_rx_set_lna_gain(device_t *device, unsigned int value)
{
    int status = usable(device);
    if (status == FOBOS_ERR_OK) {
        device->lna = value > 3 ? 3 : value;
        level(device);
    }
    return status;
}

EXPORT int fobos_rx_set_vga_gain(device_t *device, unsigned int value)
{
    int status = usable(device);
    if (status == FOBOS_ERR_OK) {
        device->vga = value > 31 ? 31 : value;
        level(device);
    }
    return status;
}

EXPORT int fobos_rx_start_sync(device_t *device, uint32_t buf_length)
{
    int status = usable(device);
    if (status == FOBOS_ERR_OK) {
        device->block = buf_length;
        device->syncing = 1;
        standin_begin(&device->stream);
    }
    return status;
}

/* Fills one block of buf_length samples, due at the rate set; an unplugged device reads no device. */
EXPORT int fobos_rx_read_sync(device_t *device, float *buf, uint32_t *actual_buf_length)
{
    int status = usable(device);
    if (status != FOBOS_ERR_OK)
        return status;
    if (!device->syncing)
        return FOBOS_ERR_SYNC_NOT_STARTED;
    if (standin_read(&device->stream, buf, (int)device->block) != 0)
        return FOBOS_ERR_NO_DEV;
    *actual_buf_length = device->block;
    return FOBOS_ERR_OK;
}

EXPORT int fobos_rx_stop_sync(device_t *device)
{
    int status = usable(device);
    if (status == FOBOS_ERR_OK)
        device->syncing = 0;
    return status;
}

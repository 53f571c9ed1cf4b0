/*
 * Stands in for SDRplay's API library (sdrplay_api 3.x), built as libsdrplay_api.so.3 by build.sh:
 * the sdrplay_api_* functions the program imports, over one stand-in RSP1A that streams noise and
 * a carrier as 16-bit I and Q on its own thread, with the API's parameter records and callbacks.
 * Like the real library it needs its service: sdrplay_api_Open answers ServiceNotResponding unless
 * a process named sdrplay_apiService (sdrplay_apiService.c) runs.
 */
#include <dirent.h>
#include <stdio.h>
#include "standin.h"

enum {
    Success = 0, Fail = 1, InvalidParam = 2, AlreadyInitialised = 9, NotInitialised = 10, ServiceNotResponding = 14,
};

#define TUNER_GR (1u << 15)
#define TUNER_FRF (1u << 17)
#define CTRL_AGC (1u << 24)
#define EVENT_DEVICE_REMOVED 2

/* sdrplay_api_DevParamsT */
typedef struct {
    double ppm;
    struct { double fsHz; unsigned char syncUpdate, reCal; } fsFreq;
    struct { unsigned int sampleNum, period; } syncUpdate;
    struct { unsigned char resetGainUpdate, resetRfUpdate, resetFsUpdate; } resetFlags;
    int mode;
    unsigned int samplesPerPkt;
    struct { unsigned char rfNotchEnable, rfDabNotchEnable; } rsp1aParams;
    struct { unsigned char extRefOutputEn; } rsp2Params;
    struct { int extRefOutputEn; } rspDuoParams;
    struct { unsigned char hdrEnable, biasTEnable; int antennaSel; unsigned char rfNotchEnable, rfDabNotchEnable; } rspDxParams;
} dev_params_t;

/* sdrplay_api_RxChannelParamsT */
typedef struct {
    struct {
        int bwType, ifType, loMode;
        struct { int gRdB; unsigned char LNAstate, syncUpdate; int minGr; float curr, max, min; } gain;
        struct { double rfHz; unsigned char syncUpdate; } rfFreq;
        struct { unsigned char dcCal, speedUp; int trackTime, refreshRateTime; } dcOffsetTuner;
    } tunerParams;
    struct {
        struct { unsigned char DCenable, IQenable; } dcOffset;
        struct { unsigned char enable, decimationFactor, wideBandSignal; } decimation;
        struct { int enable, setPoint_dBfs; unsigned short attack_ms, decay_ms, decay_delay_ms, decay_threshold_dB; int syncUpdate; } agc;
        int adsbMode;
    } ctrlParams;
    struct { unsigned char biasTEnable; } rsp1aTunerParams;
    struct { unsigned char biasTEnable; int amPortSel, antennaSel; unsigned char rfNotchEnable; } rsp2TunerParams;
    struct { unsigned char biasTEnable; int tuner1AmPortSel; unsigned char tuner1AmNotchEnable, rfNotchEnable, rfDabNotchEnable, resetGainUpdate, resetRfUpdate; } rspDuoTunerParams;
    struct { int hdrBw; } rspDxTunerParams;
} rx_channel_params_t;

/* sdrplay_api_DeviceParamsT */
typedef struct { dev_params_t *devParams; rx_channel_params_t *rxChannelA, *rxChannelB; } device_params_t;

/* sdrplay_api_DeviceT */
typedef struct {
    char SerNo[64];
    unsigned char hwVer;
    int tuner, rspDuoMode;
    unsigned char valid;
    double rspDuoSampleFreq;
    void *dev;
} device_t;

typedef struct { unsigned int firstSampleNum; int grChanged, rfChanged, fsChanged; unsigned int numSamples; } stream_cb_params_t;
typedef union { struct { unsigned int gRdB, lnaGRdB; double currGain; } gainParams; struct { int powerOverloadChangeType; } powerOverloadParams; } event_params_t;
typedef void (*stream_callback_t)(short *xi, short *xq, stream_cb_params_t *params, unsigned int numSamples, unsigned int reset, void *cbContext);
typedef void (*event_callback_t)(int eventId, int tuner, event_params_t *params, void *cbContext);
typedef struct { stream_callback_t StreamACbFn, StreamBCbFn; event_callback_t EventCbFn; } callback_fns_t;

/* sdrplay_api_ErrorInfoT */
typedef struct { char file[256], function[256]; int line; char message[1024]; } error_info_t;

/* The one RSP, with room around its records to spare. */
static struct {
    int selected, initialised, reset;
    unsigned int first;
    union { dev_params_t params; char room[1024]; } dev;
    union { rx_channel_params_t params; char room[1024]; } rx_a;
    device_params_t parameters;
    callback_fns_t callbacks;
    void *context;
    short *xi, *xq;
    standin_stream stream;
} rsp;

static int sessions;
static pthread_mutex_t device_api = PTHREAD_MUTEX_INITIALIZER;
static error_info_t last_error;

/* Whether the service runs: a process of its name (as /proc gives it, cut to 15 characters). */
static int service_running(void)
{
    DIR *processes = opendir("/proc");
    int found = 0;
    struct dirent *entry;
    while (processes && !found && (entry = readdir(processes))) {
        char path[300], name[64] = "";
        snprintf(path, sizeof path, "/proc/%s/comm", entry->d_name);
        FILE *comm = fopen(path, "r");
        if (!comm)
            continue;
        found = fgets(name, sizeof name, comm) && strncmp(name, "sdrplay_apiServ", 15) == 0;
        fclose(comm);
    }
    if (processes)
        closedir(processes);
    return found;
}

/* The level heard: the IF gain reduction against the receiver's first choice (32 dB), 3 dB per LNA state, or the AGC's own level. */
static void level(void)
{
    rx_channel_params_t *a = &rsp.rx_a.params;
    rsp.stream.gain_db = a->ctrlParams.agc.enable ? 0 : (32 - a->tunerParams.gain.gRdB) - 3.0 * a->tunerParams.gain.LNAstate;
}

static void deliver(standin_stream *stream, const float *iq, int samples)
{
    (void)stream;
    for (int i = 0; i < samples; i++) {
        float i_value = iq[2 * i] * 32767, q_value = iq[2 * i + 1] * 32767;
        rsp.xi[i] = (short)(i_value > 32767 ? 32767 : i_value < -32768 ? -32768 : lrintf(i_value));
        rsp.xq[i] = (short)(q_value > 32767 ? 32767 : q_value < -32768 ? -32768 : lrintf(q_value));
    }
    stream_cb_params_t params = { rsp.first, 0, 0, 0, (unsigned int)samples };
    rsp.callbacks.StreamACbFn(rsp.xi, rsp.xq, &params, (unsigned int)samples, rsp.reset, rsp.context);
    rsp.first += (unsigned int)samples;
    rsp.reset = 0;
}

static void unplugged(standin_stream *stream)
{
    (void)stream;
    event_params_t params;
    memset(&params, 0, sizeof params);
    rsp.callbacks.EventCbFn(EVENT_DEVICE_REMOVED, 1, &params, rsp.context);
}

EXPORT int sdrplay_api_ApiVersion(float *version)
{
    *version = 3.15f;
    return Success;
}

EXPORT int sdrplay_api_Open(void)
{
    if (!service_running())
        return ServiceNotResponding;
    sessions++;
    return Success;
}

EXPORT int sdrplay_api_Close(void)
{
    if (sessions > 0)
        sessions--;
    return Success;
}

EXPORT int sdrplay_api_LockDeviceApi(void)
{
    return pthread_mutex_lock(&device_api) == 0 ? Success : Fail;
}

EXPORT int sdrplay_api_UnlockDeviceApi(void)
{
    return pthread_mutex_unlock(&device_api) == 0 ? Success : Fail;
}

/* The one RSP1A, valid while no one has selected it. */
EXPORT int sdrplay_api_GetDevices(device_t *devices, unsigned int *count, unsigned int max)
{
    if (sessions == 0)
        return NotInitialised;
    *count = 0;
    if (max == 0)
        return Success;
    memset(&devices[0], 0, sizeof devices[0]);
    strcpy(devices[0].SerNo, "2212005E1F");
    devices[0].hwVer = 255;
    devices[0].tuner = 1;
    devices[0].valid = !rsp.selected;
    devices[0].dev = &rsp;
    *count = 1;
    return Success;
}

EXPORT int sdrplay_api_SelectDevice(device_t *device)
{
    if (sessions == 0 || device->dev != &rsp)
        return InvalidParam;
    if (rsp.selected)
        return Fail;
    rsp.selected = 1;
    memset(&rsp.dev, 0, sizeof rsp.dev);
    memset(&rsp.rx_a, 0, sizeof rsp.rx_a);
    rsp.dev.params.fsFreq.fsHz = 2000000;
    rsp.rx_a.params.tunerParams.rfFreq.rfHz = 200000000;
    rsp.rx_a.params.tunerParams.gain.gRdB = 50;
    rsp.parameters.devParams = &rsp.dev.params;
    rsp.parameters.rxChannelA = &rsp.rx_a.params;
    rsp.parameters.rxChannelB = NULL;
    return Success;
}

EXPORT int sdrplay_api_ReleaseDevice(device_t *device)
{
    if (device->dev != &rsp || !rsp.selected)
        return InvalidParam;
    standin_stop(&rsp.stream);
    rsp.initialised = 0;
    rsp.selected = 0;
    return Success;
}

EXPORT int sdrplay_api_GetDeviceParams(void *dev, device_params_t **parameters)
{
    if (dev != &rsp || !rsp.selected)
        return InvalidParam;
    *parameters = &rsp.parameters;
    return Success;
}

/* Streams at the rate, frequency and gain in the records, to tuner A's callback. */
EXPORT int sdrplay_api_Init(void *dev, callback_fns_t *callbacks, void *context)
{
    if (dev != &rsp || !rsp.selected)
        return InvalidParam;
    if (rsp.initialised)
        return AlreadyInitialised;
    rsp.callbacks = *callbacks;
    rsp.context = context;
    rsp.reset = 1;
    rsp.first = 0;
    rsp.stream.rate_hz = rsp.dev.params.fsFreq.fsHz;
    rsp.stream.frequency_hz = rsp.rx_a.params.tunerParams.rfFreq.rfHz;
    level();
    rsp.stream.block = 8192;
    rsp.stream.deliver = deliver;
    rsp.stream.on_unplug = unplugged;
    free(rsp.xi);
    free(rsp.xq);
    rsp.xi = malloc(sizeof(short) * 8192);
    rsp.xq = malloc(sizeof(short) * 8192);
    if (standin_start(&rsp.stream) != 0)
        return Fail;
    rsp.initialised = 1;
    return Success;
}

EXPORT int sdrplay_api_Uninit(void *dev)
{
    if (dev != &rsp || !rsp.initialised)
        return NotInitialised;
    standin_stop(&rsp.stream);
    rsp.initialised = 0;
    return Success;
}

/* Takes what the reasons name from the records; other reasons are acknowledged. */
EXPORT int sdrplay_api_Update(void *dev, int tuner, unsigned int reason, unsigned int reason_ext1)
{
    (void)tuner;
    (void)reason_ext1;
    if (dev != &rsp || !rsp.initialised)
        return NotInitialised;
    if (reason & TUNER_FRF)
        rsp.stream.frequency_hz = rsp.rx_a.params.tunerParams.rfFreq.rfHz;
    if (reason & (TUNER_GR | CTRL_AGC))
        level();
    return Success;
}

EXPORT const char *sdrplay_api_GetErrorString(int status)
{
    switch (status) {
    case Success: return "sdrplay_api_Success";
    case Fail: return "sdrplay_api_Fail";
    case InvalidParam: return "sdrplay_api_InvalidParam";
    case AlreadyInitialised: return "sdrplay_api_AlreadyInitialised";
    case NotInitialised: return "sdrplay_api_NotInitialised";
    case ServiceNotResponding: return "sdrplay_api_ServiceNotResponding";
    default: return "sdrplay_api_Error";
    }
}

EXPORT error_info_t *sdrplay_api_GetLastError(device_t *device)
{
    (void)device;
    return &last_error;
}

EXPORT int sdrplay_api_DebugEnable(void *dev, int level)
{
    (void)dev;
    (void)level;
    return Success;
}

EXPORT int sdrplay_api_DisableHeartbeat(void)
{
    return Success;
}

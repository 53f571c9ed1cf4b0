/*
 * Mirrors the API's C structs for a listed device and its parameters, field for field, so they can
 * be read and written in the API's memory. SdrplayParams takes the two pointers the API hands out
 * and returns refs into them, so an assignment through Dev or ChannelA changes the API's own copy
 * and no copy is made. Every struct uses sequential layout, so each field's offset depends on the
 * order and widths of the fields before it.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text;

namespace Selrovel.Devices.Sdrplay;

/// <summary>An RSP as the API lists it (<c>sdrplay_api_DeviceT</c>), laid out as the C.</summary>
[StructLayout(LayoutKind.Sequential)]
public struct SdrplayDevice
{
    /// <summary>
    /// Held in place as 64 bytes rather than as a reference, so the fields after it keep the
    /// offsets the C struct gives them.
    /// </summary>
    public SerialText SerNo;
    public byte HwVer;
    public int Tuner;
    public int RspDuoMode;
    /// <summary>Not 0 where the RSP is free to be selected.</summary>
    public byte Valid;
    public double RspDuoSampleFreq;
    /// <summary>The API's handle for the RSP, once selected.</summary>
    public nint Dev;

    /// <summary>The serial number, up to its terminating zero.</summary>
    public readonly string Serial
    {
        get
        {
            // The inline array converts straight to a span over its 64 bytes, so nothing is copied
            // out of the struct.
            ReadOnlySpan<byte> text = SerNo;
            int end = text.IndexOf((byte)0);
            // With bytes "AB\0…", IndexOf gives 2 and the result is "AB". If there is no zero, all
            // 64 bytes are decoded. Bytes above 127 come out as '?' under ASCII.
            return Encoding.ASCII.GetString(end < 0 ? text : text[..end]);
        }
    }

    /// <summary><c>char SerNo[SDRPLAY_MAX_SER_NO_LEN]</c>.</summary>
    [InlineArray(64)]
    public struct SerialText
    {
        /// <summary>
        /// The single element InlineArray repeats 64 times; adding any other field would make the
        /// type invalid as an inline array.
        /// </summary>
        private byte _first;
    }
}

/// <summary>
/// An RSP's parameters as the API holds them (<c>sdrplay_api_DeviceParamsT</c>): what is written through
/// <see cref="Dev"/> and <see cref="ChannelA"/> is the API's own memory, which <c>Init</c> and <c>Update</c> read.
/// </summary>
public sealed unsafe class SdrplayParams(nint devParams, nint rxChannelA)
{
    /// <summary>
    /// The pointers are cast as given and are not owned: nothing here frees them, and a ref is good
    /// only while the API keeps that memory.
    /// </summary>
    private readonly SdrplayDevParams* _dev = (SdrplayDevParams*)devParams;
    private readonly SdrplayRxChannelParams* _channelA = (SdrplayRxChannelParams*)rxChannelA;

    /// <summary>The parameters that are not the tuner's.</summary>
    public ref SdrplayDevParams Dev => ref *_dev;

    /// <summary>Tuner A's parameters.</summary>
    public ref SdrplayRxChannelParams ChannelA => ref *_channelA;
}

/// <summary><c>sdrplay_api_DevParamsT</c>, laid out as the C.</summary>
[StructLayout(LayoutKind.Sequential)]
public struct SdrplayDevParams
{
    /// <summary>
    /// The order and types here set every later offset. Reordering a field or widening one shifts
    /// all the fields after it, and the API then reads the wrong values.
    /// </summary>
    public double Ppm;
    /// <summary>
    /// Holds a double and two bytes, 10 bytes of data. It is padded to 16 to keep its 8-byte
    /// alignment, so SyncUpdate starts at offset 24.
    /// </summary>
    public FsFreqT FsFreq;
    public SyncUpdateT SyncUpdate;
    public ResetFlagsT ResetFlags;
    public int Mode;
    public uint SamplesPerPkt;
    public Rsp1aParamsT Rsp1aParams;
    public Rsp2ParamsT Rsp2Params;
    public RspDuoParamsT RspDuoParams;
    public RspDxParamsT RspDxParams;

    [StructLayout(LayoutKind.Sequential)]
    public struct FsFreqT { public double FsHz; public byte SyncUpdate; public byte ReCal; }

    [StructLayout(LayoutKind.Sequential)]
    public struct SyncUpdateT { public uint SampleNum; public uint Period; }

    [StructLayout(LayoutKind.Sequential)]
    public struct ResetFlagsT { public byte ResetGainUpdate; public byte ResetRfUpdate; public byte ResetFsUpdate; }

    [StructLayout(LayoutKind.Sequential)]
    public struct Rsp1aParamsT { public byte RfNotchEnable; public byte RfDabNotchEnable; }

    [StructLayout(LayoutKind.Sequential)]
    public struct Rsp2ParamsT { public byte ExtRefOutputEn; }

    [StructLayout(LayoutKind.Sequential)]
    public struct RspDuoParamsT { public int ExtRefOutputEn; }

    /// <summary>
    /// HdrEnable and BiasTEnable sit at 0 and 1. AntennaSel aligns to 4, and the two notch bytes
    /// follow at 8 and 9. The struct is padded to 12.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct RspDxParamsT { public byte HdrEnable; public byte BiasTEnable; public int AntennaSel; public byte RfNotchEnable; public byte RfDabNotchEnable; }
}

/// <summary><c>sdrplay_api_RxChannelParamsT</c>, laid out as the C.</summary>
[StructLayout(LayoutKind.Sequential)]
public struct SdrplayRxChannelParams
{
    /// <summary>
    /// Same rule as the device parameters: the fields stay in the C order.
    /// </summary>
    public TunerParamsT TunerParams;
    public ControlParamsT CtrlParams;
    public Rsp1aTunerParamsT Rsp1aTunerParams;
    public Rsp2TunerParamsT Rsp2TunerParams;
    public RspDuoTunerParamsT RspDuoTunerParams;
    public RspDxTunerParamsT RspDxTunerParams;

    [StructLayout(LayoutKind.Sequential)]
    public struct TunerParamsT { public int BwType; public int IfType; public int LoMode; public GainT Gain; public RfFreqT RfFreq; public DcOffsetTunerT DcOffsetTuner; }

    /// <summary>
    /// Offsets are GRdB 0, LnaState 4, SyncUpdate 5 and MinGr 8, then the three floats at 12, 16
    /// and 20, for 24 bytes in all.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct GainT { public int GRdB; public byte LnaState; public byte SyncUpdate; public int MinGr; public float Current; public float Max; public float Min; }

    [StructLayout(LayoutKind.Sequential)]
    public struct RfFreqT { public double RfHz; public byte SyncUpdate; }

    [StructLayout(LayoutKind.Sequential)]
    public struct DcOffsetTunerT { public byte DcCal; public byte SpeedUp; public int TrackTime; public int RefreshRateTime; }

    [StructLayout(LayoutKind.Sequential)]
    public struct ControlParamsT { public DcOffsetT DcOffset; public DecimationT Decimation; public AgcT Agc; public int AdsbMode; }

    [StructLayout(LayoutKind.Sequential)]
    public struct DcOffsetT { public byte DcEnable; public byte IqEnable; }

    [StructLayout(LayoutKind.Sequential)]
    public struct DecimationT { public byte Enable; public byte DecimationFactor; public byte WideBandSignal; }

    /// <summary>
    /// The two ints take 0 and 4, the four ushorts 8 to 15, and SyncUpdate 16, for 20 bytes.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct AgcT { public int Enable; public int SetPointDbfs; public ushort AttackMs; public ushort DecayMs; public ushort DecayDelayMs; public ushort DecayThresholdDb; public int SyncUpdate; }

    [StructLayout(LayoutKind.Sequential)]
    public struct Rsp1aTunerParamsT { public byte BiasTEnable; }

    [StructLayout(LayoutKind.Sequential)]
    public struct Rsp2TunerParamsT { public byte BiasTEnable; public int AmPortSel; public int AntennaSel; public byte RfNotchEnable; }

    /// <summary>
    /// BiasTEnable is at 0, the int is aligned to 4, the five bytes follow at 8 to 12, and the
    /// struct is padded to 16.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct RspDuoTunerParamsT { public byte BiasTEnable; public int Tuner1AmPortSel; public byte Tuner1AmNotchEnable; public byte RfNotchEnable; public byte RfDabNotchEnable; public byte ResetGainUpdate; public byte ResetRfUpdate; }

    [StructLayout(LayoutKind.Sequential)]
    public struct RspDxTunerParamsT { public int HdrBw; }
}

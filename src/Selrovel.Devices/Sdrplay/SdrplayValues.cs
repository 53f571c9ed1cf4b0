/*
 * Defines bit flags that each name one device setting to apply in an update, plus integer codes
 * for bandwidth, IF, AGC, gain-reduction bounds, antenna selection and transfer mode. The setting
 * bits are split across two 32-bit words: SdrplayUpdate and SdrplayUpdateExt1.
 */
namespace Selrovel.Devices.Sdrplay;

[Flags]
public enum SdrplayUpdate : uint
{
    None                 = 0,
    /// <summary>
    /// Flags combine with bitwise OR to name several changed settings at once, for example DevFs |
    /// TunerGr gives 0x8001.
    /// </summary>
    DevFs                = 1u << 0,
    DevPpm               = 1u << 1,
    Rsp1aBiasT           = 1u << 4,
    Rsp1aRfNotch         = 1u << 5,
    Rsp1aRfDabNotch      = 1u << 6,
    Rsp2BiasT            = 1u << 7,
    Rsp2AmPort           = 1u << 8,
    Rsp2Antenna          = 1u << 9,
    Rsp2RfNotch          = 1u << 10,
    TunerGr              = 1u << 15,
    TunerFrf             = 1u << 17,
    TunerBwType          = 1u << 18,
    TunerIfType          = 1u << 19,
    CtrlDecimation       = 1u << 23,
    CtrlAgc              = 1u << 24,
    CtrlOverloadMsgAck   = 1u << 26,
    RspDuoBiasT          = 1u << 27,
    RspDuoAmPort         = 1u << 28,
    RspDuoTuner1AmNotch  = 1u << 29,
    RspDuoRfNotch        = 1u << 30,
    /// <summary>
    /// Bit 31 is the last bit of the uint, so SdrplayUpdateExt1 restarts at bit 0 to name further
    /// settings.
    /// </summary>
    RspDuoRfDabNotch     = 1u << 31,
}

[Flags]
public enum SdrplayUpdateExt1 : uint
{
    None             = 0,
    /// <summary>
    /// These values overlap numerically with SdrplayUpdate, so a value from one enum cannot stand
    /// in for the other.
    /// </summary>
    RspDxHdrEnable   = 1u << 0,
    RspDxBiasT       = 1u << 1,
    RspDxAntenna     = 1u << 2,
    RspDxRfNotch     = 1u << 3,
    RspDxRfDabNotch  = 1u << 4,
    RspDxHdrBw       = 1u << 5,
}

public static class SdrplayValues
{
    // Bandwidth
    public const int BwUndefined = 0;
    public const int Bw200 = 200;
    public const int Bw300 = 300;
    public const int Bw600 = 600;
    public const int Bw1536 = 1536;
    public const int Bw5000 = 5000;
    public const int Bw6000 = 6000;
    public const int Bw7000 = 7000;
    public const int Bw8000 = 8000;

    // IF
    public const int IfZero = 0;
    public const int If450 = 450;
    public const int If1620 = 1620;
    public const int If2048 = 2048;

    // LO
    public const int LoAuto = 1;

    // AGC config
    public const int AgcDisable = 0;
    public const int Agc100Hz = 1;
    public const int Agc50Hz = 2;
    public const int Agc5Hz = 3;

    // IFgR bounds
    public const int NormalMinGr = 20;
    public const int MaxGr = 59;

    // RSPdx antennas
    public const int RspDxAntennaA = 0;
    public const int RspDxAntennaB = 1;
    public const int RspDxAntennaC = 2;

    // RSP2 antennas
    public const int Rsp2AntennaA = 5;
    public const int Rsp2AntennaB = 6;

    // Transfer modes
    public const int TransferIsochronous = 0;
    public const int TransferBulk = 1;
}

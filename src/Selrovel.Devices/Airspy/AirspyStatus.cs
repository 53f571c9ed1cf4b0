namespace Selrovel.Devices.Airspy;

/// <summary>The statuses libairspy's calls return (<c>enum airspy_error</c>), as constants so they can be matched on.</summary>
public static class AirspyStatus
{
    public const int Ok = 0;
    public const int InvalidParam = -2;
    public const int NotFound = -5;
    public const int Busy = -6;
    public const int NoMem = -11;
    public const int Unsupported = -12;
    public const int LibUsb = -1000;
    public const int Thread = -1001;
    public const int StreamingThreadErr = -1002;
    public const int StreamingStopped = -1003;
    public const int Other = -9999;
}

/// <summary>The sample formats libairspy delivers (<c>enum airspy_sample_type</c>).</summary>
public enum AirspySampleType
{
    Float32Iq = 0,
    Float32Real = 1,
    Int16Iq = 2,
    Int16Real = 3,
    Uint16Real = 4,
    Raw = 5,
}

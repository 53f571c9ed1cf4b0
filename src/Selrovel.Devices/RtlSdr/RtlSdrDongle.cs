namespace Selrovel.Devices.RtlSdr;

/// <summary>A plugged-in RTL-SDR dongle: its index, maker, product and serial number.</summary>
public sealed record RtlSdrDongle(int Index, string Maker, string Product, string Serial);

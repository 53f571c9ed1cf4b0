using Selrovel.Devices.Usb;

namespace Selrovel.Devices;

/// <summary>The kinds of USB receiver this program drives, and how each is told by its USB ids.</summary>
public static class ReceiverFamilies
{
    /// <summary>The USB receiver kinds, in the order they are shown.</summary>
    public static IReadOnlyList<string> Kinds { get; } = ["rtlusb", "airspy", "airspyhf", "hydrasdr", "hackrf", "bladerf", "fobos", "sdrplay"];

    /// <summary>Vendor and product ids of each kind; a product of -1 takes every product of the vendor.</summary>
    private static readonly (int Vendor, int Product, string Kind)[] Ids =
    [
        (0x0bda, 0x2832, "rtlusb"), (0x0bda, 0x2838, "rtlusb"),
        (0x1d50, 0x60a1, "airspy"),
        (0x03eb, 0x800c, "airspyhf"),
        (0x38af, 0x0001, "hydrasdr"),
        (0x1d50, 0x6089, "hackrf"), (0x1d50, 0xcc15, "hackrf"), (0x1d50, 0x604b, "hackrf"),
        (0x2cf0, 0x5246, "bladerf"), (0x2cf0, 0x5250, "bladerf"), (0x1d50, 0x6066, "bladerf"),
        (0x16d0, 0x132e, "fobos"),
        (0x1df7, -1, "sdrplay"),
    ];

    /// <summary>The kind of receiver the device is, or nothing where it is none of them.</summary>
    public static string? KindOf(UsbDevice device)
    {
        ArgumentNullException.ThrowIfNull(device);
        foreach ((int vendor, int product, string kind) in Ids)
        {
            if (device.VendorId == vendor && (product < 0 || device.ProductId == product))
            {
                return kind;
            }
        }

        return null;
    }

    /// <summary>Whether the kind is opened through libusb, so that on Windows it needs a USB driver (WinUSB) installed for it.</summary>
    public static bool UsesLibusb(string kind) => kind is not "sdrplay" && Kinds.Contains(kind);
}

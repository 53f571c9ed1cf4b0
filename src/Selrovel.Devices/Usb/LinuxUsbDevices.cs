using System.Globalization;

namespace Selrovel.Devices.Usb;

/// <summary>
/// The USB devices Linux shows under <c>/sys/bus/usb/devices</c>: each device folder's <c>idVendor</c>,
/// <c>idProduct</c> and <c>product</c>. Whether a driver is needed is not known there, so it is left unknown.
/// </summary>
/// <param name="folder">Where the devices are listed.</param>
public sealed class LinuxUsbDevices(string folder = "/sys/bus/usb/devices") : IUsbDevices
{
    public IReadOnlyList<UsbDevice> List()
    {
        if (!Directory.Exists(folder))
        {
            return [];
        }

        List<UsbDevice> devices = [];
        // Interfaces ("1-1:1.0") hold no idVendor and are passed over.
        foreach (string device in Directory.EnumerateDirectories(folder).Order(StringComparer.Ordinal))
        {
            if (Hex(device, "idVendor") is { } vendor && Hex(device, "idProduct") is { } product)
            {
                devices.Add(new UsbDevice(vendor, product, Text(device, "product") ?? string.Empty));
            }
        }

        return devices;
    }

    /// <summary>The attribute's hexadecimal number, or nothing where it is missing.</summary>
    private static int? Hex(string device, string attribute) =>
        int.TryParse(Text(device, attribute), NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out int value) ? value : null;

    /// <summary>The attribute's text, trimmed, or nothing where it is missing or cannot be read.</summary>
    private static string? Text(string device, string attribute)
    {
        try
        {
            string path = Path.Join(device, attribute);
            return File.Exists(path) ? File.ReadAllText(path).Trim() : null;
        }
        catch (Exception cause) when (cause is IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }
}

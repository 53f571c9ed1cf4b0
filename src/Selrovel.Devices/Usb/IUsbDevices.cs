namespace Selrovel.Devices.Usb;

/// <summary>Lists USB devices enumerated on this host.</summary>
public interface IUsbDevices
{
    /// <summary>
    /// Returns a read-only snapshot of the devices found when called.
    /// </summary>
    IReadOnlyList<UsbDevice> List();
}

namespace Selrovel.Devices.Usb;

/// <summary>A USB device enumerated on this host.</summary>
/// <param name="VendorId">The USB vendor id.</param>
/// <param name="ProductId">The USB product id.</param>
/// <param name="Product">The name the device gives itself; empty where it gives none.</param>
/// <param name="HasUsbDriver">Whether a driver a program can open it through is installed for it; null where that is not known.</param>
/// <param name="FailedToStart">Whether the system saw the device but could not start it.</param>
public sealed record UsbDevice(int VendorId, int ProductId, string Product, bool? HasUsbDriver = null, bool FailedToStart = false);

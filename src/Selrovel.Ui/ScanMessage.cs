namespace Selrovel.Ui;

/// <summary>
/// One message off the scan stream: a layout or open label JSON text frame,
/// or a measurement or spectrum binary frame.
/// </summary>
public readonly record struct ScanMessage(bool IsText, ReadOnlyMemory<byte> Payload);

using System.Collections.Concurrent;
using System.Runtime.InteropServices;

namespace Selrovel.Devices;

/// <summary>
/// The handles a host library's transfer callback finds its sink (the receiver) by: one per device, handed to
/// the library as the stream's context, kept in the library's own table until its stop frees it.
/// </summary>
internal static class SinkHandles
{
    /// <summary>Starts the device's stream with a new handle to the sink as its context; a start that fails keeps no handle.</summary>
    /// <param name="start">Starts the stream with the given context, giving the library's status (0 for success).</param>
    public static int Start(ConcurrentDictionary<nint, GCHandle> sinks, nint device, object sink, Func<nint, int> start)
    {
        GCHandle handle = GCHandle.Alloc(sink);
        if (sinks.TryRemove(device, out GCHandle earlier)) earlier.Free();
        sinks[device] = handle;
        int status = start(GCHandle.ToIntPtr(handle));
        // A start that failed delivers nothing, so its handle is not kept.
        if (status != 0 && sinks.TryRemove(device, out handle)) handle.Free();
        return status;
    }
}

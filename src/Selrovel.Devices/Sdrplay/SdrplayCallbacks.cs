/*
 * Hands native callbacks an integer context key that resolves to a device handle and its sink; a
 * device-to-key map lets Forget remove the entry and clear its sink, after which lookups return
 * null.
 */
using System.Collections.Concurrent;

namespace Selrovel.Devices.Sdrplay;

public static class SdrplayCallbacks
{
    private sealed class Entry
    {
        public Entry(nint dev, ISdrplaySink sink)
        {
            Dev = dev;
            Sink = sink;
        }

        public nint Dev { get; }
        /// <summary>
        /// Volatile so a callback thread already holding this entry sees the null written by
        /// Forget.
        /// </summary>
        public volatile ISdrplaySink? Sink;
    }

    private static readonly ConcurrentDictionary<nint, Entry> Entries = new();

    private static readonly ConcurrentDictionary<nint, nint> KeyOfDevice = new();

    private static long _nextKey = 0x4B410001;

    /// <summary>Native verilənlər callback-ı üçün kontekst kimi qeydiyyatdan keçən açarı qaytarır.</summary>
    public static nint Register(nint dev, ISdrplaySink sink)
    {
        ArgumentNullException.ThrowIfNull(sink);
        // Interlocked.Increment returns the incremented value, so the first key issued is one
        // above the seed.
        var key = (nint)Interlocked.Increment(ref _nextKey);
        Entries[key] = new Entry(dev, sink);
        KeyOfDevice[dev] = key;
        return key;
    }

    /// <summary>Cihaz canlı dinlənməni dayandırdıqdan sonra çağırılır.</summary>
    public static void Forget(nint dev)
    {
        // Zero stands for a device with no key, and nothing is removed then.
        var key = KeyOfDevice.TryRemove(dev, out var k) ? k : 0;
        if (key != 0 && Entries.TryRemove(key, out var e))
        {
            e.Sink = null;
        }
    }

    /// <summary>Kontekstə uyğun sink-i qaytarır; qeydiyyat yoxdursa null.</summary>
    public static ISdrplaySink? SinkOf(nint context)
        => Entries.TryGetValue(context, out var e) ? e.Sink : null;

    /// <summary>
    /// Checking Sink makes a forgotten entry report no device.
    /// </summary>
    public static nint? DeviceOf(nint context)
        => Entries.TryGetValue(context, out var e) && e.Sink != null ? e.Dev : null;
}

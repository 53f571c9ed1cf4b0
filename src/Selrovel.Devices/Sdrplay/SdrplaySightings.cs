using System.Runtime.CompilerServices;

namespace Selrovel.Devices.Sdrplay;

/// <summary>
/// When this process first saw each SDRplay device, by serial number.
/// </summary>
internal static class SdrplaySightings
{
    /// <summary>
    /// Keyed weakly by the native object, so each ISdrplayNative keeps its own sightings, and they
    /// last only as long as that object is reachable.
    /// </summary>
    private static readonly ConditionalWeakTable<ISdrplayNative, Dictionary<string, DateTimeOffset>> Seen = new();

    /// <summary>
    /// The serial number's first appearance: the moment given, the first time that serial is seen.
    /// </summary>
    public static DateTimeOffset FirstSeen(ISdrplayNative native, string serial, DateTimeOffset now)
    {
        // Created once per native. The comparer makes serial numbers that differ only in letter
        // case count as the same device.
        Dictionary<string, DateTimeOffset> seen = Seen.GetValue(native, _ => new(StringComparer.OrdinalIgnoreCase));
        // All callers with the same native share this dictionary, so every read and write happens
        // under its lock.
        lock (seen)
        {
            if (!seen.TryGetValue(serial, out DateTimeOffset first))
            {
                // Only the first call records its moment. Later calls return that earlier moment
                // and ignore their own.
                seen[serial] = first = now;
            }

            return first;
        }
    }

    /// <summary>
    /// Records the given moment as when the device behind a serial number was seen.
    /// </summary>
    public static void Warmed(ISdrplayNative native, string serial, DateTimeOffset seen)
    {
        Dictionary<string, DateTimeOffset> sightings = Seen.GetValue(native, _ => new(StringComparer.OrdinalIgnoreCase));
        lock (sightings)
        {
            // Overwrites any earlier moment, unlike FirstSeen.
            sightings[serial] = seen;
        }
    }

    /// <summary>Forgets a serial number, until the next time it is seen.</summary>
    public static void Forget(ISdrplayNative native, string serial)
    {
        // TryGetValue, not GetValue, so forgetting on a native never seen creates no dictionary.
        if (Seen.TryGetValue(native, out Dictionary<string, DateTimeOffset>? seen))
        {
            lock (seen)
            {
                seen.Remove(serial);
            }
        }
    }
}

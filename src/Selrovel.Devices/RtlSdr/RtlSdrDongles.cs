using System.Globalization;

namespace Selrovel.Devices.RtlSdr;

/// <summary>
/// Saying which RTL-SDR dongle is meant, and finding it again later.
/// </summary>
/// <remarks>
/// A dongle is named by its serial number where that is a plain serial number no other dongle among
/// those given shares, and otherwise by "#" followed by its index.
/// </remarks>
/// <seealso cref="RtlSdrReceiver"/>
public static class RtlSdrDongles
{
    /// <summary>
    /// The identity of the dongle among those given: its serial number where only it has that serial
    /// number and it is a plain one, otherwise its number.
    /// </summary>
    public static string IdentityOf(IReadOnlyList<RtlSdrDongle> dongles, RtlSdrDongle dongle)
    {
        ArgumentNullException.ThrowIfNull(dongles);
        ArgumentNullException.ThrowIfNull(dongle);

        // Two dongles both with serial A1 become "#0" and "#1". A serial that is empty, holds a
        // dash or space, or is over 32 characters is numbered too. Serials are compared exactly,
        // letter case included.
        return dongles.Count(other => other.Serial == dongle.Serial) == 1 && IsSerial(dongle.Serial)
            ? dongle.Serial
            : Numbered(dongle.Index);
    }

    /// <summary>
    /// The first dongle with the given identity, or nothing.
    /// </summary>
    public static RtlSdrDongle? Find(IReadOnlyList<RtlSdrDongle> dongles, string identity) => FindAll(dongles, identity) is [RtlSdrDongle found, ..] ? found : null;

    /// <summary>
    /// Every dongle with the given identity: by number where it starts with "#", otherwise by serial number.
    /// </summary>
    public static IReadOnlyList<RtlSdrDongle> FindAll(IReadOnlyList<RtlSdrDongle> dongles, string identity)
    {
        ArgumentNullException.ThrowIfNull(dongles);
        ArgumentNullException.ThrowIfNull(identity);

        // "#" is matched against Numbered text, so "#01" or "#x" finds nothing, since index 1 is
        // written "#1". A serial must match exactly, letter case included.
        return identity.StartsWith('#')
            ? [.. dongles.Where(dongle => Numbered(dongle.Index) == identity)]
            : [.. dongles.Where(dongle => dongle.Serial == identity)];
    }

    /// <summary>
    /// Whether this text is an identity a dongle can have: a serial number, or "#" followed by up to
    /// three digits.
    /// </summary>
    public static bool IsIdentity(string? text) => text is not null && IsSerial(text) || (text?.Length is > 1 and <= 4 && text[0] == '#' && text[1..].All(char.IsAsciiDigit));

    /// <summary>Whether this text is a serial number a dongle can answer to on its own: one to
    /// MaxSerialLength characters, all of them ASCII letters or digits.</summary>
    private static bool IsSerial(string text) => text.Length is > 0 and <= MaxSerialLength && text.All(char.IsAsciiLetterOrDigit);

    /// <summary>"#" followed by this decimal number.</summary>
    private static string Numbered(int index) => string.Create(CultureInfo.InvariantCulture, $"#{index}");

    /// <summary>
    /// The longest text taken as a serial number.
    /// </summary>
    private const int MaxSerialLength = 32;
}

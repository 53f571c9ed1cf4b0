using System;
using System.Linq;

namespace Selrovel.Ui.State;

public static class SampleLoss
{
    /// The bool setting the driver offers instead of nothing: its id as the
    /// radio's bridge reports it.
    private const string BitPacking = "bitPacking";

    public static SampleLossCause CauseOf(ReceiverView receiver)
    {
        ArgumentNullException.ThrowIfNull(receiver);
        if (receiver.IsLosingSamples is false || receiver.DataRatePercent is not { } rate)
            return SampleLossCause.None;
        // For example, a 90% rate at 2,000,000 Hz leaves 200,000 samples behind. Losing 100,000 or
        // more blames the computer.
        var backlogged = (100 - rate) / 100.0 * receiver.SampleRateHz;
        var lost = receiver.LastSecondLostByDevice + receiver.LastSecondLostInBuffer;
        // When nothing was lost, the link gets the blame.
        return lost > 0 && lost >= backlogged / 2 ? SampleLossCause.Computer : SampleLossCause.Link;
    }

    /// The text key for why the samples ran out: the computer's fault when
    /// what was lost makes up the backlog, the link's otherwise.
    public static string TextFor(ReceiverView receiver) =>
        CauseOf(receiver) switch
        {
            SampleLossCause.None => string.Empty,
            _ when receiver.IsSimulated => "Receiver_DataRate_Slow",
            SampleLossCause.Computer => "Receiver_DataRate_Behind",
            _ when receiver.Kind == "airspy" =>
                IsPacking(receiver) ? "Receiver_DataRate_Lost_AirspyPacked" : "Receiver_DataRate_Lost_Airspy",
            _ => "Receiver_DataRate_Lost",
        };

    /// Whether the setting belongs in an offer: the link is at fault and the
    /// receiver carries the setting, switched off.
    public static bool OffersBitPacking(ReceiverView receiver)
    {
        // A receiver without the setting is never offered it.
        return CauseOf(receiver) == SampleLossCause.Link
            && receiver.Settings.FirstOrDefault(setting => setting.Id == BitPacking) is { Value: 0 };
    }

    /// False when the setting is off or the bridge doesn't carry it.
    private static bool IsPacking(ReceiverView receiver) =>
        receiver.Settings.FirstOrDefault(setting => setting.Id == BitPacking) is { Value: not 0 };
}

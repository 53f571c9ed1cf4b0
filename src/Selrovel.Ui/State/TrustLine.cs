using Selrovel.Ui.Resources;
using Microsoft.Extensions.Localization;

namespace Selrovel.Ui.State;

/// <summary>
/// The lines under the display that put what Selrovel is doing into words. With a few Receivers, each gets its own
/// figures. With many, their states are counted and the worst figures stand for all of them. After that come the
/// squelch, the open channels, recording, IQ, speech and sound.
/// </summary>
public static class TrustLine
{
  /// <summary>
  /// The most Receivers that are named one by one, each with every figure. Past this, the line counts them instead.
  /// </summary>
  public const int NamedReceiversAtMost = 3;

  /// <summary>
  /// The data figure below which the crowded line's lowest data reading is shown as trouble.
  /// </summary>
  private const int DataArrivingAtLeast = 98;

  /// <summary>
  /// Returns the items in display order: metrics first, then the Receivers, then squelch, open
  /// channels and the optional recording, IQ, speech and sound items. An empty Receiver list adds
  /// no Receiver items, and the rest still follow.
  /// </summary>
  public static IReadOnlyList<TrustItem> Items(ScannerSnapshot view, IStringLocalizer<UiText> text)
  {
    ArgumentNullException.ThrowIfNull(view);
    ArgumentNullException.ThrowIfNull(text);

    var items = new List<TrustItem>
    {
      new("metrics", text["Metrics", view.Metrics.ChannelCount, view.Metrics.ScreenCount], text["Trust_Metrics_Tip"])
    };

    IReadOnlyList<ReceiverView> receivers = view.Receivers;
    if (receivers.Count <= NamedReceiversAtMost)
    {
      // One line per Receiver, named only when there is more than one to tell apart.
      foreach (ReceiverView receiver in receivers)
      {
        // With exactly one Receiver there is nothing to tell apart, so its items carry no name
        // prefix.
        AddReceiver(items, text, receivers, receiver, receivers.Count > 1, everyFigure: true);
      }
    }
    else
    {
      // Many Receivers: count the states they are in, give the lowest data reading and the hottest peak, and then
      // let each Receiver speak only for its own trouble.
      int sweeping = receivers.Count(receiver => receiver.IsScanning && !receiver.HasFailed && receiver.SweepsPerSecond > 0);
      // A scanning Receiver with no sweeps per second counts as holding. A Receiver that is
      // neither failed nor scanning falls in none of the three counts, so the counts can add up to
      // less than the total.
      int holding = receivers.Count(receiver => receiver.IsScanning && !receiver.HasFailed && receiver.SweepsPerSecond <= 0);
      int failed = receivers.Count(receiver => receiver.HasFailed);

      var states = new List<string>();
      if (sweeping > 0)
      {
        states.Add(text["Trust_Receivers_Sweeping", sweeping]);
      }
      if (holding > 0)
      {
        states.Add(text["Trust_Receivers_Holding", holding]);
      }
      if (failed > 0)
      {
        states.Add(text["Trust_Receivers_Failed", failed]);
      }
      items.Add(new TrustItem(
        "trust-receivers",
        text["Trust_Receivers", receivers.Count, string.Join(text["Trust_Receivers_Comma"].Value, states)],
        text["Trust_Receivers_Tip"],
        false,
        false,
        null,
        true));

      // The worst of them, and only that: the quietest Receiver's data and the hottest Receiver's peak.
      int? lowest = receivers.Where(receiver => receiver.IsScanning && !receiver.HasFailed).Min(receiver => receiver.DataRatePercent);
      // Min over no elements of a nullable int yields null rather than throwing, so this item is
      // left out when no Receiver is scanning. The same holds for Max on the peak. Receivers with
      // no data reading are skipped by Min.
      if (lowest is { } data)
      {
        items.Add(new TrustItem(
          "trust-receivers-data",
          text["Trust_Data", data],
          text["Receiver_DataRate_Tip"],
          data < DataArrivingAtLeast,
          false,
          null,
          true));
      }

      // The peak is marked lesser rather than trouble here. Each overloaded Receiver reports its
      // own trouble in the loop below.
      double? peak = receivers.Where(receiver => receiver.IsScanning && !receiver.HasFailed).Max(receiver => receiver.PeakDbfs);
      if (peak is { } dbfs)
      {
        items.Add(new TrustItem(
          "trust-receivers-peak",
          text["Trust_Peak", dbfs],
          text["Receiver_Peak_Tip"],
          false,
          true,
          null,
          true));
      }

      foreach (ReceiverView receiver in receivers)
      {
        // Always named here, because with more than three Receivers the reader must know which one
        // each trouble item belongs to.
        AddReceiver(items, text, receivers, receiver, true, everyFigure: false);
      }
    }

    items.Add(new TrustItem("trust-squelch", text["Trust_Squelch", view.SquelchDb], text["Trust_Squelch_Tip"]));

    items.Add(new TrustItem("trust-open", text["Trust_Open", view.Vfos.Count], text["Trust_Open_Tip"]));

    if (view.IsRecording)
    {
      items.Add(new TrustItem("trust-recording", text["Trust_Recording"], text["Trust_Recording_Tip"]));
    }

    if (receivers.Any(receiver => receiver.IsIqRecording))
    {
      items.Add(new TrustItem("trust-iq", text["Trust_Iq"], text["Trust_Iq_Tip"]));
    }

    if (view.Transcription?.IsOn ?? false)
    {
      items.Add(new TrustItem("trust-speech", text["Trust_Speech"], text["Trust_Speech_Tip"]));
    }

    if (view.AudioUnavailable)
    {
      items.Add(new TrustItem("trust-sound", text["Trust_NoSound"], text["Trust_NoSound_Tip"], true));
    }

    return items;
  }

  private static void AddReceiver(
    List<TrustItem> items,
    IStringLocalizer<UiText> text,
    IReadOnlyList<ReceiverView> receivers,
    ReceiverView receiver,
    bool named,
    bool everyFigure)
  {
    string name = ReceiverNames.Of(text, receivers, receiver.Index);
    // Only the first emitted item gets the name, so later figures of the same Receiver read as
    // continuations of it.
    bool first = true;

    if (receiver.HasFailed)
    {
      // A Receiver that failed and gave up says only that.
      Emit("sweeps", text["Trust_Failed"], text["Trust_Failed_Tip"], trouble: true);
      return;
    }

    if (everyFigure)
    {
      Emit("sweeps", !receiver.IsEnabled
        ? text["Trust_Off"]
        : !receiver.IsScanning
          ? text["Trust_NotScanning"]
          : receiver.SweepsPerSecond > 0
            ? text["Trust_Sweeps", receiver.SweepsPerSecond]
            : text["Trust_Holding"], text["Trust_Sweeps_Tip"]);
    }

    if (receiver.DataRatePercent is { } data)
    {
      // Shown with every figure, or on its own while samples are being lost.
      if (everyFigure || receiver.IsLosingSamples)
      {
        Emit("data", text["Trust_Data", data], text["Receiver_DataRate_Tip"], receiver.IsLosingSamples);
      }
    }

    // Shown with every figure, or on its own while the Receiver is overloaded.
    if (receiver.PeakDbfs is { } dbfs && (everyFigure || receiver.IsOverloaded))
    {
      // The lesser flag is dropped inside Emit when the item is trouble, so an overloaded peak is
      // never shown as lesser.
      Emit("peak", receiver.IsOverloaded
        ? text["Trust_Overloaded", dbfs]
        : text["Trust_Peak", dbfs], text["Receiver_Peak_Tip"], receiver.IsOverloaded, lesser: true);
    }

    // A gain reduction is always shown, as trouble.
    if (receiver.GainReducedToDb is { } reducedTo)
    {
      Emit("gain", text["Trust_GainReduced", reducedTo], text["Trust_Gain_Tip"], trouble: true);
    }

    // Sample rate, and the usable bandwidth when it is narrower than the sample rate.
    if (everyFigure && receiver.SampleRateHz > 0)
    {
      // The bandwidth figures are in MHz. For example, 2,400,000 Hz with 2,000,000 usable reads as
      // 2.4 and 2.0.
      double msps = receiver.SampleRateHz / 1e6;
      Emit("bandwidth", receiver.UsableHz > 0 && receiver.UsableHz < receiver.SampleRateHz
        ? text["Trust_Bandwidth", msps, receiver.UsableHz / 1e6]
        : text["Trust_Bandwidth_Whole", msps], text["Trust_Bandwidth_Tip"], lesser: true);
    }

    // The first item of a named Receiver carries its name.
    void Emit(string figure, string words, string tip, bool trouble = false, bool lesser = false)
    {
      // The id is unique per Receiver and figure, for example "trust-receiver-2-peak". A Receiver
      // that has failed reuses the "sweeps" figure for its single item.
      items.Add(new TrustItem(
        $"trust-receiver-{receiver.Index}-{figure}",
        named && first ? text["Trust_Named", name, words].Value : words,
        tip,
        trouble,
        lesser && !trouble,
        receiver.Index));
      first = false;
    }
  }
}

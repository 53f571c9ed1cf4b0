using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Selrovel.Licensing;
using Selrovel.Ui.State;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Localization;
using MudBlazor;
using UiText = Selrovel.Ui.Resources.UiText;

namespace Selrovel.Ui.Components;

/// <summary>
/// One receiver's page: what it is doing, its I/Q recording, and its
/// settings in their groups, with renaming and removal.
/// </summary>
public partial class ReceiverPage : KeyboardComponent, IDisposable
{
    private const string BitPacking = "bitPacking";

    [Inject] private IScannerControl Control { get; set; } = null!;
    [Inject] private ScannerState Scanner { get; set; } = null!;
    [Inject] private IStringLocalizer<UiText> Text { get; set; } = null!;

    /// <summary>Which receiver this page is about, as an index into the
    /// scanner's receivers, so the page follows each new snapshot.</summary>
    [Parameter, EditorRequired] public int Index { get; set; }

    /// <summary>Invoked when the page is left: by its back button, or
    /// after the receiver is removed.</summary>
    [Parameter] public EventCallback Back { get; set; }

    /// <summary>The setting groups, in the order they are shown.</summary>
    private static readonly string[] Groups = ["gain", "frequency", "antenna", "other"];

    private IReadOnlyList<ReceiverView> _receivers = System.Array.Empty<ReceiverView>();
    private ReceiverView? _receiver;

    private string _label = string.Empty;
    private bool _advanced;
    private bool _removing;
    private bool _editingLabel;
    private string? _asking;
    private int _nonce;

    /// <summary>The tuning picked for the next I/Q recording; null until
    /// one is picked.</summary>
    private int? _iqTuning;

    private string Name(ReceiverView receiver) => ReceiverNames.Of(Text, _receivers, receiver.Index);

    protected override void OnInitialized()
    {
        Take();
        Scanner.Changed += OnScannerChanged;
    }

    protected override void OnParametersSet() => Take();

    public void Dispose() => Scanner.Changed -= OnScannerChanged;

    /// <summary>
    /// Hertz are shown as MHz, e.g. 2400000 gives 2.4.
    /// </summary>
    public string FormatBandwidth(int sampleRateHz) =>
        Text["Format_Bandwidth", sampleRateHz / 1e6];

    /// <summary>
    /// The tuning the next recording is made of: the one picked, while the
    /// receiver still has it, else its only tuning, else -1 for whatever is
    /// tuned when recording starts.
    /// </summary>
    private int IqTuningChosen(ReceiverView receiver)
    {
        // A picked tuning is kept only while the receiver still lists it; after a retune it falls
        // back rather than asking to record a tuning that is gone.
        if (_iqTuning is { } chosen && receiver.Tunings.Any(tuning => tuning.Index == chosen))
        {
            return chosen;
        }

        // With no tunings, or several and none picked, -1 asks for whatever is tuned when
        // recording starts.
        return receiver.Tunings.Count == 1 ? receiver.Tunings[0].Index : -1;
    }

    private string TuningName(ReceiverTuningView tuning) =>
        Text[
            "Receiver_Iq_Tuning",
            tuning.StartHz / 1e6,
            tuning.EndHz / 1e6,
            string.Join(Text["Receiver_Iq_Tuning_Comma"].Value, tuning.Bands)];

    /// <summary>
    /// How much the tuner's gain was reduced by, counted in gain steps where
    /// the gain setting has no unit.
    /// </summary>
    private string GainReduced(ReceiverView receiver, double reduced)
    {
        var gain = receiver.Settings.FirstOrDefault(setting => setting.Id == "gain");

        // A gain setting with an empty unit is counted in steps out of its Max; with any unit, or
        // no gain setting, the reduction is shown as dB.
        return gain is { Unit: "" }
            ? Text["Receiver_GainReduced_Steps", reduced, gain.Max]
            : Text["Receiver_GainReduced", reduced];
    }

    private string Status(ReceiverView receiver) =>
        receiver.HasFailed
            ? Text["Receiver_Failed"]
            : !receiver.IsScanning
                ? Text["Receiver_Idle"]
                : receiver.SweepsPerSecond > 0
                    ? Text["Receiver_Sweeping", receiver.SweepsPerSecond]
                    : Text["Receiver_Holding"];

    private string BandLine(ReceiverBandView band) =>
        Text[
            "Receiver_Band",
            band.Name,
            band.StartHz == band.EndHz
                ? Text["Receiver_Band_At", band.StartHz / 1e6]
                : Text["Receiver_Band_Span", band.StartHz / 1e6, band.EndHz / 1e6],
            band.TuningCount == 1 ? Text["Receiver_Tunings_One"] : Text["Receiver_Tunings", band.TuningCount]];

    /// <summary>
    /// Looks up a setting's word in the member's language, with the given
    /// text as the fallback.
    /// </summary>
    private string Words(ReceiverSettingView setting, string what, string fallback)
    {
        var localized = Text["Setting_" + setting.Id + "_" + what];
        // A missing resource falls back to the given text, so settings without translations still
        // show their id.
        return localized.ResourceNotFound ? fallback : localized.Value;
    }

    private string Name(ReceiverSettingView setting) =>
        setting.Kind == ReceiverSettingViewKind.Range && setting.Unit.Length > 0
            ? Words(setting, "Name", setting.Id) + " (" + setting.Unit + ")"
            : Words(setting, "Name", setting.Id);

    private string Format(ReceiverSettingView setting, double value)
    {
        // The value is formatted invariantly so the resource key is the same in every culture,
        // e.g. "Setting_gain_Value_2.5" rather than "2,5".
        var localized = Text[System.FormattableString.Invariant($"Setting_{setting.Id}_Value_{value}")];
        return localized is { ResourceNotFound: false } ? localized.Value
            : setting.Unit switch
            {
                "dB" => Text["Format_Db", value],
                "ppm" => Text["Format_Ppm", value],
                _ => value.ToString("0.###", CultureInfo.CurrentCulture)
            };
    }

    /// <summary>
    /// Marks a setting that is disabled because the receiver has taken it over.
    /// </summary>
    private string TakenOver(ReceiverSettingView setting) =>
        setting.IsEnabled ? string.Empty : $" · {Text["Setting_TakenOver"]}";

    /// <summary>
    /// The index of the listed value nearest the setting's current value.
    /// </summary>
    private static int StepOf(ReceiverSettingView setting)
    {
        // Ties keep the earlier index, since only a strictly nearer value replaces it; with an
        // empty list this still returns 0.
        var nearest = 0;
        for (var j = 1; j < setting.Values.Count; j++)
        {
            if (System.Math.Abs(setting.Values[j] - setting.Value) <
                System.Math.Abs(setting.Values[nearest] - setting.Value))
            {
                nearest = j;
            }
        }
        return nearest;
    }

    private void EditLabel(ReceiverView receiver)
    {
        var label = receiver.Label;
        _editingLabel = true;
        _label = label;
        // The input only exists after the next render, so focus is asked for then rather than now.
        FocusNext($"receiver-{receiver.Index}-label-input");
    }

    private void CloseLabel(ReceiverView receiver)
    {
        // Focus is moved to the edit button before the editor is closed, so the next render can
        // put focus back there once the input is gone.
        FocusNext($"receiver-{receiver.Index}-label-edit");
        _editingLabel = false;
    }

    private void SaveLabel(ReceiverView receiver)
    {
        // The label is trimmed before saving, so a label of only spaces is saved as empty.
        Control.SetReceiverLabel(receiver.Index, _label.Trim());
        CloseLabel(receiver);
    }

    private void OnLabelKey(KeyboardEventArgs key, ReceiverView receiver)
    {
        if (key.Key == "Enter")
        {
            SaveLabel(receiver);
            return;
        }

        if (key.Key == "Escape")
        {
            CloseLabel(receiver);
        }
    }

    private void Switch(int receiver, ReceiverSettingView setting, bool on)
    {
        if (on && setting.NeedsConfirmation)
        {
            _asking = setting.Id;
            // Bumping the nonce changes the checkbox's @key, so it is rebuilt from setting.Value
            // and shows off again while the confirmation is asked, instead of keeping the tick the
            // user just gave it.
            _nonce++;

            return;
        }

        _asking = null;
        Control.SetReceiverSetting(receiver, setting.Id, on ? 1 : 0);
    }

    private void Confirm(int receiver, ReceiverSettingView setting)
    {
        _asking = null;
        Control.SetReceiverSetting(receiver, setting.Id, 1);
    }

    private void Cancel()
    {
        _asking = null;
        // The nonce is bumped again on cancel so the checkbox is rebuilt unticked; without it the
        // browser would keep the tick on a setting that was never turned on.
        _nonce++;
    }

    private void Remove(ReceiverView receiver)
    {
        // The confirmation is closed before removing, so it does not linger if the page is shown
        // again for the receiver now at this index.
        _removing = false;
        Control.RemoveReceiver(receiver.Index);
        Back.InvokeAsync();
    }

    /// <summary>
    /// The list is taken afresh each time, so an Index past the end, as after removal, leaves no
    /// receiver and the page renders nothing rather than throwing.
    /// </summary>
    private void Take() => _receiver = Index < (_receivers = Scanner.Receivers).Count ? _receivers[Index] : null;

    /// <summary>
    /// Changed may be raised off the renderer's thread; the snapshot is taken and the page redrawn
    /// through InvokeAsync.
    /// </summary>
    private void OnScannerChanged() => InvokeAsync(() => { Take(); StateHasChanged(); });
}

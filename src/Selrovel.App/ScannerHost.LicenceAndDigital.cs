/*
 * Logs what the SDRplay driver reports and, on request, asks Windows for a full dump of the
 * process. It also logs receiver discovery, sound card trouble and channel holds. It switches
 * digital decoding and the raw audio and IQ taps that depend on it, and turns whatever a receiver
 * decoded into the call view the pages show. Licence text is read from settings or options,
 * entered or removed, and judged. ApplyLicence then adds or drops lanes to fit the edition,
 * switches off features the edition lacks and pushes the digital and raw settings to every lane
 * before publishing state.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime;
using System.Runtime.InteropServices;
using Selrovel.Devices;
using Selrovel.Audio;
using Selrovel.Data;
using Selrovel.Dsp;
using Selrovel.Dsp.Digital;
using Selrovel.Dsp.Digital.Dmr;
using Selrovel.Dsp.Digital.Dpmr;
using Selrovel.Dsp.Digital.DStar;
using Selrovel.Dsp.Digital.M17;
using Selrovel.Dsp.Digital.Nxdn;
using Selrovel.Dsp.Digital.P25;
using Selrovel.Dsp.Digital.Tetra;
using Selrovel.Engine;
using Selrovel.Licensing;
using Selrovel.Recording;
using Selrovel.Transcription;
using Selrovel.Ui.State;
using Selrovel.Voice;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace Selrovel.App;

/// <summary>
/// The application conductor for <see cref="CaptureKind.Scanner"/>: one or more receivers with
/// the sound card behind them, each scanning the bookmarked channels, the scan stopping on a
/// signal and listening out, a signal worth keeping saved as a log entry, the channels and the
/// settings and the log children of the application's data folder.
/// </summary>
public sealed partial class ScannerHost : IScannerControl, IHostedService, IDisposable
{
    /// <summary>Writes what SDRplay last said, as information.</summary>
    [LoggerMessage(Level = LogLevel.Information, Message = "SDRplay: {Line}")]
    private partial void LogSdrplay(string line);

    /// <summary>Records where the dump the SDRplay driver asked for went.</summary>
    [LoggerMessage(Level = LogLevel.Information, Message = "SDRplay: a dump of the process was written: {File} ({Size} MB)")]
    private partial void LogSdrplayDump(string file, long size);

    /// <summary>
    /// Every line is logged. When the SDRplay debug level is above zero and the line starts with
    /// "stream " (ordinal match), a full dump is also written under a "dumps" folder, in
    /// SELROVEL_DATA or else the temp path.
    /// </summary>
    private void TraceSdrplay(string line)
    {
        LogSdrplay(line);
        if (_options.SdrplayOptions.DebugLevel > 0 && line.StartsWith("stream ", StringComparison.Ordinal))
        {
            // The driver cannot say where it fell over, so ask Windows for a dump of the process.
            try
            {
                // The folder is created before the platform check, so it exists on every system,
                // even where no dump follows.
                string folder = Path.Combine(Environment.GetEnvironmentVariable("SELROVEL_DATA") ?? Path.GetTempPath(), "dumps");
                Directory.CreateDirectory(folder);
                string file = Path.Combine(folder, string.Create(CultureInfo.InvariantCulture, $"sdrplay-{DateTime.Now:yyyyMMdd-HHmmss}.dmp"));
                if (!(OperatingSystem.IsWindows()))
                {
                    return;
                }

                using Process? dumper = Process.Start(new ProcessStartInfo(Path.Combine(Environment.SystemDirectory, "rundll32.exe"), $"{Path.Combine(Environment.SystemDirectory, "comsvcs.dll")}, MiniDump {Environment.ProcessId} \"{file}\" full") { UseShellExecute = false, CreateNoWindow = true });
                // Waits at most 60 seconds. If rundll32 is still running, the size is logged
                // anyway, from whatever file exists by then.
                dumper?.WaitForExit(60_000);
                // Size is reported as whole megabytes by integer division. For example, 2_500_000
                // bytes gives 2, and 0 is logged when no file was written.
                LogSdrplayDump(file, File.Exists(file) ? new FileInfo(file).Length / 1_000_000 : 0);
            }
            catch (Exception error)
            {
                // Any failure in the paths, the folder or the process start is logged here instead
                // of thrown. LogSdrplay is called directly, so this never loops back into
                // TraceSdrplay.
                LogSdrplay($"no dump could be written: {error.Message}");
            }
        }
    }

    /// <summary>Writes that no Airspy HF+ receiver could be found, as a warning.</summary>
    [LoggerMessage(Level = LogLevel.Warning, Message = "Looking for Airspy HF+ receivers failed.")]
    private partial void LogAirspyHfListFailed(Exception error);

    /// <summary>Writes that no Fobos SDR could be found, as a warning.</summary>
    [LoggerMessage(Level = LogLevel.Warning, Message = "Looking for Fobos SDRs failed.")]
    private partial void LogFobosListFailed(Exception error);

    /// <summary>Writes that no HydraSDR RFOne could be found, as a warning.</summary>
    [LoggerMessage(Level = LogLevel.Warning, Message = "Looking for HydraSDR RFOnes failed.")]
    private partial void LogHydraSdrListFailed(Exception error);

    /// <summary>Writes that no SDRplay RSP could be found, as a warning.</summary>
    [LoggerMessage(Level = LogLevel.Warning, Message = "Looking for SDRplay RSPs failed.")]
    private partial void LogSdrplayListFailed(Exception error);

    /// <summary>Writes that the sound card would not open, as a warning.</summary>
    [LoggerMessage(Level = LogLevel.Warning, Message = "No sound card could be opened; scanning without sound, trying again every few seconds.")]
    private partial void LogNoAudio(Exception error);

    /// <summary>Writes that the sound card had stopped unasked, as a warning.</summary>
    [LoggerMessage(Level = LogLevel.Warning, Message = "The sound card stopped on its own (unplugged, or taken by another program); looking for one again.")]
    private partial void LogAudioLost();

    /// <summary>Writes that a receiver has gone to a channel, as information.</summary>
    [LoggerMessage(Level = LogLevel.Information, Message = "Receiver {Receiver}: went to a channel of {Band}, held and quiet until a signal comes")]
    private partial void LogWentTo(int receiver, string band);

    /// <summary>Writes that a receiver has a signal, as information.</summary>
    [LoggerMessage(Level = LogLevel.Information, Message = "Receiver {Receiver}: holding a channel of {Band}")]
    private partial void LogHeld(int receiver, string band);

    /// <summary>Writes that a receiver let go, as information.</summary>
    [LoggerMessage(Level = LogLevel.Information, Message = "Receiver {Receiver}: let go of a channel of {Band}, {What}")]
    private partial void LogLetGo(int receiver, string band, string what);

    /// <summary>
    /// Decoding takes both the user's switch and the edition's DigitalSignals feature; either one
    /// off means the lanes do not decode.
    /// </summary>
    private bool DigitalNow => _digital && Allows(Feature.DigitalSignals);
    /// <summary>
    /// Raw audio is needed only while something consumes it: the raw share, a raw sound player, or
    /// recording with DigitalWav set.
    /// </summary>
    private bool RawAudioNow =>
        DigitalNow
        && Allows(Feature.DigitalSignals)
        && (_rawShareView.IsOn || _rawSound != null || (_recordingOn && (_recordingSettings is { DigitalWav: true })));
    /// <summary>
    /// Raw IQ has a single consumer, recording with DigitalIq set.
    /// </summary>
    private bool RawIqNow =>
        DigitalNow
        && Allows(Feature.DigitalSignals)
        && _recordingOn && (_recordingSettings is { DigitalIq: true });

    /// <summary>
    /// Recomputes both taps and pushes them to each lane, so it must run after anything these
    /// properties read has changed.
    /// </summary>
    private void RefreshRaw() => ToEveryLane(lane => lane.SetRaw(RawAudioNow, RawIqNow));

    /// <inheritdoc />
    public void SetDigital(bool on) => Conduct(() => SetDigitalNow(on));

    private void SetDigitalNow(bool on)
    {
        // Returns early when nothing changes, so nothing is remembered, sent to lanes or
        // published.
        if (_digital == on)
        {
            return;
        }

        _digital = on;
        // Stored as 1 or 0 under DigitalKey.
        _memory.Remember(DigitalKey, on ? 1 : 0);
        // Lanes get DigitalNow, not the raw switch, so an edition without DigitalSignals keeps
        // them off even when the switch is on.
        ToEveryLane(lane => lane.SetDigital(DigitalNow));
        RefreshRaw();
        PublishState();
    }

    /// <summary>A digital call, as the pages show it, from whichever protocol the receiver decoded.</summary>
    private static DigitalCallView? CallForPages(Vfo vfo)
    {
        // The order of these checks decides which protocol wins when a Vfo carries several: DMR
        // call, DMR system, P25, dPMR, NXDN, M17, D-STAR, then TETRA. The result is null when none
        // is set.
        if (vfo.DmrCall is { } dmr)
        {
            return new DigitalCallView(dmr.ColourCode, dmr.Channel, dmr.Group, dmr.Destination, dmr.Source, dmr.Encrypted, dmr.Ended, vfo.DmrAlias) { TrunkNet = vfo.DmrSystem?.Net, TrunkSite = vfo.DmrSystem?.Site };
        }

        if (vfo.DmrSystem is { } dmrSystem)
        {
            // With no call but a known trunked DMR system, the colour code is clamped at zero (for
            // example, -1 becomes 0) and the grant fields are added only when a grant is present.
            DigitalCallView call = new(Math.Max(0, vfo.DmrColourCode), 0, false, 0, 0, false, false, null) { TrunkNet = dmrSystem.Net, TrunkSite = dmrSystem.Site };
            if (vfo.DmrGrant is { } grant)
                call = call with
                {
                    GrantGroup = grant.Group,
                    GrantTarget = grant.Target,
                    GrantSource = grant.Source,
                    GrantChannel = grant.Channel,
                    GrantSlot = grant.Slot,
                };

            return call;
        }

        if (vfo.P25Call is { } p25)
        {
            // The NAC goes in the system slot. An unknown encryption flag counts as not encrypted,
            // and a negative algorithm becomes null.
            return new DigitalCallView(p25.Nac, 0, p25.Group, p25.Destination, p25.Source, p25.Encrypted ?? false, p25.Ended, null) { Algorithm = p25.Algorithm < 0 ? null : p25.Algorithm };
        }

        if (vfo.DpmrCall is { } dpmr)
        {
            return new DigitalCallView(0, 0, dpmr.Broadcast, dpmr.Called, dpmr.Calling, false, dpmr.Ended, null);
        }

        if (vfo.NxdnCall is { } nxdn)
        {
            // Any cipher value other than zero marks the call encrypted.
            return new DigitalCallView(nxdn.Ran, 0, nxdn.Group, nxdn.Destination, nxdn.Source, nxdn.Cipher != 0, nxdn.Ended, null);
        }

        if (vfo.M17Call is { } m17)
        {
            // M17 addresses are text, so the numeric destination and source stay 0 and the
            // callsigns go in the text fields.
            return new DigitalCallView(m17.Can, 0, m17.Broadcast, 0, 0, m17.Encryption != 0, m17.Ended, null) { DestinationText = m17.Destination, SourceText = m17.Source };
        }

        if (vfo.DStarCall is { } dstar)
        {
            // The source shows "Own/Suffix" only when the suffix is not empty. Via and Towards are
            // filled only for calls through a repeater.
            return new DigitalCallView(0, 0, false, 0, 0, false, dstar.Ended, null)
            {
                DestinationText = dstar.Companion,
                SourceText = dstar.Suffix.Length > 0 ? $"{dstar.Own}/{dstar.Suffix}" : dstar.Own,
                Via = dstar.ViaRepeater ? dstar.Departure : null,
                Towards = dstar.ViaRepeater ? dstar.Destination : null,
            };
        }

        if (vfo.TetraCell is { } tetra)
        {
            // A main carrier of zero or less is shown as no frequency.
            return new DigitalCallView(tetra.ColourCode, 0, false, 0, 0, false, false, null) { Mcc = tetra.Mcc, Mnc = tetra.Mnc, CarrierMhz = tetra.MainCarrierMhz > 0 ? tetra.MainCarrierMhz : null };
        }

        return null;
    }

    /// <summary>
    /// Builds the system label from the names ProtocolName gives. P25 shows the NAC as three hex
    /// digits, so 0x5 gives "P25 NAC 005". "dPMR" has no case here and falls through to its own
    /// name.
    /// </summary>
    private static string SystemName(string protocol, DigitalCallView call) => protocol switch
    {
        "P25" => string.Create(CultureInfo.InvariantCulture, $"P25 NAC {call.System:X3}"),
        "DMR" when call.TrunkNet is { } net => string.Create(CultureInfo.InvariantCulture, $"DMR net {net} site {call.TrunkSite}{(call.Slot > 0 ? $" slot {call.Slot}" : "")}"),
        "DMR" => string.Create(CultureInfo.InvariantCulture, $"DMR CC {call.System} slot {call.Slot}"),
        "NXDN" => string.Create(CultureInfo.InvariantCulture, $"NXDN RAN {call.System}"),
        "M17" => string.Create(CultureInfo.InvariantCulture, $"M17 CAN {call.System}"),
        "D-STAR" when call.Via is { Length: > 0 } repeater => $"D-STAR {repeater}",
        "D-STAR" => "D-STAR",
        "TETRA" => string.Create(CultureInfo.InvariantCulture, $"TETRA MCC {call.Mcc} MNC {call.Mnc}"),
        _ => protocol,
    };

    /// <summary>
    /// Maps the decoder's protocol to its display label. The result is null for a null protocol or
    /// any value not listed.
    /// </summary>
    private static string? ProtocolName(DigitalProtocol? protocol) => protocol switch
    {
        DigitalProtocol.Dmr => "DMR",
        DigitalProtocol.P25 => "P25",
        DigitalProtocol.Nxdn => "NXDN",
        DigitalProtocol.Dpmr => "dPMR",
        DigitalProtocol.M17 => "M17",
        DigitalProtocol.DStar => "D-STAR",
        DigitalProtocol.Tetra => "TETRA",
        _ => null,
    };

    /// <summary>
    /// Takes the configured version, then the update service's current version, then the assembly's
    /// informational version cut before its first '+'. It ends with "?" when none is present.
    /// </summary>
    private string AppVersion => _options.Version ?? _options.Updates?.CurrentVersion
        ?? typeof(ScannerHost).Assembly.GetCustomAttribute<System.Reflection.AssemblyInformationalVersionAttribute>()
            ?.InformationalVersion.Split('+')[0] ?? "?";

    /// <inheritdoc />
    public Edition Edition => _licence.Edition;

    /// <inheritdoc />
    public bool Allows(Feature feature) => Entitlements.Allows(_licence.Edition, feature);

    /// <summary>
    /// Stored licence text takes precedence over the options. It is judged against the configured
    /// keys, the app version and the stored revocation list.
    /// </summary>
    private void ReadLicence()
    {
        _licenceText = _memory.GetText(LicenceKey) ?? _options.Licence;
        _revoked = RevokedLicences.Parse(_memory.GetText(RevokedListKey));
        _licence = LicenceState.Judge(_licenceText, _options.LicenceKeys, AppVersion, _revoked);
    }

    /// <inheritdoc />
    public void EnterLicence(string text) => Conduct(() =>
    {
        // Judged the same way as ReadLicence, reusing the revocation list read there.
        LicenceState judged = LicenceState.Judge(text, _options.LicenceKeys, AppVersion, _revoked);
        // Invalid text is neither stored nor applied. Only the problem, as a "Licence_Problem_"
        // key, is published, and the current licence stays in force.
        if (judged.Standing == Standing.Invalid)
        {
            _licenceEntryProblem = $"Licence_Problem_{judged.Problem}";
            PublishState();
            return;
        }

        // Any standing other than Invalid is accepted, stored and applied.
        _licenceEntryProblem = null;
        _licenceText = text;
        _memory.Do(store => store.SetSetting(LicenceKey, text));
        ApplyLicence(judged);
    });

    /// <inheritdoc />
    public void RemoveLicence() => Conduct(() =>
    {
        // Clears both the text and the stored setting, then applies the empty state, which drops
        // the lanes and features the reduced edition lacks.
        _licenceEntryProblem = null;
        _licenceText = null;
        _memory.Do(store => store.RemoveSetting(LicenceKey));
        ApplyLicence(LicenceState.None);
    });

    /// <inheritdoc />
    public void OpenBuyPage() => _options.OpenLink?.Invoke($"{_options.Website}/buy");

    /// <inheritdoc />
    public void OpenRenewPage() => _options.OpenLink?.Invoke($"{_options.Website}/renew" + (_licenceText is { } text ? "?licence=" + Uri.EscapeDataString(text) : string.Empty));

    /// <summary>
    /// Pushing digital and raw settings at the end keeps lanes consistent whichever way the edition
    /// moved.
    /// </summary>
    private void ApplyLicence(LicenceState judged)
    {
        _licence = judged;
        // For the full edition, each receiver left out earlier is added again if CanAddNow allows
        // it. The list is then cleared, so any spec refused here is no longer tracked.
        if (_licence.Edition == Edition.Full)
        {
            // Taken back what the reduced edition would not have.
            foreach (ReceiverSpec left in _leftOut.ToArray())
            {
                if (CanAddNow(left))
                {
                    AddLaneNow(left);
                }
            }

            _leftOut.Clear();
            _receiversLeftOut = 0;
        }
        else
        {
            // What the receivers are set to keeps its entry; only what this edition reaches
            // stops doing its work.
            ReceiverSpec[] remembered = [.. _lanes.Select(lane => lane.Spec)];
            // Also refills _leftOut and _receiversLeftOut with the specs that did not fit.
            List<ReceiverSpec> kept = AsTheEditionAllows(remembered);
            foreach (Lane lane in _lanes.ToArray())
            {
                // List.Remove takes out one equal entry per lane. If two lanes share a spec and
                // only one copy was kept, the second lane is removed.
                if (!kept.Remove(lane.Spec))
                {
                    RemoveLaneNow(lane);
                }
            }

            if (_leftOut.Count > 0)
            {
                // The full list, including left-out receivers, is saved under ReceiversKey, so
                // they are not lost from settings.
                _memory.Do(store => store.SetSetting(ReceiversKey, ReceiverSpec.FormatList(remembered)));
            }

            if (_shareView.IsOn)
            {
                ShareAudio(false, _shareView.Port);
            }

            if (_rawShareView.IsOn)
            {
                // Raw replay is stopped before its network share is closed.
                _rawReplay.Stop();
                ShareRaw(false, _rawShareView.Port);
            }

            if (_rawNamesView.IsOn)
            {
                ShareNames(false, _rawNamesView.Port);
            }

            if (_rawSoundView.IsOn)
            {
                // Raw replay is stopped before raw playback on the sound device is closed.
                _rawReplay.Stop();
                PlayRaw(false, _rawSoundView.Device);
            }

            if (_transcriptionOn)
            {
                RenewTranscription(false);
            }

            // Any IQ recording on the lanes still running is stopped.
            ToEveryLane(lane => lane.StopIqRecording());
        }

        // Digital and raw settings are pushed to every lane after any licence change, because the
        // raw taps depend on Feature.DigitalSignals.
        ToEveryLane(lane => lane.SetDigital(DigitalNow));
        // Runs after SetDigital because the raw taps read DigitalNow.
        RefreshRaw();
        PublishState();
    }

    /// <summary>Whether a receiver is a real one one has added, not a demonstration one.</summary>
    private static bool IsReal(Lane lane) => IsReal(lane.Spec);

    /// <summary>Whether a spec is a real receiver one has added, not a demonstration one.</summary>
    private static bool IsReal(ReceiverSpec spec) => spec.Kind is not ("demo" or "digitaldemo");

    /// <summary>
    /// Only the digital demo depends on the edition; the plain demo is always allowed here.
    /// </summary>
    private bool EditionAllows(ReceiverSpec spec) =>
        spec.Kind != "digitaldemo" || Allows(Feature.DigitalSignals);

    /// <summary>
    /// Demo receivers pass on EditionAllows alone. Real ones must stay under the edition's receiver
    /// limit, and "iqfile" also needs IqFiles. For example, with a limit of 1 and one real lane,
    /// any further real spec is refused.
    /// </summary>
    private bool MayAdd(ReceiverSpec spec) =>
        EditionAllows(spec)
        && (!IsReal(spec)
            || (_lanes.Count(IsReal) < Entitlements.MaxReceivers(_licence.Edition)
                && (spec.Kind != "iqfile" || Allows(Feature.IqFiles))));

    /// <summary>
    /// Keeps the first specs in list order that fit, counting real ones already kept against the
    /// limit. With a limit of 2 and three real specs, the third is left out and _receiversLeftOut
    /// becomes 1.
    /// </summary>
    private List<ReceiverSpec> AsTheEditionAllows(IReadOnlyList<ReceiverSpec> specs)
    {
        List<ReceiverSpec> kept = new(specs.Count);
        foreach (ReceiverSpec spec in specs)
        {
            if (EditionAllows(spec) && (!IsReal(spec)
                || (kept.Count(IsReal) < Entitlements.MaxReceivers(_licence.Edition)
                    && (spec.Kind != "iqfile" || Allows(Feature.IqFiles)))))
            {
                kept.Add(spec);
            }
        }

        _leftOut.Clear();
        // Left-out specs are matched by equality with the kept list.
        _leftOut.AddRange(specs.Where(spec => !kept.Contains(spec)));
        _receiversLeftOut = _leftOut.Count;
        return kept;
    }

    /// <summary>
    /// The last flag but one is true when a Lite licence has already reached Lite's real-receiver
    /// limit.
    /// </summary>
    private LicenceView LicenceViewNow() => new(
        _licence.Edition,
        _licence.Standing,
        AppVersion,
        _licence.Licence?.Name,
        _licence.Licence?.Email,
        _licence.Licence?.Issued,
        _licence.Licence?.UpdatesUntil,
        _licenceEntryProblem,
        _licence.Edition == Edition.Lite && _lanes.Count(IsReal) >= Entitlements.MaxReceivers(Edition.Lite),
        _receiversLeftOut);
}

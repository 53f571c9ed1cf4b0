/*
 * Finds the receivers this computer can reach and builds the per-kind survey behind the Find
 * button. SearchForReceiversAsync asks each device family's native library for serials, then lists
 * rtl_tcp dongles through the configured programs and probes local TCP ports. SurveyKinds counts
 * plugged USB devices per kind and checks each kind's driver. Survey, SearchNow and FoundNotAdded
 * combine those results with the found list under _foundGate, leaving out anything an open lane
 * already uses. Native library handles are made on first use and kept in fields, with one from
 * _options preferred over a new one.
 */
using Selrovel.Devices;
using Selrovel.Devices.Airspy;
using Selrovel.Devices.AirspyHf;
using Selrovel.Devices.BladeRf;
using Selrovel.Devices.Fobos;
using Selrovel.Devices.HackRf;
using Selrovel.Devices.RtlSdr;
using Selrovel.Devices.Sdrplay;
using Selrovel.Devices.Usb;
using Selrovel.Ui.State;

namespace Selrovel.App;

public sealed partial class ScannerHost {
    private async Task<List<FoundReceiver>> SearchForReceiversAsync() {
        var found = new List<FoundReceiver>();
        // The availability check is passed as a lambda, so the library handle is created only if
        // FetchFromSdrSharp invokes it.
        FetchFromSdrSharp("airspy", () => (_airspy ??= _options.Airspy ?? new AirspyNativeLibrary()).IsAvailable);
        FetchFromSdrSharp("airspyhf", () => (_airspyHf ??= _options.AirspyHf ?? new AirspyHfNativeLibrary()).IsAvailable);
        try {
            // Each family is listed in its own try, so a failing driver is logged and the
            // remaining families are still searched.
            found.AddRange(AirspyReceiver.List(_airspy ??= _options.Airspy ?? new AirspyNativeLibrary())
                .Select(serial => new FoundReceiver("airspy", serial, "Airspy")));
        } catch (Exception exception) { LogAirspyListFailed(exception); }
        try {
            found.AddRange(HackRfReceiver.List(_hackrf ??= _options.HackRf ?? new HackRfNativeLibrary())
                .Select(serial => new FoundReceiver("hackrf", serial, "HackRF")));
        } catch (Exception exception) { LogHackRfListFailed(exception); }
        try {
            found.AddRange(BladeRfReceiver.List(_bladerf ??= _options.BladeRf ?? new BladeRfNativeLibrary())
                .Select(serial => new FoundReceiver("bladerf", serial, "bladeRF")));
        } catch (Exception exception) { LogBladeRfListFailed(exception); }
        try {
            found.AddRange(FobosReceiver.List(_fobos ??= _options.Fobos ?? new FobosNativeLibrary())
                .Select(serial => new FoundReceiver("fobos", serial, "Fobos SDR")));
        } catch (Exception exception) { LogFobosListFailed(exception); }
        try {
            found.AddRange(AirspyHfReceiver.List(_airspyHf ??= _options.AirspyHf ?? new AirspyHfNativeLibrary())
                .Select(serial => new FoundReceiver("airspyhf", serial, "Airspy HF+")));
        } catch (Exception exception) { LogAirspyHfListFailed(exception); }
        try {
            // HydraSDR units are listed through AirspyReceiver.List, given the HydraSDR library
            // instead of the Airspy one.
            found.AddRange(AirspyReceiver.List(_hydrasdr ??= _options.HydraSdr ?? new HydraSdrNativeLibrary())
                .Select(serial => new FoundReceiver("hydrasdr", serial, "HydraSDR RFOne")));
        } catch (Exception exception) { LogHydraSdrListFailed(exception); }
        try {
            // SDRplay entries take their address and label from each listed device rather than a
            // fixed name.
            found.AddRange(SdrplayReceiver.List(_sdrplay ??= _options.Sdrplay ?? new SdrplayNativeLibrary(), null).Select(device => new FoundReceiver("sdrplay", device.Identity, device.Description)));
        } catch (Exception exception) { LogSdrplayListFailed(exception); }
        // The rtl_tcp dongle listing is attempted only when programs are configured.
        if (_options.Programs is { } programs) {
            try {
                IReadOnlyList<RtlSdrDongle>? listed;
                try {
                    listed = new RtlTcpProgram(programs).ListDongles();
                    _rtlTcpCannotStart = false;
                } catch (ReceiverException exception) when (exception.Problem == ReceiverProblem.CannotStart) {
                    listed = [];
                    _rtlTcpCannotStart = true;
                }
                // A null list means the program was not found. This flag is what IsDriverInstalled
                // later reports for rtlusb.
                _rtlTcpInstalled = listed is not null;
                // The chosen program path is kept here only when that file no longer exists on
                // disk.
                _rtlTcpChosenGone = _rtlTcpChosen is not null && !File.Exists(_rtlTcpChosen) ? _rtlTcpChosen : null;
                _rtlTcpPath = listed is null ? null : programs.Where("rtl_tcp");
                found.AddRange(DonglesNotOnTheList(listed ?? [], _lanes));
            } catch (Exception exception) { LogRtlTcpListFailed(exception); }
        }
        var lanes = _lanes;
        var ports = _options.RtlTcpSearchPorts.Where(port => !lanes.Any(lane => lane.Spec.Kind == "rtltcp" && lane.Spec.Port == port && lane.Spec.Host is "127.0.0.1" or "localhost")).ToArray();
        // All probes start together, each with a 500 ms limit, and all can be cancelled through
        // _findingCancel.
        var probes = (from port in ports select RtlTcpProbe.IsServerAsync("127.0.0.1", port, TimeSpan.FromMilliseconds(500), _time, _findingCancel.Token)).ToArray();
        // If any probe faults or is cancelled, WhenAll does not complete successfully and every
        // port counts as silent. For example, probing ports 1234 and 1235 with one probe throwing
        // yields [false, false].
        var answered = await Task.WhenAll(probes).ContinueWith(probes => probes.IsCompletedSuccessfully ? probes.Result : new bool[ports.Length], TaskScheduler.Default).ConfigureAwait(false);
        // answered[at] lines up with ports[at] because both arrays come from the same ports order.
        found.AddRange(ports.Where((_, at) => answered[at])
            .Select(port => new FoundReceiver("rtltcp", FormattableString.Invariant($"127.0.0.1:{port}"), "rtl_tcp")));
        return found;
    }

    // Every dongle on this computer that nothing here opened.
    private static IEnumerable<FoundReceiver> DonglesNotOnTheList(IReadOnlyList<RtlSdrDongle> dongles, Lane[] lanes) {
        // These are the dongles that rtlusb lanes resolve to by their Host. A lane whose dongle is
        // not in the list resolves to null and is dropped by OfType.
        var taken = lanes.Where(lane => lane.Spec.Kind == "rtlusb")
            .Select(lane => RtlSdrDongles.Find(dongles, lane.Spec.Host)).OfType<RtlSdrDongle>().ToHashSet();
        return dongles.Where(dongle => !taken.Contains(dongle))
            .Select(dongle => new FoundReceiver("rtlusb", RtlSdrDongles.IdentityOf(dongles, dongle), dongle.Product));
    }

    /// <summary>
    /// For each known kind this returns how many devices are plugged in, whether its driver is
    /// installed, how many libusb devices lack a USB driver, and its driver problem. It also
    /// returns the count of every USB device that failed to start.
    /// </summary>
    private (List<(string Kind, int? Present, bool Installed, int Plugged, LibraryProblem? Problem)> Kinds, int FailedToStart) SurveyKinds() {
        IReadOnlyList<Selrovel.Devices.Usb.UsbDevice>? plugged = null;
        // If the USB listing fails, plugged stays null, so Present is null, Plugged is 0 and
        // FailedToStart is 0.
        try { plugged = _options.UsbDevices?.List(); } catch (Exception exception) { LogUsbListFailed(exception); }
        var kinds = ReceiverFamilies.Kinds.Select(kind => {
            var (installed, problem) = IsDriverInstalled(kind);
            // Example: two airspy devices, one with HasUsbDriver false, give present 2 and, if
            // airspy uses libusb, Plugged 1.
            return (kind, present: plugged?.Count(device => ReceiverFamilies.KindOf(device) == kind), installed,
                plugged is not null && ReceiverFamilies.UsesLibusb(kind) ? plugged.Count(device => ReceiverFamilies.KindOf(device) == kind && device.HasUsbDriver == false) : 0, problem);
        }).ToList();
        return (kinds, plugged?.Count(device => device.FailedToStart) ?? 0);
    }

    // Whether this computer has this kind's driver at all - and why it does not when it has not.
    private (bool Installed, LibraryProblem? Problem) IsDriverInstalled(string kind) {
        try {
            // SDRplay is the only kind here that can report why its driver is unusable.
            if (kind == "sdrplay") {
                var native = _sdrplay ??= _options.Sdrplay ?? new SdrplayNativeLibrary();
                var problem = SdrplayProblem(native);
                return (problem is null, problem);
            }
            // rtlusb reflects the last rtl_tcp listing and stays false until a search with
            // programs has run.
            return (kind switch {
                "rtlusb" => _rtlTcpInstalled,
                "airspy" => (_airspy ??= _options.Airspy ?? new AirspyNativeLibrary()).IsAvailable,
                "airspyhf" => (_airspyHf ??= _options.AirspyHf ?? new AirspyHfNativeLibrary()).IsAvailable,
                "hydrasdr" => (_hydrasdr ??= _options.HydraSdr ?? new HydraSdrNativeLibrary()).IsAvailable,
                "hackrf" => (_hackrf ??= _options.HackRf ?? new HackRfNativeLibrary()).IsAvailable,
                "bladerf" => (_bladerf ??= _options.BladeRf ?? new BladeRfNativeLibrary()).IsAvailable,
                "fobos" => (_fobos ??= _options.Fobos ?? new FobosNativeLibrary()).IsAvailable,
                _ => false, // A name the launcher does not offer - never installed, as far as this machine knows.
            }, null);
        } catch (Exception) { return (false, null); }
    }

    // What kind of trouble with SDRplay's driver this is, and where it was looked for.
    private static LibraryProblem? SdrplayProblem(ISdrplayNative native) {
        var available = native.IsAvailable;
        var lookup = native.Lookup;
        var lookedAt = string.Join('\n', lookup.LookedAt);
        if (!available) {
            var foundAt = lookup.FoundAt;
            // The driver is called not loadable only when it was both found and failed with a load
            // error. Otherwise it is reported as not found.
            return foundAt is not null && lookup.LoadError is { } loadError
                ? new LibraryProblem(LibraryTrouble.NotLoadable, lookedAt, foundAt, loadError)
                : new LibraryProblem(LibraryTrouble.NotFound, lookedAt, null, null);
        }
        // The library loaded, but its service is not running.
        return !native.IsServiceRunning
            ? new LibraryProblem(LibraryTrouble.ServiceNotRunning, lookedAt, lookup.FoundAt, null)
            : null;
    }

    private ReceiverSurvey[] Survey(Lane[] lanes, FoundReceiver[] found) {
        // Found and lane counts match on Kind only, so each surveyed kind gets its own totals.
        lock (_foundGate) return _surveyed.Select(kind => new ReceiverSurvey(kind.Kind, kind.Present, kind.Installed, found.Count(each => each.Kind == kind.Kind), lanes.Count(lane => lane.Spec.Kind == kind.Kind), kind.Plugged, kind.Problem)).ToArray();
    }

    private bool IsFinding() { lock (_foundGate) return _isFinding; }

    // What the Find button needs, in one take - whether a find is running, what has been found,
    // and which of that is not in a receiver yet.
    private (FoundReceiver[] NotAdded, ReceiverSurvey[] Kinds, bool Finding, bool HasLooked) SearchNow(Lane[] lanes) {
        // A single lock gives one consistent snapshot. The survey counts only what is not added
        // yet. Lock re-entry from the nested helpers is allowed by Monitor.
        lock (_foundGate) { var notAdded = FoundNotAdded(lanes); return (notAdded, Survey(lanes, notAdded), _isFinding, _hasLooked); }
    }

    // Whether a search has been made and none is running now.
    internal bool SearchIsOver() => HasLooked() && !IsFinding();

    private bool HasLooked() { lock (_foundGate) return _hasLooked; }

    // What was found and is not in a receiver yet - what there is still to offer.
    private FoundReceiver[] FoundNotAdded(Lane[] lanes) {
        lock (_foundGate) return [.. _found.Where(found => !lanes.Any(lane => found.Kind == lane.Spec.Kind && found.Address == (found.Kind == "rtltcp" ? FormattableString.Invariant($"{lane.Spec.Host}:{lane.Spec.Port}") : lane.Spec.Host)))];
    }

    // A receiver's name as the board shows it, trimmed and cut to forty characters.
    public void SetReceiverLabel(int receiverIndex, string label) {
        Conduct(() => {
            // An index with no lane is ignored.
            if (LaneAt(receiverIndex) is not { } lane) { return; }
            // A null label becomes empty, and "  Roof  " becomes "Roof".
            label = (label ?? string.Empty).Trim();
            lane.SetLabel(label.Length > ReceiverNames.MaxLabelLength ? label[..ReceiverNames.MaxLabelLength] : label);
            PublishState();
        });
    }

    // Switches a receiver's part in the scanning on or off.
    public void SetReceiverEnabled(int receiverIndex, bool enabled) {
        Conduct(() => {
            // An unknown index or an unchanged state does nothing and publishes nothing.
            if (LaneAt(receiverIndex) is not { } lane || lane.IsEnabled == enabled) { return; }
            // The switch happens only while every lane is stopped.
            WithEveryLaneStopped(() => lane.SetEnabled(enabled));
            PublishState();
        });
    }

    /// <summary>
    /// Removes the receiver at this index through Conduct. An index with no lane is ignored.
    /// </summary>
    public void RemoveReceiver(int receiverIndex) {
        Conduct(() => {
            if (LaneAt(receiverIndex) is not { } lane) { return; }
            RemoveLaneNow(lane);
        });
    }
}

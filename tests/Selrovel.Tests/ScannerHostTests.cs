/*
 * Runs ScannerHost on a simulated RF scene: emitters at chosen frequencies and levels, three 12.5
 * kHz NFM PMR446 channels and one receiver at 250 kHz. Real time is off, so RunFor advances the
 * scan by the given simulated span. Commands go through the host's methods, and results are read
 * from the ScannerState.Current snapshot, so every command is followed by RunFor before anything
 * is asserted. Some tests open the same on-disk ChannelStore in a second host to check what
 * survives a restart; others cover the licence, digital calls in Lite, recording, problem reports,
 * failed database writes and fetching the revocation list over HTTP.
 */
using System.Net;
using Microsoft.Data.Sqlite;
using Selrovel.App;
using Selrovel.App.Diagnostics;
using Selrovel.Data;
using Selrovel.Licensing;
using Selrovel.Engine;
using Selrovel.Simulation;
using Selrovel.Ui.Frames;
using Selrovel.Ui.State;

namespace Selrovel.Tests;

/// <summary>ScannerHost through IScannerControl, on simulated receivers clocked by the test.</summary>
public sealed class ScannerHostTests : IDisposable
{
    /// <summary>
    /// Three PMR446 channels 12.5 kHz apart: 446.00625, 446.01875 and 446.03125 MHz.
    /// </summary>
    private const long Pmr1 = 446_006_250, Pmr2 = 446_018_750, Pmr3 = 446_031_250;
    private readonly string _folder = Directory.CreateTempSubdirectory("selrovel-host-").FullName;

    public void Dispose()
    {
        // An IOException while deleting is ignored so cleanup never fails a test; any other
        // exception still surfaces.
        try { Directory.Delete(_folder, true); } catch (IOException) { }
    }

    /// <summary>
    /// The scene holds only the given emitters, and its second argument is -90. Voice detection,
    /// Windows-only paths and transcription are turned off so the scan depends on the scene alone.
    /// </summary>
    private static ScannerHostOptions Options(params Emitter[] emitters) => new()
    {
        Scene = new RfScene(emitters, -90),
        Channels = [new ScanChannel(Pmr1, 12_500, Modulation.Nfm, "PMR446"),
                    new ScanChannel(Pmr2, 12_500, Modulation.Nfm, "PMR446"),
                    new ScanChannel(Pmr3, 12_500, Modulation.Nfm, "PMR446")],
        ReceiverCount = 1,
        SampleRateHz = 250_000,
        RealTime = false,
        VoiceDetection = false,
        OnWindows = false,
        TranscriptionModels = [],
        Audio = null!, // no sound card: the mixer is read by nobody
    };

    /// <summary>
    /// Creates the state, uses a new hub unless one is given, then starts the host and runs it for
    /// one simulated second so the scan is under way before the test acts.
    /// </summary>
    private static (ScannerHost Host, ScannerState State) Start(ScannerHostOptions options, ChannelStore? store = null,
        ScanFrameHub? hub = null)
    {
        var state = new ScannerState();
        var host = new ScannerHost(options, state, hub ?? new ScanFrameHub(), store);
        host.Start();
        host.RunFor(TimeSpan.FromSeconds(1));
        return (host, state);
    }

    [Fact]
    public void A_voice_opens_on_the_channel_that_transmits_and_the_chart_is_sent_its_frames()
    {
        // The subscription is made before the host starts, so the chart reader also receives the
        // first messages sent.
        var hub = new ScanFrameHub();
        using var chart = hub.Subscribe();
        var (host, state) = Start(Options(new NfmEmitter(Pmr2, -30, 2_500, 1_000)), hub: hub);
        using (host)
        {
            host.RunFor(TimeSpan.FromSeconds(2));
            Assert.True(state.Current.IsScanning);
            Assert.Contains(state.Current.Vfos, vfo => vfo.FrequencyHz == Pmr2);
            Assert.DoesNotContain(state.Current.Vfos, vfo => vfo.FrequencyHz == Pmr1);

            var kinds = new HashSet<byte>();
            // The first message must be the text layout. Every binary message after it carries its
            // frame type in the first byte, and those bytes are collected.
            Assert.True(chart.TryRead(out var layout) && layout.IsText);
            while (chart.TryRead(out var message)) if (!message.IsText) kinds.Add(message.Payload.Span[0]);
            // Other frame types may appear too; only measurement and envelope frames are required.
            Assert.Superset(new HashSet<byte> { ScanFrameEncoder.MeasurementType, ScanFrameEncoder.EnvelopeType }, kinds);
        }
    }

    [Fact]
    public void A_locked_channel_is_not_opened_a_muted_one_opens_muted_and_a_steady_carrier_is_set_aside_until_let_in()
    {
        // Voices on Pmr1 and Pmr2 and a steady carrier on Pmr3, one for each of the three
        // behaviours checked.
        var (host, state) = Start(Options(new NfmEmitter(Pmr1, -30, 2_500, 1_000),
            new NfmEmitter(Pmr2, -30, 2_500, 1_000), new CarrierEmitter(Pmr3, -30)));
        using (host)
        {
            host.SetLocked(Pmr1, true);
            host.SetMuted(Pmr2, true);
            // Twelve seconds gives the steady carrier time to be set aside, while the locked
            // channel never gets a VFO and the muted one gets a muted VFO.
            host.RunFor(TimeSpan.FromSeconds(12));
            Assert.Equal([Pmr1], state.Current.LockedFrequencies);
            Assert.DoesNotContain(state.Current.Vfos, vfo => vfo.FrequencyHz == Pmr1);
            Assert.Contains(state.Current.Vfos, vfo => vfo.FrequencyHz == Pmr2 && vfo.IsMuted);
            Assert.Contains(state.Current.SetAside, aside => aside.FrequencyHz == Pmr3);

            // LetIn takes Pmr3 off the set-aside list within half a second.
            host.LetIn(Pmr3);
            host.RunFor(TimeSpan.FromSeconds(0.5));
            Assert.DoesNotContain(state.Current.SetAside, aside => aside.FrequencyHz == Pmr3);
        }
    }

    [Fact]
    public void A_channel_let_in_stays_let_in_when_a_comb_of_carriers_falls_on_it()
    {
        // Five channels 100 kHz apart, with carriers on only the first four. The fifth is let in
        // before scanning, and after 20 s at least one channel is set aside with the reason "comb"
        // while the fifth is still not set aside.
        long[] comb = [446_000_000, 446_100_000, 446_200_000, 446_300_000, 446_400_000];
        var options = Options(comb[..4].Select(hz => (Emitter)new CarrierEmitter(hz, -30)).ToArray()) with
            { Channels = [.. comb.Select(hz => new ScanChannel(hz, 12_500, Modulation.Nfm, "Comb"))] };
        var (host, state) = Start(options);
        using (host)
        {
            host.LetIn(comb[4]);
            host.RunFor(TimeSpan.FromSeconds(20));
            Assert.Contains(state.Current.SetAside, aside => aside.Reason == "comb");
            Assert.DoesNotContain(state.Current.SetAside, aside => aside.FrequencyHz == comb[4]);
        }
    }

    [Fact]
    public void A_channel_muted_with_no_receiver_shows_as_muted()
    {
        // With no receiver nothing is ever opened, yet the mute still appears in MutedFrequencies.
        var (host, state) = Start(Options() with { ReceiverCount = 0 });
        using (host)
        {
            host.SetMuted(Pmr2, true);
            host.RunFor(TimeSpan.FromSeconds(0.1));
            Assert.Equal([Pmr2], state.Current.MutedFrequencies);
        }
    }

    [Fact]
    public void A_named_channel_is_kept_in_the_store_and_read_back_after_a_restart()
    {
        // The same file is opened by two hosts in turn; the first host and store are disposed
        // before the second opens it.
        var path = Path.Combine(_folder, "selrovel.db");
        using (var store = ChannelStore.Open(path))
        {
            var (host, _) = Start(Options(), store);
            using (host)
            {
                host.SaveChannel(Pmr2, "Base camp");
                host.RunFor(TimeSpan.FromSeconds(0.2));
            }
        }

        using (var store = ChannelStore.Open(path))
        {
            var (host, state) = Start(Options(), store);
            using (host)
            {
                // Only a name was given, yet the saved channel takes its 12.5 kHz bandwidth and
                // NFM from the scan channel and is marked as scanned.
                var saved = Assert.Single(state.Current.SavedChannels);
                Assert.Equal((Pmr2, "Base camp", 12_500, "NFM"), (saved.FrequencyHz, saved.Name, saved.BandwidthHz, saved.Modulation));
                Assert.True(saved.IsScanned);
            }
        }
    }

    [Fact]
    public void A_channel_list_is_imported_with_its_lines_left_out_told_by_number_and_reason_until_dismissed()
    {
        var (host, state) = Start(Options());
        using (host)
        {
            host.SaveChannel(Pmr1, "Old name");
            host.RunFor(TimeSpan.FromSeconds(0.2));
            host.ImportChannels("frequency_hz,name,bandwidth_hz,modulation,tags\n" +
                $"{Pmr1},Base camp,12500,NFM\n{Pmr2},Too few,12500\n{Pmr3},Too wide,300000,NFM\n446043750,Hill,12500,NFM,walk\n");
            host.RunFor(TimeSpan.FromSeconds(0.2));

            var imported = state.Current.ChannelImport;
            Assert.Equal((1, 1), (imported.Added, imported.Replaced));
            Assert.Equal([(3, "Channels_Import_Columns"), (4, "Channel_Error_Bandwidth")],
                imported.Skipped.Select(skip => (skip.Line, skip.Problem)));
            // Each reason is one the page has words for.
            var text = UiTexts.Plain();
            // Each skip reason is a text key, and each must exist among the page's strings.
            Assert.All(imported.Skipped, skip => Assert.False(text[skip.Problem].ResourceNotFound, skip.Problem));
            Assert.Contains(state.Current.SavedChannels, saved => saved is { FrequencyHz: Pmr1, Name: "Base camp" });

            // The import result stays in the state until it is dismissed.
            host.DismissChannelImport();
            host.RunFor(TimeSpan.FromSeconds(0.2));
            Assert.Null(state.Current.ChannelImport);
        }
    }

    [Fact]
    public void An_sdr_sharp_list_stores_only_what_can_be_scanned_and_a_channel_out_of_reach_stops_neither_scan_nor_start()
    {
        const long Hill = 446_043_750;
        var path = Path.Combine(_folder, "selrovel.db");
        using (var store = ChannelStore.Open(path))
        {
            // Saved when a receiver that reached it was there.
            store.SaveAll([new StoredChannel(2_400_000_000, "Far", 12_500, Modulation.Nfm, [])]);
            // A 2.4 GHz channel is already in the store before the host starts; the host must
            // still start and scan.
            var (host, state) = Start(Options(new NfmEmitter(Hill, -30, 2_500, 1_000)), store);
            using (host)
            {
                // A memory list in SDR# XML form. The first entry has no filter bandwidth and the
                // second lies at 9,999,968,750 Hz, so both are skipped in entry order as bandwidth
                // and tunable problems; only Hill is added.
                host.ImportChannels("<ArrayOfMemoryEntry>" +
                    "<MemoryEntry><Name>No width</Name><Frequency>145825000</Frequency><DetectorType>NFM</DetectorType></MemoryEntry>" +
                    "<MemoryEntry><Name>Too high</Name><Frequency>9999968750</Frequency><DetectorType>NFM</DetectorType><FilterBandwidth>12500</FilterBandwidth></MemoryEntry>" +
                    $"<MemoryEntry><Name>Hill</Name><Frequency>{Hill}</Frequency><DetectorType>NFM</DetectorType><FilterBandwidth>12500</FilterBandwidth></MemoryEntry>" +
                    "</ArrayOfMemoryEntry>");
                host.RunFor(TimeSpan.FromSeconds(2));

                Assert.Equal(1, state.Current.ChannelImport!.Added);
                Assert.Equal(["Channel_Error_Bandwidth", "Channel_Error_Tunable"], state.Current.ChannelImport.Skipped.Select(skip => skip.Problem));
                Assert.True(state.Current.IsScanning);
                Assert.DoesNotContain(state.Current.Receivers, receiver => receiver.HasFailed);
                Assert.Contains(state.Current.Vfos, vfo => vfo.FrequencyHz == Hill);
            }
        }

        using (var store = ChannelStore.Open(path))
        {
            var (host, state) = Start(Options(), store);
            using (host)
                Assert.Equal([Hill, 2_400_000_000], state.Current.SavedChannels.Select(saved => saved.FrequencyHz).Order());
        }
    }

    [Fact]
    public void A_range_of_ones_own_is_scanned_and_an_exclusion_keeps_its_channels_out()
    {
        const long Own = 446_150_000;
        var (host, state) = Start(Options(new NfmEmitter(Own, -30, 2_500, 1_000), new NfmEmitter(Pmr1, -30, 2_500, 1_000)));
        using (host)
        {
            // From 25 kHz below to 25 kHz above Own at a 12.5 kHz step, with both ends included,
            // this makes 5 channels: 50,000 / 12,500 + 1.
            host.SaveRange("Mine", new RangeView(Own - 25_000, Own + 25_000, 12_500, 12_500, "NFM"));
            host.SaveChannel(Pmr1, "Gate");
            // A 10 kHz exclusion centred on the saved Pmr1 channel: the channel counts as not
            // scanned and gets no VFO, though its emitter transmits.
            host.AddExclusion(Pmr1 - 5_000, Pmr1 + 5_000);
            host.RunFor(TimeSpan.FromSeconds(2));

            var mine = Assert.Single(state.Current.Bands, band => band.Name == "Mine");
            Assert.Equal((5, true), (mine.ChannelCount, mine.Range is not null));
            // The exclusion counts the saved channel inside it.
            Assert.Equal([new ExclusionView(Pmr1 - 5_000, Pmr1 + 5_000) { ChannelCount = 1 }], state.Current.Exclusions);
            Assert.Equal(1, state.Current.Metrics.NotScannedCount);
            Assert.Contains(state.Current.Vfos, vfo => vfo.FrequencyHz == Own);
            Assert.DoesNotContain(state.Current.Vfos, vfo => vfo.FrequencyHz == Pmr1);
        }
    }

    [Fact]
    public void A_shortwave_channel_no_receiver_reaches_is_left_out_and_the_receiver_keeps_scanning()
    {
        var options = Options(new NfmEmitter(Pmr1, -30, 2_500, 1_000));
        // Adds a 1.84 MHz CW channel 500 Hz wide. The channel count stays at 3 because it is left
        // out, and no receiver is marked as failed.
        options = options with { Channels = [.. options.Channels!, new ScanChannel(1_840_000, 500, Modulation.Cw, "160 m")] };
        var (host, state) = Start(options);
        using (host)
        {
            host.RunFor(TimeSpan.FromSeconds(1));

            Assert.DoesNotContain(state.Current.Receivers, receiver => receiver.HasFailed);
            Assert.Equal(3, state.Current.Metrics.ChannelCount);
            Assert.Contains(state.Current.Vfos, vfo => vfo.FrequencyHz == Pmr1);
        }
    }

    [Fact]
    public void A_profile_saved_with_a_band_off_turns_it_off_again_when_applied()
    {
        var (host, state) = Start(Options(new NfmEmitter(Pmr2, -30, 2_500, 1_000)));
        using (host)
        {
            // The profile keeps the band's off state even though the band is switched back on and
            // opens a VFO before the profile is applied.
            host.SetBandEnabled("PMR446", false);
            host.SaveProfile("Quiet");
            host.SetBandEnabled("PMR446", true);
            host.RunFor(TimeSpan.FromSeconds(1));
            Assert.Contains(state.Current.Vfos, vfo => vfo.FrequencyHz == Pmr2);

            host.ApplyProfile("Quiet");
            host.RunFor(TimeSpan.FromSeconds(1));
            Assert.False(Assert.Single(state.Current.Bands).IsEnabled);
            Assert.Empty(state.Current.Vfos);
        }
    }

    [Fact]
    public void A_licence_text_that_does_not_verify_is_refused_and_the_edition_stays_lite()
    {
        // An in-memory store, so the test can check that a refused licence is never saved.
        var store = ChannelStore.OpenInMemory();
        var (host, state) = Start(Options(), store);
        using (host)
        using (store)
        {
            // A token whose signature does not verify is reported with the Changed problem key,
            // and the edition stays Lite without several receivers.
            host.EnterLicence("eyJhbGciOiJFUzI1NiJ9.eyJmb3JtYXQiOjEsImlkIjoiMSJ9.AAAA");
            host.RunFor(TimeSpan.FromSeconds(0.1));
            Assert.Equal(Licensing.Edition.Lite, host.Edition);
            Assert.False(host.Allows(Licensing.Feature.SeveralReceivers));
            Assert.Equal("Licence_Problem_Changed", state.Current.Licence.EntryProblem);
            Assert.Null(store.GetSetting("licence"));
        }
    }

    [Fact]
    public void In_lite_a_digital_call_is_heard_but_neither_decoded_nor_logged_as_a_call()
    {
        // A DMR voice transmission sent as four-level FSK on Pmr2 that repeats every 60 s. In Lite
        // the channel opens and is heard, but the VFO, the recent list and the activity log show
        // no protocol, call, talkgroup or radio, and the digital list stays empty.
        var lc = Selrovel.Simulation.Digital.DmrFrames.VoiceLc(true, 9, 2_620_001);
        var store = ChannelStore.OpenInMemory();
        var (host, state) = Start(Options(new FourLevelFskEmitter(Pmr2, -30, 4_800, 1_944,
            Selrovel.Simulation.Digital.DmrFrames.Transmission(lc, 6)) { Schedule = [new(0, 2)], RepeatSeconds = 60 }), store);
        using (host)
        using (store)
        {
            // The VFO has already opened during the one second that Start runs.
            var vfo = Assert.Single(state.Current.Vfos, vfo => vfo.FrequencyHz == Pmr2);
            Assert.Equal((null, null), (vfo.Protocol, vfo.Call));
            host.RunFor(TimeSpan.FromSeconds(4));

            var heard = Assert.Single(state.Current.Recent, recent => recent.FrequencyHz == Pmr2);
            Assert.Equal((null, null, null, null), (heard.Protocol, heard.Call, heard.Talkgroup, heard.Radio));
            Assert.Empty(state.Current.Digital);
            var logged = Assert.Single(store.GetActivity(10), entry => entry.FrequencyHz == Pmr2);
            Assert.Equal((null, null, null), (logged.Protocol, logged.Talkgroup, logged.Radio));
        }
    }

    [Fact]
    public void With_recording_set_up_a_transmission_is_recorded_into_the_folder()
    {
        var folder = Path.Combine(_folder, "recordings");
        var (host, state) = Start(Options(new NfmEmitter(Pmr2, -30, 2_500, 1_000) { Schedule = [new(1, 3)] })
            with { RecordingsFolder = folder });
        using (host)
        {
            // Recording is set up with the folder and then turned on; after 5 s the recent entry
            // for Pmr2 is marked as recorded and at least one file exists somewhere below the
            // folder.
            host.SetUpRecording(new RecordingSettingsView(folder, 100, true));
            host.SetRecording(true);
            host.RunFor(TimeSpan.FromSeconds(5));

            Assert.True(state.Current.IsRecording);
            Assert.Contains(state.Current.Recent, heard => heard.FrequencyHz == Pmr2 && heard.HasRecording);
            Assert.NotEmpty(Directory.EnumerateFiles(folder, "*", SearchOption.AllDirectories));
        }
    }

    [Fact]
    public void A_problem_report_is_saved_and_offered_again_at_the_next_start_until_dismissed()
    {
        // All three starts share one reports folder, which is what carries a report from one host
        // to the next.
        var options = Options() with { Reports = new ProblemReports(Path.Combine(_folder, "reports")) };
        var (host, state) = Start(options);
        ReportView report;
        using (host)
        {
            host.StartReport();
            host.RunFor(TimeSpan.FromSeconds(0.1));
            report = state.Current.Report;
            Assert.Equal(ProblemReportKind.Manual, report.Kind);
            // A manual report is written to disk at once, with the same text as in the state.
            Assert.Equal(report.Text, File.ReadAllText(report.Path));
        }

        (host, state) = Start(options);
        using (host)
        {
            Assert.Equal(report.Id, state.Current.Report?.Id);
            host.DismissReport();
            host.RunFor(TimeSpan.FromSeconds(0.1));
            Assert.Null(state.Current.Report);
        }

        (host, state) = Start(options);
        using (host) Assert.Null(state.Current.Report);
    }

    [Fact]
    public async Task A_write_the_database_refuses_is_dropped_and_the_memory_goes_on_writing_what_follows()
    {
        using var store = ChannelStore.OpenInMemory();
        using var memory = new ScannerMemory(store);
        // RunContinuationsAsynchronously keeps the awaiting test from continuing on the memory's
        // worker thread when SetResult is called.
        var after = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        memory.StartWorker();
        // The first job throws the SqliteException that a failing disk gives (code 10). The second
        // job must still run within 5 s, which shows the worker keeps going after a refused write.
        memory.Do(_ => throw new SqliteException("disk I/O error", 10));
        memory.Do(_ => after.SetResult());
        await after.Task.WaitAsync(TimeSpan.FromSeconds(5));
    }

    [Fact]
    public async Task The_revocation_list_is_fetched_from_its_source_kept_and_the_day_marked()
    {
        // A local HttpListener on a free port answers the first request it gets, whatever its
        // path, with a written list holding one hash.
        var port = DevicesTests.FreePort();
        using var server = new HttpListener();
        server.Prefixes.Add($"http://127.0.0.1:{port}/");
        server.Start();
        var list = RevokedLicences.Write([RevokedLicences.Hash("L-1")]);
        var answered = Task.Run(async () =>
        {
            var context = await server.GetContextAsync();
            await context.Response.OutputStream.WriteAsync(System.Text.Encoding.UTF8.GetBytes(list));
            context.Response.Close();
        });

        using var store = ChannelStore.OpenInMemory();
        // The licence text is not a licence, so the edition stays Lite whatever the list holds.
        var options = Options() with { Licence = "not.a.licence", RevokedLicencesSource = $"http://127.0.0.1:{port}/revoked" };
        using var host = new ScannerHost(options, new ScannerState(), new ScanFrameHub(), store);
        await host.StartAsync(CancellationToken.None);
        await answered.WaitAsync(TimeSpan.FromSeconds(10));
        // The test waits for the server to answer and then for the host's revocation check before
        // stopping, so the store is read only after the check has finished.
        await host.RevocationCheck.WaitAsync(TimeSpan.FromSeconds(10));
        await host.StopAsync(CancellationToken.None);

        // The list is stored exactly as served, and the check day is stored as today's UTC date in
        // yyyy-MM-dd form.
        Assert.Equal(list, store.GetSetting("revokedLicences"));
        Assert.Equal(DateTime.UtcNow.ToString("yyyy-MM-dd"), store.GetSetting("revokedCheckedOn"));
        Assert.Equal(Edition.Lite, host.Edition);
    }
}

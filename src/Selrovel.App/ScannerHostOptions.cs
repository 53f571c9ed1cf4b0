using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using Selrovel.App.Diagnostics;
using Selrovel.App.Updates;
using Selrovel.Audio;
using Selrovel.Devices.Airspy;
using Selrovel.Devices.AirspyHf;
using Selrovel.Devices.BladeRf;
using Selrovel.Devices.Fobos;
using Selrovel.Devices.HackRf;
using Selrovel.Devices.RtlSdr;
using Selrovel.Devices.Sdrplay;
using Selrovel.Devices.Usb;
using Selrovel.Dsp;
using Selrovel.Engine;
using Selrovel.Licensing;
using Selrovel.Simulation;
using Selrovel.Transcription;

namespace Selrovel.App;

/// <summary>What picks the receiver, the scene, the librarian, and where the saved files live.</summary>
public sealed record ScannerHostOptions
{
    /// <summary>
    /// The rate a plugged-in receiver is asked to run at unless SampleRateHz is set, in samples per
    /// second. With complex IQ samples, 2_400_000 covers a window of about 2.4 MHz centred on the
    /// tuned frequency, so channels up to about 1.2 MHz either side can be heard without retuning.
    /// This is only a request: a device that cannot refuse may settle on another rate, and the scan
    /// then follows the rate the receiver reports. Recordings in IqFiles ignore this value and play
    /// at the rate stored in the file. As a const, the value is compiled into every assembly that
    /// reads it, so changing it needs those assemblies rebuilt as well.
    /// </summary>
    public const int DefaultSampleRateHz = 2_400_000;

    /// <summary>The scene a simulated receiver plays; null when the host is plugged in.</summary>
    public RfScene? Scene { get; init; } = DemoScene.Scene;

    /// <summary>The channels the scan walks on a simulated receiver.</summary>
    public IReadOnlyList<ScanChannel>? Channels { get; init; }

    /// <summary>The region whose channels the scan walks on a real receiver; null for the recorded choice.</summary>
    public string? Region { get; init; }

    /// <summary>The channels the scan walks: the plugged-in region's, or the simulator's.</summary>
    public IReadOnlyList<ScanChannel> EffectiveChannels => Channels
        ?? (RtlTcp.Count > 0 || IqFiles.Count > 0
            ? (Regions.Find(Region) ?? Regions.Default).Channels
            : DemoScene.ChannelsFor(Regions.Find(Region) ?? Regions.Default, false));

    /// <summary>rtl_tcp endpoints to scan; one receiver is opened per endpoint.</summary>
    public IReadOnlyList<RtlTcpEndpoint> RtlTcp { get; init; } = Array.Empty<RtlTcpEndpoint>();

    /// <summary>Saved recordings to play back as receivers, one per file; the file's own contents say
    /// how it is to be heard, not the options above (it was recorded somewhere else, at its own rate).</summary>
    public IReadOnlyList<string> IqFiles { get; init; } = Array.Empty<string>();

    /// <summary>Runs the program manager launches.</summary>
    public IProgramRunner Programs { get; init; }

    /// <summary>The receivers the computer reports finding.</summary>
    public IUsbDevices UsbDevices { get; init; }

    /// <summary>The ports on the computer to ask of a running rtl_tcp, in the order to ask.</summary>
    public IReadOnlyList<int> RtlTcpSearchPorts { get; init; } = [.. Enumerable.Range(1234, 10)];

    /// <summary>The Airspy's native library; null to scan the computer for it.</summary>
    public IAirspyNative? Airspy { get; init; }

    /// <summary>The HackRF's native library; null to scan the computer for it.</summary>
    public IHackRfNative? HackRf { get; init; }

    /// <summary>The bladeRF's native library; null to scan the computer for it.</summary>
    public IBladeRfNative? BladeRf { get; init; }

    /// <summary>The Fobos's native library; null to scan the computer for it.</summary>
    public IFobosNative? Fobos { get; init; }

    /// <summary>The SDRplay's native library; null to scan the computer for it.</summary>
    public ISdrplayNative? Sdrplay { get; init; }

    /// <summary>How to tune and filter the SDRplay; tuning is in hertz.</summary>
    public SdrplayOptions SdrplayOptions { get; init; } = new();

    /// <summary>The AirspyHF's native library; null to scan the computer for it.</summary>
    public IAirspyHfNative? AirspyHf { get; init; }

    /// <summary>The HydraSDR's native library; null to scan the computer for it.</summary>
    public IAirspyNative? HydraSdr { get; init; }

    /// <summary>The rate a plugged-in receiver is asked to run at, in samples per second; a device that cannot say no leaves this and the scan follows the receiver where it leaves it.</summary>
    public int SampleRateHz { get; init; } = DefaultSampleRateHz;

    /// <summary>What to hunt receiver cards for: from the computer when the host is plugged in, from the recordings when it is not.</summary>
    public ReceiverPersonality Personality { get; init; } = ReceiverPersonality.RtlSdr;

    /// <summary>How many receivers a simulator plays at once; the recorded choice overrules it.</summary>
    public int ReceiverCount { get; init; } = 2;

    /// <summary>How many voices are open at once, how long they are read, where they rest, which silences are
    /// skipped instead of read, and how long a voice is given before it gives up and stops.</summary>
    public ScannerSettings Settings { get; init; } = new()
    {
        MaxVfos = 3,
        Hysteresis = TimeSpan.FromSeconds(0.5),
        SidebandHysteresis = TimeSpan.FromSeconds(1.2),
        CloseBelowDb = 3,
        OpenAfter = TimeSpan.FromMilliseconds(100),
        // A carrier that holds still is ambient (a local line tone), not a transmission: skipped, not read.
        SteadyCarrierSkipAfter = TimeSpan.FromSeconds(5),
        NoSpeechSkipAfter = TimeSpan.FromSeconds(8),
        BriefOpeningsToSetAside = 5,
    };

    /// <summary>Where scans are recorded.</summary>
    public string? RecordingsFolder { get; init; }

    /// <summary>Where the settings and the bookmarks library live; default = <see cref="RecordingsFolder"/>.</summary>
    public string? DataFolder { get; init; }

    /// <summary>Where the application's log is written; null wants none, which in production means nowhere.</summary>
    public string? LogsFolder { get; init; }

    /// <summary>Where a transcriber's downloaded models are kept; default = the data folder's models.</summary>
    public string? ModelsFolder { get; init; }

    /// <summary>The model catalogue the settings screen offers; default is the shipping catalogue, tests
    /// that must not download pass their own (a temporary file) or leave it empty.</summary>
    public IReadOnlyList<WhisperModel> TranscriptionModels { get; init; } = WhisperModels.All;

    /// <summary>The connection models are downloaded over; null is the platform's own, the only one outside
    /// tests (which hand over a canned one and never touch the network).</summary>
    public HttpClient? ModelConnection { get; init; }

    /// <summary>Where finished problem reports live before being sent.</summary>
    public ProblemReports Reports { get; init; }

    /// <summary>How a finished problem report is sent; the network one in production, a canned one in tests.</summary>
    public IProblemReportSender ReportSender { get; init; }

    /// <summary>The most recent log lines, newest last.</summary>
    public Func<int, IReadOnlyList<string>> LogLines { get; init; }

    /// <summary>Problems recorded today.</summary>
    public Func<int> ErrorsToday { get; init; }

    /// <summary>Whether an entered licence covers today; the window reads it on screen.</summary>
    public Func<bool> InWindow { get; init; }

    /// <summary>How a release is found and fetched; the network one in production, a canned one in tests.</summary>
    public IAppUpdates Updates { get; init; }

    /// <summary>Shuts the application down; the quit button uses it, tests must not.</summary>
    public Action StopApp { get; init; }

    /// <summary>Opens a folder in the file explorer; the applications folder's and Logs' shortcuts use it.</summary>
    public Action<string> OpenFolder { get; init; }

    /// <summary>Opens a link in the browser; the about page and its website button use it.</summary>
    public Action<string> OpenLink { get; init; }

    /// <summary>The keys a licence may be signed with; the published set in production, an invented one in
    /// tests (which must not trust the real one).</summary>
    public IReadOnlyList<LicencePublicKey> LicenceKeys { get; init; } = Licensing.ProductKeys.Public;

    /// <summary>The licence already entered when the application starts, or nothing.</summary>
    public string? Licence { get; init; }

    /// <summary>The application's own version, spelled the way the website spells it; shown on the about page.</summary>
    public string? Version { get; init; }

    /// <summary>The product's website, without a trailing slash; the about page's button goes here.</summary>
    public string Website { get; init; } = "https://radioscanner.example";

    /// <summary>Where the list of withdrawn licences is read from; nothing, the default, makes none; in
    /// production it is the same gist the website keeps, a copy of files that live in the repository.</summary>
    public string? RevokedLicencesSource { get; init; }

    /// <summary>The connection the list is read over; null is the host's own, the only one outside tests.</summary>
    public HttpClient? RevocationConnection { get; init; }

    /// <summary>Is the Microsoft runtime a Windows program expects to find missing; a receiver library
    /// stolen from SDR# is such a program. Absent means it is present, so a check without a way to ask
    /// says nothing. Only the Windows build installs that runtime, so only it is asked there.</summary>
    public Func<bool>? VisualCppRuntimeMissing { get; init; }

    /// <summary>Asks for a file to adopt, filtered to what it is named and ends in; returns where it is, or
    /// nothing when the request is dropped. Null is the platform's file dialog, the only one outside tests.</summary>
    public Func<string, string>? ChooseProgram { get; init; }

    /// <summary>The operating system the backend runs under; null is the platform's own answer, which is the
    /// only case outside tests, which ask on the host's behalf and can name any.</summary>
    public bool? OnWindows { get; init; }

    /// <summary>Where adopted drivers are kept; where they are looked for and where a receiver's own program
    /// is put. Null is beside the application, which is the only add-on folder a given installation has.</summary>
    public string? ProgramsFolder { get; init; }

    /// <summary>A folder already on the computer holding receiver libraries; the recordings keep a
    /// librarian on receiver kinds not listed simply by being named for one, so a new receiver's library is
    /// the only thing this program has to be told where to read. Null is beside the application.</summary>
    public string? LibrariesFolder { get; init; }

    /// <summary>Folders holding an SDR# installation to steal receiver reading from; null asks, which is the
    /// only case outside tests, which never touch the computer's programs folder.</summary>
    public IReadOnlyList<string>? SdrSharpRoots { get; init; }

    /// <summary>The connection a driver's release is read and fetched over; null is the host's own, which is
    /// the only case outside tests, which reach the site without the network or its programs elsewhere.</summary>
    public HttpClient? ProgramConnection { get; init; }

    /// <summary>The newest rtl_tcp for each platform: adopted on a computer that has none, or whose copy this
    /// list says is the old one broken against a newer Windows.</summary>
    public RtlTcpRelease RtlTcpRelease { get; init; } = RtlTcpRelease.Known;

    /// <summary>Makes a voice's words; null is the real speech recogniser, which a host can use instead (an
    /// installation where the noisy detector picks up hardware interference, or none at all).</summary>
    public Func<string, ITranscriber>? Transcriber { get; init; }

    /// <summary>How many openings are waiting on their words before new ones are turned away (see
    /// <see cref="TranscriptionSettings.MaxWaiting"/>): the live recogniser's remote host, unlike a recorder,
    /// cannot be relied to keep up on its own.</summary>
    public int TranscriptionMaxWaiting { get; init; } = 20;

    /// <summary>Whether an opening's tape waits until its words are done; see <see cref="TranscriptionSettings.WaitsToBeFlushed"/>.</summary>
    public bool TranscriptionWaitsToBeFlushed { get; init; }

    /// <summary>What the saved channels are called; see <see cref="ScanBook.BandName"/>.</summary>
    public string SavedChannelsBandName { get; init; } = "Saved channels";

    /// <summary>How an overloaded receiver is blanked out rather than believed (see <see cref="Overload"/>).</summary>
    public OverloadProtectionSettings OverloadProtection { get; init; } = new();

    /// <summary>Whether the recogniser listens with its own exit from a voice and its own wait from one
    /// saying nothing, instead of from the menu's settings; see
    /// <see cref="TranscriptionSettings.RightSettingsAreEnough"/>.</summary>
    public bool RealTime { get; init; } = true;

    /// <summary>Whether listening is also judged from how the sound changed over time (see
    /// <see cref="VoiceActivityDetector"/>): one received from the air, where a crackle on the line is louder
    /// than the voice on it; the others' voices here are simulated and a real detector hears nothing of theirs.</summary>
    public bool VoiceDetection { get; init; } = true;

    /// <summary>Whether the recogniser reports words every second instead of every few seconds; on for a
    /// host that shows them (the replay's own ticker), off where they are only read by the voice list and a
    /// problem report: answering every one second is four and a half times the requests of every five
    /// seconds, and a remote host with one account can be refused requests for being too many.</summary>
    public bool ReportEverySecond { get; init; }

    /// <summary>The hearing a detector is held to (see <see cref="VoiceActivityDetector"/>). Null is the one the
    /// application was shipped judged to tell words from a crackle: this option exists to apply that judgment,
    /// not to second-guess it, so a test reaches for something else to put through its paces rather than
    /// changing it.</summary>
    public Func<IVoiceActivityDetector>? VoiceDetector { get; init; }

    /// <summary>Faults planted between blocks: one receiver closing early, with the reason it reports.</summary>
    public IReadOnlyList<ReceiverFault> Faults { get; init; } = Array.Empty<ReceiverFault>();

    /// <summary>Which receiver's windows the first fault corrupts; a simulator gives each of several receivers
    /// its own windows, and without a way to choose one a copied fault closed every one of them — wanted only
    /// for the first, which is all the faults that need it. The recorded choice overrules it.</summary>
    public int FaultedReceiver { get; init; }

    /// <summary>Sleeps off the pause time-shifting leaves between sweeps of a block; a test passes one that
    /// records instead, so it neither waits nor runs before a second has reached the stream.</summary>
    public Action<TimeSpan> FaultWait { get; init; }

    /// <summary>How the demodulated audio is heard; the platform's own speaker by default, a test passes one that
    /// records instead, and nobody enables the tap that gives a receiver a real time to keep: a host has no speaker.</summary>
    public AudioOutputOptions Audio { get; init; } = new();

    /// <summary>Opens the speaker for a scan; a test passes one that records instead, so it neither waits on nor
    /// needs a real speaker.</summary>
    internal Func<IAudioSource, AudioOutputOptions, IAudioOutput>? OpenAudioOutput { get; init; }

    /// <summary>What to name each device the speaker monitors; null is the platform's own, only in a test, which
    /// has no speaker to ask.</summary>
    internal IReadOnlyList<string>? AudioDeviceNames { get; init; }

    /// <summary>Hears the radio one receiver sends unchanged, as nothing scans it: one letter of the receiving,
    /// in its own added column beside its signal level, repeated for as long as its words say. Null is a report
    /// without one; the replay app is the only front end asked for it, and only there is it always on, where the
    /// whole screen is a single receiver's and the spot is never another's.</summary>
    public string? RawSoundDevice { get; init; }
}

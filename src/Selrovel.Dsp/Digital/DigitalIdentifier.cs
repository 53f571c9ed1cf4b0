using Selrovel.Dsp.Digital.DStar;
using Selrovel.Dsp.Digital.Dmr;
using Selrovel.Dsp.Digital.Dpmr;
using Selrovel.Dsp.Digital.M17;
using Selrovel.Dsp.Digital.Nxdn;
using Selrovel.Dsp.Digital.P25;
using Selrovel.Dsp.Digital.Tetra;

namespace Selrovel.Dsp.Digital;

/// <summary>
/// Tells from a narrow-FM channel's discriminator output which digital mode, if any, is on it, and decodes
/// what that mode says.
/// <para>
/// The output is read at every symbol rate the modes send at: four-level FSK at 4800 symbols a second (DMR,
/// P25, NXDN 9600, M17, and D-STAR's GMSK bits) and at 2400 (NXDN 4800, dPMR), and TETRA's π/4-DQPSK at
/// 18000 through <see cref="TetraSymbols"/>. Each rate has its own <see cref="SyncDetector"/>, which is
/// handed every symbol, and then so is every decoder of the modes sent at that rate: the decoders count
/// symbols in step with the detector and begin a frame where it reports one of their syncs.
/// </para>
/// </summary>
public sealed class DigitalIdentifier
{
    private readonly Lane[] _lanes;
    private readonly Lane? _slow;
    private readonly int _blockLength;
    private readonly NxdnDecoder _nxdnFast = new("NXDN 9600 FSW"), _nxdnSlow = new("NXDN 4800 FSW");

    /// <param name="channelRate">The discriminator output's sample rate.</param>
    /// <param name="blockLength">The most samples one <see cref="Process"/> call is handed at once.</param>
    public DigitalIdentifier(double channelRate, int blockLength)
    {
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(blockLength);
        _blockLength = blockLength;
        // Each rate needs two samples a symbol; a channel too narrow for it carries none of its modes.
        var lanes = new List<Lane>();
        if (channelRate >= 2.0 * 4800)
        {
            lanes.Add(new(new FourLevelFskSymbols(channelRate, 4800), channelRate, blockLength,
                Dmr.Add, P25.Add, _nxdnFast.Add, M17.Add, DStar.Add));
        }

        if (channelRate >= 2.0 * 2400)
        {
            _slow = new(new FourLevelFskSymbols(channelRate, 2400), channelRate, blockLength, _nxdnSlow.Add, Dpmr.Add);
            lanes.Add(_slow);
        }

        if (channelRate >= 2.0 * TetraDecoder.SymbolRate)
        {
            lanes.Add(new(new TetraSymbols(channelRate), channelRate, blockLength, Tetra.Add));
        }

        _lanes = [.. lanes];
    }

    /// <summary>The decoders, one a mode, each fed every symbol of its mode's rate.</summary>
    public DmrDecoder Dmr { get; } = new();
    public P25Decoder P25 { get; } = new();
    public DpmrDecoder Dpmr { get; } = new();
    public M17Decoder M17 { get; } = new();
    public DStarDecoder DStar { get; } = new();
    public TetraDecoder Tetra { get; } = new();

    /// <summary>The NXDN decoder of the rate NXDN is declared at: 4800 bit/s while it is declared there,
    /// else 9600.</summary>
    public NxdnDecoder Nxdn => _slow?.Sync.Declared == DigitalProtocol.Nxdn ? _nxdnSlow : _nxdnFast;

    /// <summary>Whose NXDN transmission is on, as <see cref="Nxdn"/> read it.</summary>
    public NxdnCall? NxdnCall => Nxdn.Call;

    /// <summary>The mode declared, the one whose sync was heard last if more than one is; <see langword="null"/>
    /// while none is.</summary>
    public DigitalProtocol? Protocol => Reporting(declaredOnly: true)?.Sync.Declared;

    /// <summary>The sync last reported: the declared mode's, else the last one heard at all.</summary>
    public string? SyncName => Reported?.Sync.ReportedSync?.Name;

    /// <summary>How long ago <see cref="SyncName"/>'s sync was heard; <see cref="TimeSpan.MaxValue"/> before any.</summary>
    public TimeSpan SinceSync => Reported?.SinceReportedSync ?? TimeSpan.MaxValue;

    /// <summary>The lane <see cref="SyncName"/> is read from: the declared mode's, else the last one heard.</summary>
    private Lane? Reported => Reporting(declaredOnly: true) ?? Reporting(declaredOnly: false);

    /// <summary>Reads a block of discriminator output, at the channel rate, and decodes what it carries.</summary>
    public void Process(ReadOnlySpan<float> discriminator)
    {
        // Blocks longer than the buffers were sized for are read in parts.
        while (discriminator.Length > 0)
        {
            var part = discriminator[..Math.Min(_blockLength, discriminator.Length)];
            foreach (var lane in _lanes) lane.Process(part);
            discriminator = discriminator[part.Length..];
        }
    }

    /// <summary>The lane whose reported sync is the most recent, among those that declared a mode if
    /// <paramref name="declaredOnly"/>.</summary>
    private Lane? Reporting(bool declaredOnly)
    {
        Lane? latest = null;
        foreach (var lane in _lanes)
        {
            if (lane.Sync.ReportedSync is null || (declaredOnly && lane.Sync.Declared is null)) continue;
            if (latest is null || lane.SinceReportedSync < latest.SinceReportedSync) latest = lane;
        }

        return latest;
    }

    /// <summary>One symbol rate: its symbol reader, its sync detector and the decoders of the modes sent at it.</summary>
    private sealed class Lane
    {
        private readonly Func<ReadOnlySpan<float>, Span<sbyte>, int> _read;
        private readonly Action<sbyte, SyncDetector>[] _decoders;
        private readonly sbyte[] _symbols;

        public Lane(FourLevelFskSymbols symbols, double channelRate, int blockLength, params Action<sbyte, SyncDetector>[] decoders)
            : this(symbols.Process, symbols.SymbolRate,
                FourLevelFskSymbols.MaxSymbols(blockLength, channelRate, symbols.SymbolRate), decoders)
        { }

        public Lane(TetraSymbols symbols, double channelRate, int blockLength, params Action<sbyte, SyncDetector>[] decoders)
            : this(symbols.Process, TetraDecoder.SymbolRate, TetraSymbols.MaxSymbols(blockLength, channelRate), decoders)
        { }

        private Lane(Func<ReadOnlySpan<float>, Span<sbyte>, int> read, int symbolRate, int maxSymbols,
            Action<sbyte, SyncDetector>[] decoders)
        {
            _read = read;
            _decoders = decoders;
            _symbols = new sbyte[maxSymbols];
            Sync = new SyncDetector(symbolRate);
        }

        public SyncDetector Sync { get; }

        public TimeSpan SinceReportedSync => Sync.SinceReportedSync == long.MaxValue
            ? TimeSpan.MaxValue
            : TimeSpan.FromSeconds(Sync.SinceReportedSync / (double)Sync.SymbolRate);

        public void Process(ReadOnlySpan<float> discriminator)
        {
            var count = _read(discriminator, _symbols);
            for (var i = 0; i < count; i++)
            {
                var symbol = _symbols[i];
                // The detector reads the symbol first, so a decoder sees a sync on the symbol that ends it.
                Sync.Add(symbol);
                foreach (var decoder in _decoders) decoder(symbol, Sync);
            }
        }
    }
}

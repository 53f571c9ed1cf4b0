using System.Buffers.Binary;
using System.Text;
using System.Threading.Channels;

namespace Selrovel.Ui.Frames;

/// <summary>
/// Holds the latest scan state of the receiver and hands it to every live
/// watch subscriber as binary and JSON frames.
/// </summary>
/// <remarks>
/// The scan loop publishes every screen and the watch worker publishes every
/// packet; a subscriber serializes on its own schedule and takes whatever is
/// current, so a viewer behind on bandwidth costs fidelity and never the loop
/// or another tab.
/// </remarks>
public sealed class ScanFrameHub
{
    /// <summary>
    /// Each envelope slot is an eight-byte little-endian frequency followed by the envelope's own
    /// bytes, so the envelope copy must fill exactly the hundred remaining bytes.
    /// </summary>
    private const int EnvelopeSize = 108;

    private readonly Func<LayoutChannel, string>? labelOf;
    private readonly Func<ScanLayout, IReadOnlyList<LayoutLabel>>? axisOf;
    private readonly Func<LayoutChannel, string>? openLabelOf;
    private readonly Lock _gate = new();

    private int _pointsPerChannel;
    private ScanFrameSubscription[] _subscribers = [];

    // Everything below is read and written under the gate. Publishing mutates
    // the frame in place and versions the screen, so every subscriber takes
    // its own copy of exactly the screens that changed since it was last told.
    private ScanLayout? _layout;
    private byte[] _layoutJson = [];
    private int _layoutVersion;
    private byte[][] _frames = [];
    private long[] _versions = [];

    // The latest measurements of a screen measured over fewer channels than
    // it holds, laid out on the whole screen so the full frame can be encoded
    // from values alone; null for a screen that measures every channel.
    private float[][] _spanLevels = [];
    private ChannelFlags[][] _spanFlags = [];

    // The loudest point each screen published under every channel since the
    // last row, channel-major, and the row last built from them.
    private byte[] _rowPeaks = [];
    private byte[] _row = [];
    private long _rowVersion;

    // Which channels are open, so the page marks them with a label. A version
    // counter only.
    private long _openVersion;
    private long _heardHz;

    private readonly Dictionary<long, string> _protocolOfHz = [];

    private bool _hasRow;

    // The screens the watch worker left unwatched, and their encoded state.
    private bool[] _notWatched = [];
    private byte[] _watch = [];
    private long _watchVersion;
    private bool _hasWatch;

    // The latest spectra, one per screen, sent only to circuits that ask.
    private byte[][] _spectra = [];
    private long[] _spectrumVersions = [];

    /// <remarks>
    /// The spectra of a screen measured over fewer channels than it holds,
    /// laid out on the whole screen with the unmeasured points left empty.
    /// </remarks>
    private float[][] _spanSpectra = [];

    // The open audio envelopes of each receiver, encoded and versioned.
    private byte[][] _envelopes = [];
    private int[] _envelopeLengths = [];
    private long[] _envelopeVersions = [];

    /// <param name="labelOf">Renders a channel's label in the layout.</param>
    /// <param name="axisOf">The axis labels the page prints; null sends
    /// none.</param>
    /// <param name="openLabelOf">Renders an open channel's label on the
    /// watch; null leaves open channels unlabelled.</param>
    public ScanFrameHub(
        Func<LayoutChannel, string>? labelOf = null,
        Func<ScanLayout, IReadOnlyList<LayoutLabel>>? axisOf = null,
        Func<LayoutChannel, string>? openLabelOf = null,
        int pointsPerChannel = 32)
    {
        this.labelOf = labelOf;
        this.axisOf = axisOf;
        this.openLabelOf = openLabelOf;
        // The point count is written into encoded frames, so it must fit in a byte; zero would
        // leave every spectrum and row empty.
        if (pointsPerChannel is < 1 or > 255) throw new ArgumentOutOfRangeException(nameof(pointsPerChannel));
        _pointsPerChannel = pointsPerChannel;
    }

    /// <summary>The subscribers being filled right now.</summary>
    public int SubscriberCount => _subscribers.Length;

    /// <summary>How many points the spectra have of each channel.</summary>
    public int PointsPerChannel
    {
        get { using (_gate.EnterScope()) return _pointsPerChannel; }
    }

    /// <summary>
    /// Sets the points of each channel the spectra are cut to. The row and
    /// the spectra already held no longer fit and are dropped.
    /// </summary>
    public void SetPointsPerChannel(int pointsPerChannel)
    {
        ArgumentOutOfRangeException.ThrowIfLessThan(pointsPerChannel, 1);
        ArgumentOutOfRangeException.ThrowIfGreaterThan(pointsPerChannel, 255);
        using (_gate.EnterScope())
        {
            // An unchanged count keeps the row and spectra and sends no signal.
            if (_pointsPerChannel == pointsPerChannel) return;
            _pointsPerChannel = pointsPerChannel;
            if (_layout is not null)
            {
                // The peaks and row are rebuilt only when a layout exists; without one, SetLayout
                // sizes them from the new count when it arrives.
                _rowPeaks = new byte[_layout.Channels.Count * pointsPerChannel];
                _row = new byte[ScanFrameEncoder.RowLength(_layout.Channels.Count, pointsPerChannel)];
                _hasRow = false;
                _spectra = new byte[_layout.Screens.Count][];
                _spanSpectra = new float[_layout.Screens.Count][];
            }
        }
        // Signalled outside the gate, so a subscriber woken here can take the gate in TryRead
        // without waiting on this publisher.
        Signal();
    }

    /// <summary>The current layout, or null before one is published.</summary>
    public ScanLayout? Layout
    {
        get { using (_gate.EnterScope()) return _layout; }
    }

    /// <summary>
    /// Publishes the layout the measurements are attributed against; every
    /// subscriber is told, and on a change of the screens or of the scanned
    /// channels the held state starts over.
    /// </summary>
    public void SetLayout(ScanLayout layout)
    {
        ArgumentNullException.ThrowIfNull(layout);
        using (_gate.EnterScope())
        {
            // The same screens over the same scanned channels keep what was
            // already published; only the layout itself is sent again.
            var resized = _layout is not null
                && _layout.Screens.SequenceEqual(layout.Screens)
                && _layout.Channels.Select(channel => channel.IsScanned)
                    .SequenceEqual(layout.Channels.Select(channel => channel.IsScanned));
            // The layout and its JSON are replaced and versioned even when the held state
            // survives, so every subscriber is sent the new layout.
            _layout = layout;
            _layoutJson = Encoding.UTF8.GetBytes(ScanFrameEncoder.EncodeLayout(layout, labelOf, axisOf));
            _layoutVersion++;
            // Channel labels may have changed with the layout, so the open labels are offered
            // again too.
            _openVersion++;
            if (!resized)
            {
                _frames = layout.Screens.Select(screen =>
                    new byte[ScanFrameEncoder.MeasurementLength(screen.Count)]).ToArray();
                _versions = new long[layout.Screens.Count];
                _spanLevels = new float[layout.Screens.Count][];
                _spanFlags = new ChannelFlags[layout.Screens.Count][];
                for (var index = 0; index < layout.Screens.Count; index++)
                {
                    // A screen that measures every channel encodes straight from the caller's
                    // values and needs no span buffers.
                    if (layout.MeasuredCount(index) == layout.Screens[index].Count) continue;
                    _spanLevels[index] = new float[layout.Screens[index].Count];
                    _spanFlags[index] = new ChannelFlags[layout.Screens[index].Count];
                    // Channels not yet measured read as silent and off-channel until their first
                    // reading, rather than as zero dB.
                    Array.Fill(_spanLevels[index], float.NegativeInfinity);
                    Array.Fill(_spanFlags[index], ChannelFlags.OffChannel);
                }
                _rowPeaks = new byte[layout.Channels.Count * _pointsPerChannel];
                _row = new byte[ScanFrameEncoder.RowLength(layout.Channels.Count, _pointsPerChannel)];
                _hasRow = false;
                _spectra = new byte[layout.Screens.Count][];
                _spectrumVersions = new long[layout.Screens.Count];
                _spanSpectra = new float[layout.Screens.Count][];
                _notWatched = new bool[layout.Screens.Count];
                _watch = new byte[ScanFrameEncoder.WatchLength(layout.Screens.Count)];
                _hasWatch = false;
            }
        }
        Signal();
    }

    /// <summary>
    /// Publishes a screen's measurement, on the same scale the plot draws
    /// (squelch 0 dB at its centre).
    /// </summary>
    public void Publish(int screenIndex, float squelchDb, ReadOnlySpan<float> snrDb,
        ReadOnlySpan<ChannelFlags> flags, bool staying = false)
    {
        using (_gate.EnterScope())
        {
            if (_layout is null) return;
            ArgumentOutOfRangeException.ThrowIfNegative(screenIndex);
            ArgumentOutOfRangeException.ThrowIfGreaterThanOrEqual(screenIndex, _frames.Length);
            var screen = _layout.Screens[screenIndex];
            // The check is against the measured count, not the screen's size, because a
            // part-measured screen is spread out below.
            if (snrDb.Length != _layout.MeasuredCount(screenIndex))
                throw new ArgumentException("The measurement does not have one value per channel of the screen.", nameof(snrDb));
            var frame = _frames[screenIndex];
            // The open set is compared before and after encoding so the open labels are re-sent
            // only when a channel opens or closes.
            var wasOpen = OpenChannels(frame);
            // A screen measured over part of its channels keeps the latest
            // reading of each channel in buffers laid out like the screen, so
            // the full frame can be encoded from values alone.
            if (_spanLevels[screenIndex] is { } levels && _spanFlags[screenIndex] is { } screenFlags)
            {
                // Each measured value goes to its offset on the screen; channels this publish
                // leaves out keep their last reading.
                var offsets = _layout.MeasuredOffsets(screenIndex);
                for (var measured = 0; measured < offsets.Length; measured++)
                {
                    levels[offsets[measured]] = snrDb[measured];
                    screenFlags[offsets[measured]] = flags[measured];
                }
                ScanFrameEncoder.EncodeMeasurement(frame, screenIndex, screen.FirstChannel, squelchDb,
                    levels, screenFlags, staying);
            }
            else
            {
                ScanFrameEncoder.EncodeMeasurement(frame, screenIndex, screen.FirstChannel, squelchDb, snrDb, flags, staying);
            }
            // The version is bumped under the gate with the frame, so a reader never sees a new
            // version over an old frame or the reverse.
            _versions[screenIndex]++;
            if (OpenChannels(frame) != wasOpen) _openVersion++;
        }
        Signal();
    }

    /// <summary>
    /// Publishes a screen's latest spectra, the points of each channel laid
    /// out channel by channel in plot order, and folds them into the loudest
    /// points of the next row.
    /// </summary>
    public void PublishSpectrum(int screenIndex, ReadOnlySpan<float> snrDb)
    {
        // Read before the gate, so a concurrent SetPointsPerChannel can make this count stale; the
        // length check below rejects such a spectrum.
        var pointsPerChannel = _pointsPerChannel;
        using (_gate.EnterScope())
        {
            if (_layout is null) return;
            ArgumentOutOfRangeException.ThrowIfNegative(screenIndex);
            ArgumentOutOfRangeException.ThrowIfGreaterThanOrEqual(screenIndex, _spectra.Length);
            var screen = _layout.Screens[screenIndex];
            if (snrDb.Length != pointsPerChannel * _layout.MeasuredCount(screenIndex))
                throw new ArgumentException(
                    "The spectrum does not have the points of every channel of the screen.", nameof(snrDb));
            var frameLength = ScanFrameEncoder.SpectrumLength(screen.Count, pointsPerChannel);
            // The held buffer is reused only at the current length, since a new point count
            // changes the frame size.
            var frame = _spectra[screenIndex] is { } current && current.Length == frameLength
                ? current : _spectra[screenIndex] = new byte[frameLength];
            if (_layout.MeasuredCount(screenIndex) != screen.Count)
            {
                // A screen measured over part of its channels: its points are
                // laid out where the screen has those channels and the rest is
                // left empty.
                var wide = _spanSpectra[screenIndex] is { } held && held.Length == screen.Count * pointsPerChannel
                    ? held : _spanSpectra[screenIndex] = new float[screen.Count * pointsPerChannel];
                // Points of unmeasured channels are NaN, so they read as empty and not as zero dB.
                Array.Fill(wide, float.NaN);
                var planOffsets = _layout.MeasuredOffsets(screenIndex);
                for (var measured = 0; measured < planOffsets.Length; measured++)
                    snrDb.Slice(measured * pointsPerChannel, pointsPerChannel)
                        .CopyTo(wide.AsSpan(planOffsets[measured] * pointsPerChannel));
                ScanFrameEncoder.EncodeSpectrum(frame, screenIndex, screen.FirstChannel, pointsPerChannel, wide);
            }
            else ScanFrameEncoder.EncodeSpectrum(frame, screenIndex, screen.FirstChannel, pointsPerChannel, snrDb);
            _spectrumVersions[screenIndex]++;
            // Every point under its channel: the row keeps the loudest of them.
            var firstInPlan = screen.FirstChannel * pointsPerChannel;
            var inPlan = screen.Count * pointsPerChannel;
            for (var point = 0; point < inPlan; point++)
                _rowPeaks[firstInPlan + point] = Math.Max(_rowPeaks[firstInPlan + point], frame[10 + point]);
        }
        Signal();
    }

    /// <summary>
    /// Publishes which screens the watch worker left unwatched, and on a
    /// change of any of them offers every subscriber the new watch state.
    /// </summary>
    public void PublishWatch(int firstScreen, ReadOnlySpan<bool> notWatched)
    {
        var changed = false;
        using (_gate.EnterScope())
        {
            if (_layout is null) return;
            ArgumentOutOfRangeException.ThrowIfNegative(firstScreen);
            // The range must lie inside the layout's screens; a layout change resizes the flags
            // and drops the old state.
            ArgumentOutOfRangeException.ThrowIfGreaterThan(firstScreen + notWatched.Length, _notWatched.Length);
            for (var index = 0; index < notWatched.Length; index++)
            {
                changed |= _notWatched[firstScreen + index] != notWatched[index];
                _notWatched[firstScreen + index] = notWatched[index];
            }
            // The first publish sets the state down for what it is, changed
            // or not.
            if (changed || !_hasWatch)
            {
                ScanFrameEncoder.EncodeWatch(_watch, _notWatched);
                _watchVersion++;
                _hasWatch = true;
                changed = true;
            }
        }
        // Signals only on a real change, so repeated identical watch publishes cost subscribers
        // nothing.
        if (changed) Signal();
    }

    /// <summary>
    /// Publishes the loudest point of each channel since the last row, then
    /// starts the next row's peaks from the latest spectra.
    /// </summary>
    public void PublishRow()
    {
        using (_gate.EnterScope())
        {
            if (_layout is null) return;
            ScanFrameEncoder.EncodeRowHeader(_row, _layout.Channels.Count, _pointsPerChannel);
            // Row bytes after the six-byte header are the peaks, channel-major, in the same order
            // as the peak buffer.
            _rowPeaks.CopyTo(_row, 6);
            for (var index = 0; index < _spectra.Length; index++)
            {
                var screen = _layout.Screens[index];
                // The clearing is on the outgoing row only; the peaks buffer is then refilled from
                // this screen's spectrum like any other.
                if (_notWatched[index])
                {
                    // An unwatched screen's channels show nothing in the row.
                    _row.AsSpan(6 + screen.FirstChannel * _pointsPerChannel,
                        screen.Count * _pointsPerChannel).Clear();
                }
                if (_spectra[index] is not { } spectrum) continue;
                // The next row's peaks start from the latest spectrum rather than from zero, so a
                // screen not published again before the next row still shows its last level.
                spectrum.AsSpan(10, screen.Count * _pointsPerChannel)
                    .CopyTo(_rowPeaks.AsSpan(screen.FirstChannel * _pointsPerChannel));
            }
            _rowVersion++;
            _hasRow = true;
        }
        Signal();
    }

    /// <summary>
    /// Publishes the open audio envelopes of one receiver: a header of the
    /// message kind, the receiver and the count, then each envelope with its
    /// frequency.
    /// </summary>
    public void PublishEnvelopes(int receiver, ReadOnlySpan<AudioEnvelope> open, int count)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(receiver);
        ArgumentOutOfRangeException.ThrowIfGreaterThan(receiver, 255);
        // The count is sent as one byte and must not exceed the envelopes given; a negative count
        // makes the length below shorter than the header and throws when the header is written.
        ArgumentOutOfRangeException.ThrowIfGreaterThan(count, Math.Min(open.Length, 255));
        using (_gate.EnterScope())
        {
            if (receiver >= _envelopes.Length)
            {
                // Receivers are indexed directly, so a first publish from a high receiver number
                // creates empty slots below it; those keep version zero and are skipped by
                // readers.
                Array.Resize(ref _envelopes, receiver + 1);
                Array.Resize(ref _envelopeLengths, receiver + 1);
                Array.Resize(ref _envelopeVersions, receiver + 1);
            }
            var length = 3 + count * EnvelopeSize;
            // A buffer is kept when at least long enough, so it only grows; the stored length
            // tells readers how much of it is current.
            var buffer = _envelopes[receiver] is { } current && current.Length >= length
                ? current : _envelopes[receiver] = new byte[length];
            // Message kind 3 marks an envelope message on the wire.
            buffer[0] = 3;
            buffer[1] = (byte)receiver;
            buffer[2] = (byte)count;
            for (var index = 0; index < count; index++)
            {
                var slot = buffer.AsSpan(3 + index * EnvelopeSize, EnvelopeSize);
                BinaryPrimitives.WriteInt64LittleEndian(slot, open[index].FrequencyHz);
                open[index].CopyTo(slot[8..]);
            }
            _envelopeLengths[receiver] = length;
            _envelopeVersions[receiver]++;
        }
        Signal();
    }

    /// <summary>
    /// A new subscriber, served at its own pace for as long as it lives.
    /// </summary>
    public ScanFrameSubscription Subscribe()
    {
        var subscription = new ScanFrameSubscription(this);
        // The array is replaced rather than changed in place, so Signal can iterate the old array
        // without the gate.
        using (_gate.EnterScope()) _subscribers = [.. _subscribers, subscription];
        return subscription;
    }

    internal void Unsubscribe(ScanFrameSubscription subscription)
    {
        using (_gate.EnterScope())
            _subscribers = _subscribers.Where(other => !ReferenceEquals(other, subscription)).ToArray();
    }

    /// <summary>
    /// Takes a subscriber one message closer to the present: the layout when
    /// it changed, else the next changed screen frame, else the next changed
    /// spectrum when asked for, else the watch state, the open labels, the
    /// envelopes and the row. Returns false when there is nothing new.
    /// </summary>
    internal bool TryRead(ScanFrameSubscription.View view, out ScanMessage message)
    {
        // The whole read runs under the gate, so every buffer it copies is consistent with the
        // versions it records.
        using var gate = _gate.EnterScope();
        if (_layout is null)
        {
            message = default;
            return false;
        }
        // The bar count is the circuit's own, set from its plot width.
        var maxBars = view.Owner.MaxBars;
        // A changed plot width reaches here even with no new layout, because the bar count is the
        // circuit's own.
        if (view.SeenLayout != _layoutVersion || view.MaxBars != maxBars)
        {
            // A circuit re-taken at a width its decimator bins to the same
            // channels per bar is not told the layout again; a new layout or
            // a change in the bars' sizes starts it over.
            var widened = view.SeenLayout != _layoutVersion;
            var pointsBefore = view.Decimator?.ChannelsPerBar ?? 1;
            view.Decimator = ScanDecimator.Create(_layout, maxBars);
            view.SeenLayout = _layoutVersion;
            view.MaxBars = maxBars;
            // Re-sending the layout also resets the seen frames, spectra and watch, so the circuit
            // gets everything again at its new bar size.
            if (widened || pointsBefore != (view.Decimator?.ChannelsPerBar ?? 1))
            {
                view.SeenVersions = new long[_versions.Length];
                view.SeenSpectra = new long[_versions.Length];
                view.SeenWatch = 0;
                // With no decimator the shared JSON is sent as is; a decimated layout is encoded
                // for this circuit alone.
                message = new ScanMessage(true, view.Decimator is null
                    ? _layoutJson
                    : Encoding.UTF8.GetBytes(ScanFrameEncoder.EncodeLayout(view.Decimator.Layout, labelOf, axisOf)));
                return true;
            }
        }
        // Screens are served lowest index first, one per read, so a circuit behind on reads sees
        // the latest frame of each changed screen.
        for (var screen = 0; screen < _versions.Length; screen++)
        {
            if (view.SeenVersions[screen] == _versions[screen]) continue;
            view.SeenVersions[screen] = _versions[screen];
            var source = _frames[screen];
            if (view.Buffer.Length < source.Length) view.Buffer = new byte[source.Length];
            var length = source.Length;
            // The frame is always copied into the circuit's own buffer, since the shared frame is
            // changed in place by the next publish.
            if (view.Decimator is null) source.CopyTo(view.Buffer, 0);
            else length = view.Decimator.Decimate(source, view.Buffer);
            // A copy: the screen may be published again before the circuit
            // has sent what was handed to it.
            message = new ScanMessage(false, view.Buffer.AsMemory(0, length));
            return true;
        }
        // The spectra go only to a circuit that asked for them, thinned to
        // its plot width.
        var wantsSpectrum = view.Owner.WantsSpectrum;
        if (wantsSpectrum != view.WantsSpectrum)
        {
            // A new asking starts from scratch.
            view.WantsSpectrum = wantsSpectrum;
            // Every held spectrum is sent again once the circuit starts or restarts asking.
            Array.Clear(view.SeenSpectra);
        }
        if (wantsSpectrum)
        {
            for (var screen = 0; screen < _spectrumVersions.Length; screen++)
            {
                // A screen with no spectrum yet is skipped until one is published.
                if (_spectra[screen] is not { } spectrum
                    || view.SeenSpectra[screen] == _spectrumVersions[screen]) continue;
                view.SeenSpectra[screen] = _spectrumVersions[screen];
                if (view.Buffer.Length < spectrum.Length) view.Buffer = new byte[spectrum.Length];
                var barPoints = PointsPerBar(view);
                var length = spectrum.Length;
                if (view.Decimator is not null)
                    length = view.Decimator.DecimateSpectrum(spectrum, view.Buffer, barPoints);
                else if (barPoints < _pointsPerChannel)
                    length = ScanDecimator.ThinSpectrum(spectrum, view.Buffer, barPoints);
                else spectrum.CopyTo(view.Buffer, 0);
                message = new ScanMessage(false, view.Buffer.AsMemory(0, length));
                return true;
            }
        }
        // The watch is sent only after a first publish, so a circuit never reads the all-watched
        // default as real state.
        if (_hasWatch && view.SeenWatch != _watchVersion)
        {
            view.SeenWatch = _watchVersion;
            if (view.Buffer.Length < _watch.Length) view.Buffer = new byte[_watch.Length];
            _watch.CopyTo(view.Buffer, 0);
            // A copy: a publish may move the state before the message is sent.
            message = new ScanMessage(false, view.Buffer.AsMemory(0, _watch.Length));
            return true;
        }
        // Without a label function no open labels are ever sent, whatever the open version.
        if (openLabelOf is not null && view.SeenOpen != _openVersion)
        {
            view.SeenOpen = _openVersion;
            message = new ScanMessage(true, OpenMessage(view.Decimator));
            return true;
        }
        for (var receiver = 0; receiver < _envelopeVersions.Length; receiver++)
        {
            // The seen array grows to the receiver count; new entries start at zero and match
            // receivers not yet published.
            if (view.SeenEnvelopes.Length <= receiver)
            {
                var grown = view.SeenEnvelopes;
                Array.Resize(ref grown, _envelopeVersions.Length);
                view.SeenEnvelopes = grown;
            }
            if (view.SeenEnvelopes[receiver] == _envelopeVersions[receiver]) continue;
            view.SeenEnvelopes[receiver] = _envelopeVersions[receiver];
            var length = _envelopeLengths[receiver];
            if (view.Buffer.Length < length) view.Buffer = new byte[length];
            // Only the current length is copied, since the held buffer may be longer from an
            // earlier, larger publish.
            _envelopes[receiver].AsSpan(0, length).CopyTo(view.Buffer);
            message = new ScanMessage(false, view.Buffer.AsMemory(0, length));
            return true;
        }
        // The row comes last, so frames, spectra, watch, labels and envelopes all go before it.
        if (_hasRow && view.SeenRow != _rowVersion)
        {
            view.SeenRow = _rowVersion;
            if (view.Buffer.Length < _row.Length) view.Buffer = new byte[_row.Length];
            var length = PointsPerBar(view);
            var rowLength = _row.Length;
            if (view.Decimator is not null)
                rowLength = view.Decimator.DecimateRow(_row, view.Buffer, length);
            else if (length < _pointsPerChannel)
                rowLength = ScanDecimator.ThinRow(_row, view.Buffer, length);
            else _row.CopyTo(view.Buffer, 0);
            message = new ScanMessage(false, view.Buffer.AsMemory(0, rowLength));
            return true;
        }
        message = default;
        return false;
    }

    /// <summary>
    /// The points of each bar a circuit takes: its plot's pixels across its
    /// bars, at least one and at most the points of a channel.
    /// </summary>
    private int PointsPerBar(ScanFrameSubscription.View view)
    {
        var plotWidth = view.Owner.PlotWidth;
        // Until the plot reports a width, every point of a channel is sent.
        if (plotWidth <= 0 || _layout is null) return _pointsPerChannel;
        var bars = Math.Max(1, view.Decimator?.Layout.Channels.Count ?? _layout.Channels.Count);
        // Two hundred pixels across fifty bars gives four points a bar, clamped to between one and
        // the points of a channel.
        return Math.Clamp(plotWidth / bars, 1, _pointsPerChannel);
    }

    private static int OpenChannels(ReadOnlySpan<byte> frame)
    {
        // A hash of which flag bytes have Open set; the flag of each channel is the odd byte from
        // 15, two bytes a channel. It can only show that the open set likely changed.
        var open = 17;
        for (var offset = 15; offset < frame.Length; offset += 2)
            if ((frame[offset] & (int)ChannelFlags.Open) != 0) open = open * 31 + offset;
        return open;
    }

    /// <summary>
    /// Records the channel the receiving decoders have open, and on a change
    /// offers every subscriber the open labels again.
    /// </summary>
    public void SetHeard(long frequencyHz)
    {
        using (_gate.EnterScope())
        {
            // The same channel heard again bumps nothing and sends no signal.
            if (_heardHz == frequencyHz) return;
            _heardHz = frequencyHz;
            _openVersion++;
        }
        Signal();
    }

    /// <summary>
    /// Records the protocol decoded at a channel, shown next to its open
    /// label; null when none was heard there.
    /// </summary>
    public void SetProtocol(long frequencyHz, string? protocol)
    {
        using (_gate.EnterScope())
        {
            var known = _protocolOfHz.TryGetValue(frequencyHz, out var current);
            // Removing an absent protocol or setting the same one again is no change, and sends no
            // signal.
            if (protocol is null ? !known : known && current == protocol) return;
            if (protocol is null) _protocolOfHz.Remove(frequencyHz);
            else _protocolOfHz[frequencyHz] = protocol;
            _openVersion++;
        }
        Signal();
    }

    private byte[] OpenMessage(ScanDecimator? decimator)
    {
        var labels = new List<(int Channel, string Label)>();
        var heard = -1;
        for (var screen = 0; screen < _frames.Length; screen++)
        {
            var site = _layout!.Screens[screen];
            var frame = _frames[screen];
            for (var chained = 0; chained < site.Count; chained++)
            {
                // Byte 14 + 2n + 1 is channel n's flag byte in a measurement frame, the same byte
                // OpenChannels reads.
                if ((frame[14 + 2 * chained + 1] & (int)ChannelFlags.Open) == 0) continue;
                var by = site.FirstChannel + chained;
                var bar = decimator?.BarOf(by) ?? by;
                // Several open channels decimated into one bar get the label of the first only.
                if (!labels.Exists(label => label.Channel == bar))
                {
                    var text = openLabelOf!(_layout.Channels[by]);
                    if (_protocolOfHz.TryGetValue(_layout.Channels[by].FrequencyHz, out var protocol))
                        text = text.Length == 0 ? protocol : text + " " + protocol;
                    labels.Add((bar, text));
                }
                // The heard marker is the bar of the heard channel, or -1 when none is heard or it
                // is not on any screen.
                if (_heardHz != 0 && _layout.Channels[by].FrequencyHz == _heardHz) heard = bar;
            }
        }
        // Labels are gathered screen by screen, so they are sorted by bar before encoding.
        labels.Sort((a, b) => a.Channel.CompareTo(b.Channel));
        return Encoding.UTF8.GetBytes(ScanFrameEncoder.EncodeOpenLabels(labels, heard));
    }

    private void Signal()
    {
        foreach (var subscription in _subscribers) subscription.Signal();
    }
}

/// <summary>
/// One subscriber's pull on the hub: whether there is a next message, and a
/// signal that there may be.
/// </summary>
/// <remarks>
/// The signal is what paces the flow and the hub is what absorbs what is
/// published between reads, freshest first.
/// </remarks>
public sealed class ScanFrameSubscription : IDisposable
{
    private readonly ScanFrameHub _hub;
    private readonly View _view;
    private volatile int _maxBars;
    private volatile int _plotWidth;
    private volatile bool _wantsSpectrum;
    /// <summary>
    /// A one-slot channel that drops writes when full: publishing never waits on a subscriber, and
    /// any number of signals before a read collapse into one wake.
    /// </summary>
    private readonly Channel<bool> _signal = Channel.CreateBounded<bool>(
        new BoundedChannelOptions(1) {
            FullMode = BoundedChannelFullMode.DropWrite, SingleReader = true,
        });

    internal ScanFrameSubscription(ScanFrameHub hub)
    {
        _hub = hub;
        _view = new View(this);
    }

    /// <summary>The number of bars the plot draws for this subscriber.</summary>
    internal int MaxBars => _maxBars;

    /// <summary>The plot's width in device pixels, or zero while it has not
    /// reported one.</summary>
    internal int PlotWidth => _plotWidth;

    /// <summary>
    /// The subscriber's next message, if there is one; all are current —
    /// whatever was published while the page was still drawing the last one.
    /// </summary>
    public bool TryRead(out ScanMessage message) => _hub.TryRead(_view, out message);

    /// <summary>
    /// Sets the number of device pixels the page draws across, at two pixels
    /// a bar, so the frames cross the wire at the plot's own resolution.
    /// </summary>
    public void SetPlotWidth(int devicePixels)
    {
        _plotWidth = Math.Max(0, devicePixels);
        // At two pixels a bar, at least one bar even before a width is known.
        _maxBars = Math.Max(1, devicePixels / 2);
        Signal();
    }

    /// <summary>Whether the circuit takes the spectra.</summary>
    internal bool WantsSpectrum => _wantsSpectrum;

    /// <summary>Whether the spectra cross to this circuit.</summary>
    public void SetSpectrum(bool on)
    {
        _wantsSpectrum = on;
        Signal();
    }

    /// <summary>
    /// Waits for the next signal; with it the next message is current. False
    /// when the subscription is complete.
    /// </summary>
    /// <remarks>
    /// One slot: a new signal over one not yet taken costs nothing, because
    /// the message is read through TryRead when it arrives — signaling must
    /// never block a publish on a client that has stopped reading.
    /// </remarks>
    public async ValueTask<bool> WaitAsync(CancellationToken cancellationToken)
    {
        if (!await _signal.Reader.WaitToReadAsync(cancellationToken).ConfigureAwait(false)) return false;
        // Emptying the slot before returning means a signal arriving during the reads that follow
        // wakes the next wait, so nothing published is left unread.
        while (_signal.Reader.TryRead(out _)) { }
        return true;
    }

    public void Dispose()
    {
        // Unsubscribed first so the hub stops signaling, then the channel is completed so a
        // pending wait returns false.
        _hub.Unsubscribe(this);
        _signal.Writer.TryComplete();
    }

    /// <summary>Wakes the subscriber.</summary>
    internal void Signal() => _signal.Writer.TryWrite(true);

    internal sealed class View(ScanFrameSubscription owner)
    {
        public ScanFrameSubscription Owner { get; } = owner;
        public int SeenLayout { get; set; }
        public long[] SeenVersions { get; set; } = [];
        public long SeenRow { get; set; }
        public long[] SeenSpectra { get; set; } = [];
        public long SeenWatch { get; set; }
        public bool WantsSpectrum { get; set; }
        /// <summary>
        /// Starts at -1 so a new subscriber is always sent the open labels once, even at open
        /// version zero.
        /// </summary>
        public long SeenOpen { get; set; } = -1;
        public long[] SeenEnvelopes { get; set; } = [];
        public byte[] Buffer { get; set; } = [];
        public int MaxBars { get; set; }
        public ScanDecimator? Decimator { get; set; }
    }
}

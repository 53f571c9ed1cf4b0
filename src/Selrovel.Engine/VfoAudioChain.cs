using Selrovel.Dsp;
using Digital = Selrovel.Dsp.Digital;

namespace Selrovel.Engine;

/// <summary>
/// Why a channel was set aside.
/// </summary>
public enum SetAsideReason
{
    /// <summary>A carrier that stayed put and said nothing moving.</summary>
    SteadyCarrier,

    /// <summary>Said nothing, however long it talked.</summary>
    NothingSaid,

    /// <summary>Sent nothing we can read.</summary>
    NothingSent,

    KeepsOpening,

    Comb
}

/// <summary>
/// The receive chain for one VFO: demodulate, de-emphasise, filter, automatic gain
/// control, resample to the 48 kHz the sound device runs at.
///
/// FM is de-emphasised (50 us broadcast, 530 us narrow). Every mode but broadcast FM is
/// high-passed at 300 Hz, against CTCSS, and low-passed at 3 kHz; broadcast FM takes a
/// 15 kHz low-pass.
/// </summary>
/// <remarks>
/// Every buffer is taken here, once. Processing reuses these buffers, so a block
/// of audio allocates nothing at all - and the only memory the chain keeps, the
/// Morse decoder's tables and its transcript, is bounded by what it decodes.
/// </remarks>
sealed class VfoAudioChain
{
    /// <summary>What the sound device runs at, and so what the chain delivers.</summary>
    public const int OutputSampleRate = 48000;

    /// <summary>Standard de-emphasis and broadcast deviation.</summary>
    private const double NfmDeEmphasisSeconds = 530e-6;

    private const double BroadcastDeEmphasisSeconds = 50e-6;
    private const double BroadcastDeviationHz = 75000;

    /// <summary>Gain applied to the delivered audio.</summary>
    private const float BroadcastGain = 0.5f;

    private readonly IDemodulator _demodulator;
    private readonly CtcssDetector? _ctcss;
    private readonly DcsDetector? _dcs;
    private readonly Digital.DigitalIdentifier? _digital;

    /// <summary>What the radio heard, resampled to <see cref="OutputSampleRate"/> - only for a
    /// chain decoding digital voice that was asked for raw audio (<see cref="RawAudio"/>).</summary>
    private readonly Resampler? _rawResampler;
    private readonly float[] _raw = [];
    private int _rawLength;

    /// <summary>What the radio heard, resampled to <see cref="OutputSampleRate"/> - once per
    /// real and once per imaginary part, for files that want the IQ itself
    /// (<see cref="RawIq"/>).</summary>
    private readonly Resampler? _iqResamplerI, _iqResamplerQ;
    private readonly float[] _iqRe = [], _iqIm = [], _iqOutRe = [], _iqOutIm = [];
    private readonly ComplexF[] _iq = [];
    private int _iqLength;

    // Post-demodulation filtering.
    private readonly Biquad? _highPass;
    private readonly DeEmphasis? _deEmphasis;
    private readonly Biquad _lowPass;
    private readonly Agc? _agc;
    private readonly Resampler _resampler;

    // Scratch buffer, reused across blocks (sized once at construction).
    private readonly float[] _work;
    private readonly float[] _output;

    // Voice detection, on the output averaged down to the rate the detector wants.
    // None for CW or broadcast FM.
    private readonly IVoiceActivityDetector? _voice;
    private readonly float[] _voiceAudio = [];
    private readonly int _voiceEvery;
    private int _voicePhase;
    private float _voiceSum;

    /// <summary>Output samples still kept from the voice detector while the filters
    /// settle.</summary>
    private int _voiceSettling = (int)(VoiceSettlingSeconds * OutputSampleRate + 0.5);

    /// <summary>How long the filters and the gain control take to settle.</summary>
    public const double VoiceSettlingSeconds = 0.3;

    /// <summary>Whether what it heard was voice.</summary>
    private bool _heardVoice;

    /// <summary>How much audio it has taken, in output samples.</summary>
    private long _handed;

    /// <summary>Tenths of a second that carried voice, for the first hour.</summary>
    private readonly ulong[] _talked = [];
    private const double TalkSlotSeconds = 0.1;
    /// <summary>
    /// 3600 s in tenths is 36000 slots; the + 0.5 rounds rather than truncating the double.
    /// </summary>
    private const int TalkSlots = (int)(3600 / TalkSlotSeconds + 0.5);

    /// <summary>Sub-audio tone and DCS code detection - narrow FM only.</summary>
    public double? CtcssHz => _ctcss?.DetectedToneHz;
    public int? DcsCode => _dcs?.DetectedCode;

    /// <summary>What's been decoded off the carrier as digital voice - only for a chain that
    /// was asked for it.</summary>
    public Digital.DigitalProtocol? Protocol => _digital?.Protocol;

    /// <summary>The name of the sync last found - only for a chain decoding digital
    /// voice.</summary>
    public string? DigitalSync => _digital?.SyncName;

    /// <summary>How long ago the last sync was found - a day for a chain not decoding
    /// digital voice.</summary>
    public TimeSpan SinceDigitalSync => _digital?.SinceSync ?? TimeSpan.FromDays(1);

    /// <summary>What the radio said about whose transmission it is - only for a chain tuned to
    /// DMR.</summary>
    public Digital.Dmr.DmrCall? DmrCall => _digital?.Protocol == Digital.DigitalProtocol.Dmr
        ? _digital.Dmr.Call : null;

    /// <summary>Which channel the radio said it was on - only for a chain tuned to DMR.</summary>
    public int DmrColourCode => _digital?.Protocol == Digital.DigitalProtocol.Dmr
        ? _digital.Dmr.ColourCode : -1;

    /// <summary>Whether only idle bursts have been heard - only for a chain tuned to
    /// DMR.</summary>
    public bool HeardOnlyIdle => _digital?.Protocol == Digital.DigitalProtocol.Dmr
                                 && _digital.Dmr.IdleAlone;

    /// <summary>The trunking system the radio says it's on - only for a chain tuned to DMR.</summary>
    public Digital.Dmr.DmrSystem? DmrSystem => _digital?.Protocol == Digital.DigitalProtocol.Dmr
        ? _digital.Dmr.TrunkedSystem : null;

    /// <summary>The last channel grant the radio sent - only for a chain tuned to DMR.</summary>
    public Digital.Dmr.DmrGrant? DmrGrant => _digital?.Protocol == Digital.DigitalProtocol.Dmr
        ? _digital.Dmr.LastGrant : null;

    /// <summary>What the radio said the transmitting unit is called - only for a chain
    /// tuned to DMR.</summary>
    public string? DmrAlias => _digital?.Protocol == Digital.DigitalProtocol.Dmr
        ? _digital.Dmr.Alias : null;

    /// <summary>Whose transmission a channel's been saying, last - only for a chain tuned to
    /// P25.</summary>
    public Digital.P25.P25Call? P25Call => _digital?.Protocol == Digital.DigitalProtocol.P25
        ? _digital.P25.Call : null;

    /// <summary>Whose transmission a channel's been saying, last - only for a chain tuned to
    /// dPMR.</summary>
    public Digital.Dpmr.DpmrCall? DpmrCall => _digital?.Protocol == Digital.DigitalProtocol.Dpmr
        ? _digital.Dpmr.Call : null;

    /// <summary>Whose transmission a channel's been saying, last - only for a chain tuned to
    /// NXDN.</summary>
    public Digital.Nxdn.NxdnCall? NxdnCall => _digital?.Protocol == Digital.DigitalProtocol.Nxdn
        ? _digital.NxdnCall : null;

    /// <summary>Whose transmission a channel's been saying, last - only for a chain tuned to
    /// M17.</summary>
    public Digital.M17.M17Call? M17Call => _digital?.Protocol == Digital.DigitalProtocol.M17
        ? _digital.M17.Call : null;

    /// <summary>Whose transmission a channel's been saying, last - only for a chain tuned to
    /// D-STAR.</summary>
    public Digital.DStar.DStarCall? DStarCall => _digital?.Protocol == Digital.DigitalProtocol.DStar
        ? _digital.DStar.Call : null;

    /// <summary>The cell last heard - only for a chain tuned to TETRA.</summary>
    public Digital.Tetra.TetraCell? TetraCell => _digital?.Protocol == Digital.DigitalProtocol.Tetra
        ? _digital.Tetra.Cell : null;

    /// <summary>The sum of the digital decoders' versions: changes whenever any of them
    /// learns something new. Zero for a chain not decoding digital voice.</summary>
    public int DigitalVersion => _digital is null ? 0
        : _digital.Dmr.Version + _digital.P25.Version + _digital.Dpmr.Version
          + _digital.Nxdn.Version + _digital.M17.Version + _digital.DStar.Version
          + _digital.Tetra.Version;

    /// <summary>What the radio heard, at <see cref="OutputSampleRate"/> - empty unless the
    /// chain was asked for it.</summary>
    public ReadOnlySpan<float> RawAudio => _raw.AsSpan(0, _rawLength);

    /// <summary>What the radio heard as IQ, at <see cref="OutputSampleRate"/> - empty unless
    /// the chain was asked for it.</summary>
    public ReadOnlySpan<ComplexF> RawIq => _iq.AsSpan(0, _iqLength);

    /// <summary>Whether what the radio is hearing is voice.</summary>
    public bool IsVoice
    {
        get
        {
            var voice = _voice?.IsVoice ?? false;
            // Reading the property latches _heardVoice, so voice seen only through this getter
            // still counts.
            _heardVoice |= voice;
            return voice;
        }
    }

    /// <summary>Whether voice has been heard on this chain at all.</summary>
    public bool HeardVoice => _heardVoice || IsVoice;

    /// <summary>Whether voice was heard anywhere between two times since the chain started,
    /// to the tenth of a second.</summary>
    public bool TalkedBetween(TimeSpan from, TimeSpan to)
    {
        // Floor on the start and ceiling on the end make any slot the span touches count: 1.25 s
        // to 1.31 s checks slots 12 and 13. Both ends are clamped to 0..TalkSlots, so a span past
        // the hour ends at the last slot.
        int first = (int)Math.Clamp(Math.Floor(from.TotalSeconds / TalkSlotSeconds), 0, TalkSlots),
            last = (int)Math.Clamp(Math.Ceiling(to.TotalSeconds / TalkSlotSeconds), 0, TalkSlots);

        // With no voice detector _talked is empty, and the answer is always false.
        for (int i = first; i < last && _talked.Length > 0; i++)
        {
            // Slot i lives in word i >> 6 at bit i & 63, so slot 130 is bit 2 of word 2.
            if (((long)_talked[i >> 6] & 1L << (i & 63)) != 0)
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>Whether this chain's listening for voice at all.</summary>
    public bool CanDetectVoice => _voice is not null;

    /// <summary>Whether what the radio's hearing is Morse.</summary>
    public bool IsMorse => _morse?.IsMorse ?? false;

    /// <summary>Whether any Morse has been heard on this chain this far.</summary>
    public bool HeardMorse => _morse is { } m && (m.IsMorse || m.PartCount > 0);

    /// <summary>What's been read off the carrier, since it went up. A client compares this
    /// against what it's drawn and draws what comes.</summary>
    public string MorseText
    {
        // The decoder's transcript is its own; it's copied out here whenever its length
        // changes, so a client polling this reads a string it can keep.
        get
        {
            // Only the length is compared; the transcript is taken to grow and not to be rewritten
            // at the same length.
            if (_morse is { } morse && morse.Text.Length != _morseText.Length)
            {
                _morseText = morse.Text.ToString();
            }
            return _morseText;
        }
    }

    private string _morseText = string.Empty;
    private readonly double _channelRate;

    /// <summary>What it read, in passages: when, and what.</summary>
    public IReadOnlyList<MorseSpan> MorseParts
    {
        get
        {
            if (_morse is not { PartCount: > 0 } morse)
            {
                return Array.Empty<MorseSpan>();
            }

            var parts = new MorseSpan[morse.PartCount];
            for (int i = 0; i < parts.Length; i++)
            {
                var part = morse.Part(i);
                // Passage times are channel samples divided by the channel rate, counted from when
                // the chain started.
                parts[i] = new(TimeSpan.FromSeconds(part.StartSample / _channelRate),
                    TimeSpan.FromSeconds(part.EndSample / _channelRate),
                    morse.Text.Slice(part.TextStart, part.TextLength).ToString());
            }

            return parts;
        }
    }

    /// <summary>Flushes whatever the Morse decoder still holds when a transmission ends.</summary>
    public void EndTransmission() => _morse?.Flush();

    /// <summary>The Morse decoder - only for a chain asked to decode Morse, and never for
    /// broadcast FM.</summary>
    private readonly MorseDecoder? _morse;

    /// <summary>The least channel sample rate a chain for this modulation needs.</summary>
    public static double MinimumChannelRateHz(Modulation modulation) =>
        modulation == Modulation.Wfm ? 32000 : 8000;

    /// <remarks>
    /// <paramref name="cameLate"/> tells the Morse decoder that the transmission was already
    /// under way when the chain started. See <see cref="MorseDecoder"/>.
    /// </remarks>
    public VfoAudioChain(Modulation modulation, int bandwidthHz, double channelRate, int blockLength,
        Func<IVoiceActivityDetector>? voiceDetector = null, bool decodeMorse = false,
        bool cameLate = false, bool digital = false, bool rawAudio = false, bool rawIq = false)
    {
        _channelRate = channelRate;

        // Broadcast FM never gets a Morse decoder, whatever was asked.
        _morse = decodeMorse && modulation != Modulation.Wfm
            ? new MorseDecoder(channelRate) { StartedLate = cameLate }
            : null;
        // isFm is true for every mode but Wfm; it picks the high pass, the 3 kHz low pass and the
        // gain control.
        bool isFm = modulation != Modulation.Wfm;
        // narrow is true for Nfm, Am, Usb and Lsb; only these get a voice detector.
        bool narrow = isFm && modulation != Modulation.Cw;
        _demodulator = modulation switch
        {
            Modulation.Nfm => new FmDemodulator(channelRate, bandwidthHz * 0.2),
            Modulation.Wfm => new FmDemodulator(channelRate, BroadcastDeviationHz),
            Modulation.Am => new AmDemodulator(channelRate),
            Modulation.Usb => new SsbDemodulator(channelRate, bandwidthHz, Sideband.Upper),
            Modulation.Lsb => new SsbDemodulator(channelRate, bandwidthHz, Sideband.Lower),
            Modulation.Cw => new CwDemodulator(channelRate, Math.Min(bandwidthHz, 1400)),
            _ => throw new ArgumentOutOfRangeException(nameof(modulation),
                modulation, "Unknown modulation.")
        };

        // Code detection is for narrow FM only.
        _ctcss = modulation == Modulation.Nfm ? new CtcssDetector(channelRate) : null;
        _dcs = modulation == Modulation.Nfm ? new DcsDetector(channelRate) : null;

        // Digital voice is decoded only on narrow FM; raw audio and IQ depend on it and stay empty
        // otherwise.
        _digital = digital && modulation == Modulation.Nfm
            ? new Digital.DigitalIdentifier(channelRate, blockLength)
            : null;

        if (_digital is not null && rawAudio)
        {
            // Raw audio is kept only for a chain decoding digital voice.
            _rawResampler = new Resampler(channelRate, OutputSampleRate);
            _raw = new float[_rawResampler.MaxOutputLength(blockLength)];
        }

        if (_digital is not null && rawIq)
        {
            // One resampler per part, so both parts come out the same length.
            _iqResamplerI = new Resampler(channelRate, OutputSampleRate);
            _iqResamplerQ = new Resampler(channelRate, OutputSampleRate);
            _iqRe = new float[blockLength];
            _iqIm = new float[blockLength];
            _iqOutRe = new float[_iqResamplerI.MaxOutputLength(blockLength)];
            _iqOutIm = new float[_iqOutRe.Length];
            _iq = new ComplexF[_iqOutRe.Length];
        }

        // A 300 Hz high pass keeps sub-audio tones out of the audio.
        _highPass = isFm ? Biquad.HighPass(channelRate, 300) : null;
        _deEmphasis = modulation switch
        {
            Modulation.Nfm => new DeEmphasis(channelRate, NfmDeEmphasisSeconds),
            Modulation.Wfm => new DeEmphasis(channelRate, BroadcastDeEmphasisSeconds),
            _ => null
        };
        // Wfm, the one mode where isFm is false, takes the 15 kHz low pass.
        _lowPass = Biquad.LowPass(channelRate, isFm ? 3000 : 15000);
        // The gain control's time constant is the same 0.3 s that voice detection waits out.
        _agc = isFm ? new Agc(channelRate, VoiceSettlingSeconds, 40) : null;
        _resampler = new Resampler(channelRate, OutputSampleRate);

        _work = new float[blockLength];
        // Sized for the most one block can give, so a block's output always fits.
        _output = new float[_resampler.MaxOutputLength(blockLength)];

        if (narrow && voiceDetector is not null)
        {
            // The factory is called once, and only for modes that listen for voice.
            _voice = voiceDetector();
        }

        if (_voice is not null)
        {
            // The output is averaged by a whole number of samples, so the detector's rate must
            // divide 48000: 16000 Hz gives 3 samples per reading, 44100 Hz is refused.
            if (_voice.SampleRate <= 0 || OutputSampleRate % _voice.SampleRate != 0)
            {
                throw new ArgumentException(
                    $"A voice detector must want its audio at a whole fraction of {OutputSampleRate} Hz.",
                    nameof(voiceDetector));
            }

            // What it's handed is this much of the output each reading.
            _voiceEvery = OutputSampleRate / _voice.SampleRate;
            // A block yields at most its length over _voiceEvery readings, plus one more from the
            // sum carried over from the last block.
            _voiceAudio = new float[_output.Length / _voiceEvery + 1];
            // 36000 / 64 + 1 = 563 words, enough bits for every slot.
            _talked = new ulong[TalkSlots / 64 + 1];
        }
    }

    /// <summary>Demodulates a block of the channel into audio at
    /// <see cref="OutputSampleRate"/>.</summary>
    /// <param name="blocks">The channel, at the chain's channel rate.</param>
    /// <param name="audio">Where the audio goes.</param>
    /// <returns>How many samples of audio were written.</returns>
    public int Demodulate(ReadOnlySpan<ComplexF> blocks, Span<float> audio)
    {
        _demodulator.Process(blocks, _work);

        // With Morse decoding on, the demodulated channel goes through the Morse decoder first,
        // before anything is filtered.
        _morse?.Process(_work);

        // What the radio heard, before anything is filtered, for RawAudio.
        if (_rawResampler is not null)
        {
            ulong length = (ulong)_rawResampler.MaxOutputLength(blocks.Length);
            // Both sides are widened to ulong so the sum can't overflow. A block that doesn't fit
            // in what's left is dropped whole, never cut short; the buffer holds one block's worth
            // at 48 kHz.
            if ((ulong)_rawLength + length <= (ulong)_raw.Length)
            {
                int samples = _rawResampler.Process(_work, _raw.AsSpan(_rawLength));
                _rawLength += samples;
            }
        }

        // The channel, filtered and split into its parts, resampled for RawIq.
        if (_iqResamplerI is { } iqI)
        {
            // The tap has already bounded the channel; it is split into its parts.
            for (int i = 0; i < blocks.Length; i++)
                (_iqRe[i], _iqIm[i]) = (blocks[i].Re, blocks[i].Im);
            // The room check uses the block length the buffers were sized for, not this call's
            // length.
            ulong length = (ulong)iqI.MaxOutputLength(_iqRe.Length);
            if ((ulong)_iqLength + length <= (ulong)_iqOutRe.Length)
            {
                int samples = iqI.Process(_iqRe, _iqOutRe.AsSpan(_iqLength));
                _iqResamplerQ!.Process(_iqIm, _iqOutIm.AsSpan(_iqLength));

                for (int i = 0; i < samples; i++)
                {
                    _iq[_iqLength + i] = new(_iqOutRe[_iqLength + i], _iqOutIm[_iqLength + i]);
                }

                _iqLength += samples;
            }
        }

        // Tones and codes are read before the 300 Hz high pass, which would otherwise take them
        // out.
        _ctcss?.Process(_work);
        _dcs?.Process(_work);

        // Digital voice is decoded from the demodulated channel, before any filtering.
        _digital?.Process(_work);

        // This order is kept: high pass, de-emphasis, low pass, then gain control last so it acts
        // on the audio as heard.
        _highPass?.Process(_work);
        _deEmphasis?.Process(_work);
        _lowPass.Process(_work);
        _agc?.Process(_work);

        // Resampled to the sound device's rate.
        int written = _resampler.Process(_work, _output);
        // audio must hold at least as many samples as the resampler wrote.
        for (int i = 0; i < written; i++)
        {
            audio[i] = _output[i];
        }

        // BroadcastGain is a constant, so this always runs for every mode.
        if (BroadcastGain != 1)
        {
            for (int i = 0; i < written; i++)
                audio[i] *= BroadcastGain;
        }

        if (_voice is not null)
        {
            Hand(audio[..written], _voice);
        }

        return written;
    }

    /// <summary>Demodulates one block of the channel and returns its audio at
    /// <see cref="OutputSampleRate"/>, in the chain's own buffer - valid until the next call,
    /// as are <see cref="RawAudio"/> and <see cref="RawIq"/>, which hold this block's only.</summary>
    public ReadOnlySpan<float> Process(ReadOnlySpan<ComplexF> blocks)
    {
        _rawLength = _iqLength = 0;
        return _output.AsSpan(0, Demodulate(blocks, _output));
    }

    private void Hand(ReadOnlySpan<float> audio, IVoiceActivityDetector voice)
    {
        _handed += audio.Length;
        int j;

        // The first output after the chain starts is the filters settling, not a
        // transmission, so the detector isn't given it.
        if (_voiceSettling > 0)
        {
            // Settling may end mid-block; only the rest of that block reaches the detector.
            int taken = Math.Min(_voiceSettling, audio.Length);
            _voiceSettling -= taken;
            audio = audio[taken..];
        }

        // Averaged down to the detector's rate; _voiceSum and _voicePhase carry from one
        // block to the next.
        j = 0;
        foreach (float x in audio)
        {
            _voiceSum += x;
            if (++_voicePhase == _voiceEvery)
            {
                // A plain mean of _voiceEvery samples, used both to lower the rate and to smooth
                // it.
                _voiceAudio[j++] = _voiceSum / _voiceEvery;
                _voicePhase = 0;
                _voiceSum = 0;
            }
        }

        voice.Add(_voiceAudio.AsSpan(0, j));
        if (voice.IsVoice)
        {
            _heardVoice = true;

            // One slot is 0.1 s at 48 kHz, so 4800 output samples; _handed of 9600 falls in slot
            // 2. _handed counts the settling samples too, so slots run from the chain's start, not
            // from when the detector was first fed.
            long slot = (long)(_handed / (TalkSlotSeconds * OutputSampleRate));
            // Voice after the first hour (slot 36000 onward) still sets _heardVoice but marks no
            // slot.
            if (slot < TalkSlots)
            {
                _talked[slot >> 6] |= 1UL << (int)(slot & 63);
            }
        }
    }

    /// <summary>
    /// Disposes the voice detector if it holds anything to release; nothing else here needs
    /// closing.
    /// </summary>
    public void Close() => (_voice as IDisposable)?.Dispose();
}

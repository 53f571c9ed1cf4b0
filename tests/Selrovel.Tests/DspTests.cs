using Selrovel.Dsp;
using Selrovel.Dsp.Digital;
using Selrovel.Dsp.Digital.Dmr;
using Selrovel.Dsp.Digital.Dpmr;
using Selrovel.Dsp.Digital.P25;
using Selrovel.Dsp.Digital.Tetra;

namespace Selrovel.Tests;

public class DspTests
{
    const double WideRate = 96_000;
    const int BlockSize = 2048, Overlap = 512;

    // --- Analogue: channelize, demodulate, detect ------------------------------------------

    /// <summary>Runs a wideband signal through a channelizer and returns one channel's output
    /// and its rate.</summary>
    static (ComplexF[] Iq, double Rate) Channelize(Func<double, ComplexF> signal, double seconds, double centerHz, double bandwidthHz)
    {
        var channelizer = new Channelizer(BlockSize, Overlap);
        var channel = channelizer.AddChannel(new ChannelSpec(centerHz / WideRate, bandwidthHz / WideRate, 0.02));
        channelizer.Prime(new ComplexF[Overlap]);
        var hop = new ComplexF[channelizer.HopSize];
        var output = new List<ComplexF>();
        long n = 0;
        for (var hops = (int)(seconds * WideRate / hop.Length); hops > 0; hops--)
        {
            for (var i = 0; i < hop.Length; i++, n++) hop[i] = signal(n / WideRate);
            channelizer.Process(hop);
            output.AddRange(channel.Output.ToArray());
        }
        return (output.ToArray(), WideRate / channel.Decimation);
    }

    static ComplexF Tone(double hz, double t, double amplitude = 1) => ComplexF.FromPolar((float)amplitude, (float)(2 * Math.PI * hz * t % (2 * Math.PI)));

    static float[] Demodulate(IDemodulator demodulator, ComplexF[] iq)
    {
        var audio = new float[iq.Length];
        demodulator.Process(iq, audio);
        return audio;
    }

    /// <summary>The share of the audio's power in a tone: about 1 for a pure tone at that
    /// pitch, near 0 for anything else.</summary>
    internal static double ToneShare(ReadOnlySpan<float> audio, double rate, double hz)
    {
        double re = 0, im = 0, energy = 0;
        for (var n = 0; n < audio.Length; n++)
        {
            var (sin, cos) = Math.SinCos(2 * Math.PI * hz * n / rate);
            re += audio[n] * cos;
            im += audio[n] * sin;
            energy += audio[n] * audio[n];
        }
        return 2 * (re * re + im * im) / (audio.Length * energy);
    }

    [Theory]
    [InlineData(Sideband.Upper)]
    [InlineData(Sideband.Lower)]
    public void SsbChannelGivesTheAudioPitch(Sideband sideband)
    {
        // A 1 kHz tone sent on the carrier at 35 kHz lies 1 kHz above or below it; the channel
        // is centred half the 2400 Hz passband off the carrier, as the engine places it.
        var side = sideband == Sideband.Upper ? 1 : -1;
        var (iq, rate) = Channelize(t => Tone(35_000 + side * 1000, t, 0.3), 0.4, 35_000 + side * 1200, 2400);

        var audio = Demodulate(new SsbDemodulator(rate, 2400, sideband), iq);

        Assert.True(ToneShare(audio.AsSpan(audio.Length / 2), rate, 1000) > 0.9);
    }

    [Fact]
    public void DcsCodeIsReadFromTheDiscriminator()
    {
        // Code 023 sent as NRZ at 134.4 bit/s, first bit first, ±500 Hz on an FM carrier.
        const double rate = 16_000;
        var word = DcsCode.Word(23);
        var iq = new ComplexF[(int)(rate * 1.5)];
        double phase = 0;
        for (var n = 0; n < iq.Length; n++)
        {
            var bit = (int)(n * DcsCode.BitRate / rate) % DcsCode.WordLength;
            phase += 2 * Math.PI * ((word >> bit & 1) != 0 ? 500 : -500) / rate;
            iq[n] = ComplexF.FromPolar(1, (float)(phase % (2 * Math.PI)));
        }

        var dcs = new DcsDetector(rate);
        dcs.Process(Demodulate(new FmDemodulator(rate, 2500), iq));

        Assert.Equal<int?>(23, dcs.DetectedCode);
    }

    // --- Spectrum and noise -----------------------------------------------------------------

    [Fact]
    public void NoiseFloorIsFoundBesideStrongCarriers()
    {
        // White noise of power σ² = 1e-4 and two carriers 40 dB above a channel's noise.
        const int channels = 32, frames = 16;
        const double noisePower = 1e-4;
        var random = new Random(11);
        var sigma = Math.Sqrt(noisePower / 2);
        double Gaussian() => sigma * Math.Sqrt(-2 * Math.Log(1 - random.NextDouble())) * Math.Cos(2 * Math.PI * random.NextDouble());
        var bands = Enumerable.Range(0, channels).Select(i => new ChannelBand((i - channels / 2 + 0.5) / channels * 0.8, 0.8 / channels)).ToArray();
        var meter = new ChannelPowerMeter(BlockSize, bands);
        var fft = new Fft(BlockSize);
        var block = new ComplexF[BlockSize];
        var power = new float[BlockSize];
        var frame = new float[channels];
        var sum = new float[channels];
        for (var f = 0; f < frames; f++)
        {
            for (var n = 0; n < BlockSize; n++)
            {
                var t = (f * BlockSize + n) / WideRate;
                block[n] = new ComplexF((float)Gaussian(), (float)Gaussian()) + Tone(bands[5].Center * WideRate, t, 0.1) + Tone(bands[20].Center * WideRate, t, 0.1);
            }
            fft.Forward(block);
            PowerSpectrum.FromUnwindowed(block, power);
            meter.Measure(power, frame);
            for (var c = 0; c < channels; c++) sum[c] += frame[c] / frames;
        }

        var floor = new float[channels];
        new NoiseFloorEstimator(channels, 8, meter.BinCount(0) * frames / 1.5).Estimate(sum, floor);

        // The Hann window's power gain is 3N/8 a bin, and the meter divides by 1.5.
        var expected = meter.BinCount(0) * BlockSize * noisePower * 3 / 8 / 1.5;
        foreach (var level in floor)
            Assert.InRange(10 * Math.Log10(level / expected), -1, 1);
    }

    [Fact]
    public void NoiseLevelReachedOnceInTheOdds()
    {
        // One power: P(x > L) = e^−L. Two: P(mean > L) = e^−2L (1 + 2L).
        Assert.Equal(10, NoiseLevel.ReachedOnceInDb(1, Math.Exp(10)), 3);
        Assert.Equal(10 * Math.Log10(5), NoiseLevel.ReachedOnceInDb(2, Math.Exp(10) / 11), 3);
    }

    [Fact]
    public void NoiseBlankerTakesOutAnImpulseAndLetsACarrierIn()
    {
        const int rate = 96_000;
        var blanker = new NoiseBlanker(rate, 15, 0.02);
        var samples = new ComplexF[rate / 10];
        var random = new Random(5);
        for (var n = 0; n < samples.Length; n++)
            samples[n] = new ComplexF((float)(random.NextDouble() - 0.5) * 1e-3f, (float)(random.NextDouble() - 0.5) * 1e-3f);
        for (var n = 2000; n < 2008; n++) samples[n] = new ComplexF(0.5f, -0.5f);
        // A carrier 60 dB up comes on at sample 5000 and stays.
        for (var n = 5000; n < samples.Length; n++) samples[n] += Tone(1000, n / (double)rate, 0.5);
        var before = samples.ToArray();

        blanker.Process(samples);

        Assert.All(samples[2000..2008], sample => Assert.Equal(default(ComplexF), sample));
        Assert.Equal(before[..2000], samples[..2000]);
        Assert.Equal(before[2008..5000], samples[2008..5000]);
        // Within 10 ms of coming on, the carrier passes untouched.
        Assert.Equal(before[5960..], samples[5960..]);
    }

    [Fact]
    public void SignalExtentFindsTheSignalOrTheValley()
    {
        // A 64-bin spectrum of noise at 1; the window spans bins −16 to 15 and wraps.
        var bins = Enumerable.Repeat(1f, 64).ToArray();
        for (var bin = 2; bin <= 12; bin++) bins[bin] = 100;

        // Middle at bin 0 (window index 16): the signal spans bins 2–12, so its middle is 7 up.
        Assert.True(SignalExtent.Find(bins, -16, 32, 16, 4, 8, 4, 8, out var middle, out var valley));
        Assert.Equal(7, middle);
        Assert.False(valley);

        // A second signal on bins −12 to −2 puts bin 0 in the valley between the two.
        for (var bin = 52; bin <= 62; bin++) bins[bin] = 100;
        Assert.True(SignalExtent.Find(bins, -16, 32, 16, 4, 8, 4, 8, out _, out valley));
        Assert.True(valley);
    }

    // --- Digital ------------------------------------------------------------------------------

    static byte[] Bits(long value, int width) => Enumerable.Range(0, width).Select(i => (byte)(value >> width - 1 - i & 1)).ToArray();

    /// <summary>The bits a sync word's symbols send.</summary>
    static byte[] SyncBits(string name) => SyncPatterns.All.Single(p => p.Name == name).Symbols
        .SelectMany(s => Bits(s switch { 3 => 1, 1 => 0, -1 => 2, _ => 3 }, 2)).ToArray();

    static sbyte[] Symbols(IReadOnlyList<byte> bits) =>
        Enumerable.Range(0, bits.Count / 2).Select(i => SyncPatterns.SymbolOf(bits[2 * i] << 1 | bits[2 * i + 1])).ToArray();

    [Fact]
    public void EmbeddedLinkControlCorrectsOneErrorPerRowAndChecksItsSum()
    {
        var lc = Bits(0, 24).Concat(Bits(2621, 24)).Concat(Bits(2620123, 24)).ToArray();
        var signalling = new byte[128];
        EmbeddedSignalling.Encode(lc, signalling);

        // On air the block goes column by column: bit 8·column + row.
        for (var row = 0; row < 8; row++) signalling[8 * (row + 3) + row] ^= 1;
        var decoded = new byte[72];
        Assert.True(EmbeddedSignalling.Decode(signalling, decoded));
        Assert.Equal(lc, decoded);

        // Two errors in one row are past what the row corrects.
        signalling[8 * 14 + 0] ^= 1;
        Assert.False(EmbeddedSignalling.Decode(signalling, decoded));
    }

    /// <summary>A P25 unit: random filler, the sync, the NID, then coded words at the layout's
    /// positions.</summary>
    static sbyte[] P25Unit(int nac, int duid, int symbols, int[][] layout, int[] words, int wordBits)
    {
        var random = new Random(duid);
        var bits = Enumerable.Range(0, 2 * symbols).Select(_ => (byte)random.Next(2)).ToArray();
        SyncBits("P25").CopyTo(bits, 0);
        var nid = Bits(P25Codes.NidEncode(nac << 4 | duid), 64);
        for (var i = 0; i < 64; i++) bits[P25Layout.Nid[i]] = nid[i];
        for (var w = 0; w < layout.Length; w++)
        {
            var word = Bits(words[w], wordBits);
            for (var i = 0; i < wordBits; i++) bits[layout[w][i]] = word[i];
        }
        return Symbols(bits);
    }

    /// <summary>6-bit hex words of a bit field, then the Reed-Solomon parity words.</summary>
    static int[] Hex(byte[] field, byte[] generator)
    {
        var hex = new byte[field.Length / 6 + generator.Length];
        for (var i = 0; i < field.Length; i++) hex[i / 6] = (byte)(hex[i / 6] << 1 | field[i]);
        P25Codes.ReedSolomonParity(hex.AsSpan(0, field.Length / 6), generator, hex.AsSpan(field.Length / 6));
        return [.. hex.Select(h => (int)h)];
    }

    [Fact]
    public void P25DecoderReadsTheHeaderAndLinkControl()
    {
        // The header: message indicator, manufacturer 0, algorithm 128 (clear), key 0, talkgroup 1201.
        var header = new byte[120];
        Bits(128, 8).CopyTo(header, 80);
        Bits(1201, 16).CopyTo(header, 104);
        // LDU1's link control: group voice, talkgroup 1201, source 9876543.
        var lc = new byte[72];
        Bits(1201, 16).CopyTo(lc, 32);
        Bits(9876543, 24).CopyTo(lc, 48);

        var symbols = P25Unit(0x293, 0, P25Decoder.HeaderSymbols, P25Layout.HeaderWords,
                [.. Hex(header, P25Codes.HeaderGenerator).Select(P25Codes.Golay18Encode)], 18)
            .Concat(P25Unit(0x293, 5, P25Decoder.LduSymbols, P25Layout.Ldu1LinkControl,
                [.. Hex(lc, P25Codes.LinkControlGenerator).Select(P25Codes.Hamming10Encode)], 10));

        var sync = new SyncDetector(4800);
        var p25 = new P25Decoder();
        foreach (var symbol in symbols)
        {
            sync.Add(symbol);
            p25.Add(symbol, sync);
        }

        Assert.Equal((1, 1, 0), (p25.Headers, p25.LinkControls, p25.FailedUnits));
        Assert.Equal(new P25Call(0x293, true, 1201, 9876543, 128, 0, false, false), p25.Call!.Value with { Encrypted = null });

        // A terminator ends the call; a call then picked up from LDU1 alone has not ended.
        foreach (var symbol in P25Unit(0x293, 3, P25Decoder.TerminatorSymbols, [], [], 0).Concat(symbols.Skip(P25Decoder.HeaderSymbols)))
        {
            sync.Add(symbol);
            p25.Add(symbol, sync);
        }

        Assert.Equal((1, false), (p25.Terminators, p25.Call!.Value.Ended));
    }

    [Fact]
    public void TetraSymbolsLearnTheLevelAfterASilentStart()
    {
        // 60 symbols of silence, then phase steps each spread evenly over its symbol's 4 samples.
        var random = new Random(1);
        var sent = Enumerable.Range(0, 300).Select(_ => (sbyte)(2 * random.Next(4) - 3)).ToArray();
        var discriminator = new float[60 * 4].Concat(sent.SelectMany(s => Enumerable.Repeat((float)TetraWaveform.Transition(s) / 4, 4))).ToArray();
        var symbols = new sbyte[TetraSymbols.MaxSymbols(discriminator.Length, 4 * TetraDecoder.SymbolRate)];

        var written = new TetraSymbols(4 * TetraDecoder.SymbolRate).Process(discriminator, symbols);

        Assert.Equal(sent[^100..], symbols[..written].TakeLast(100));
    }

    [Theory]
    [InlineData(6)]
    [InlineData(10)]
    public void DpmrBlockDecodesWhatItEncodes(int columns)
    {
        var random = new Random(columns);
        var data = Enumerable.Range(0, columns * 8 - (columns == 6 ? 7 : 8)).Select(_ => (byte)random.Next(2)).ToArray();
        var coded = new byte[12 * columns];
        DpmrCodes.EncodeBlock(data, coded, columns);

        // The first bit of each codeword is among the first `columns` bits on air.
        for (var i = 0; i < columns; i++) coded[i] ^= 1;
        var decoded = new byte[data.Length];
        Assert.True(DpmrCodes.DecodeBlock(coded, decoded, columns));
        Assert.Equal(data, decoded);
    }
}

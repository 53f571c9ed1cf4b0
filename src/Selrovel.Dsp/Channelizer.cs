/*
 * Holds a sliding block of the most recent BlockSize input samples and takes one forward FFT of it
 * per hop. That single spectrum is shared by every added channel, each of which pulls out its own
 * decimated output. Callers may Prime the overlap first, and must then pass exactly HopSize
 * samples to each Process call. Reset clears the history and also removes every channel.
 */
using System.Numerics;

namespace Selrovel.Dsp;

/// <summary>
/// Extracts several centred baseband channels from one wideband stream. Each
/// hop produces an independent decimated output block per added channel.
/// </summary>
public sealed class Channelizer
{
    private readonly Fft _fft;
    private readonly ComplexF[] _block;
    private readonly ComplexF[] _spectrum;
    private Channel[] _channels = [];
    private long _blockStart;

    public Channelizer(int blockSize, int overlap)
    {
        if (blockSize < 8 || !BitOperations.IsPow2(blockSize))
            throw new ArgumentOutOfRangeException(nameof(blockSize), blockSize,
                "Block size must be a power of two and at least 8.");

        if (overlap < 1 || overlap >= blockSize || !BitOperations.IsPow2(overlap))
            throw new ArgumentOutOfRangeException(nameof(overlap), overlap,
                "Overlap must be a power of two smaller than the block size.");

        BlockSize = blockSize;
        Overlap = overlap;
        _fft = new Fft(blockSize);
        _block = new ComplexF[blockSize];
        _spectrum = new ComplexF[blockSize];
        // The first block begins with Overlap samples of history that come before stream sample 0,
        // whether zeros or primed input, so it starts at -Overlap.
        _blockStart = -overlap;
    }

    public int BlockSize { get; }

    public int Overlap { get; }

    public int HopSize => BlockSize - Overlap;

    public ReadOnlySpan<ComplexF> Spectrum => _spectrum;

    public Channel AddChannel(ChannelSpec spec)
    {
        var channel = new Channel(spec, BlockSize, Overlap);
        // The array is replaced rather than resized, and channels extract in the order they were
        // added.
        _channels = [.._channels, channel];
        return channel;
    }

    public bool RemoveChannel(Channel channel)
    {
        if (!_channels.Contains(channel)) return false;
        // Channel is a class, so matching is by reference.
        _channels = _channels.Where(existing => existing != channel).ToArray();
        return true;
    }

    /// <summary>
    /// Loads the previous hop without transforming it. Call this before the
    /// first <see cref="Process"/> when streaming from a non-repeating source.
    /// </summary>
    public void Prime(ReadOnlySpan<ComplexF> overlapSamples)
    {
        if (overlapSamples.Length != Overlap)
            throw new ArgumentException(
                $"Expected exactly {Overlap} samples but got {overlapSamples.Length}.",
                nameof(overlapSamples));

        // Primed samples go into the block's tail, which the next Process moves to the front as
        // history.
        overlapSamples.CopyTo(_block.AsSpan(HopSize, Overlap));
    }

    public void Reset()
    {
        Array.Clear(_block);
        Array.Clear(_spectrum);
        _channels = [];
        _blockStart = -Overlap;
    }

    public void Process(ReadOnlySpan<ComplexF> hop)
    {
        if (hop.Length != HopSize)
            throw new ArgumentException(
                $"Expected exactly {HopSize} samples but got {hop.Length}.", nameof(hop));

        // The last Overlap samples of the previous block become the start of this one, and the new
        // hop fills the rest.
        _block.AsSpan(HopSize, Overlap).CopyTo(_block);
        hop.CopyTo(_block.AsSpan(Overlap));

        _block.CopyTo(_spectrum.AsSpan());
        _fft.Forward(_spectrum);

        foreach (var channel in _channels)
            channel.Extract(_spectrum, _blockStart);

        // Advances the absolute stream position that channels use for phase continuity.
        _blockStart += HopSize;
    }
}

using System;
using System.Linq;
using Selrovel.Dsp.Digital.M17;
using Selrovel.Dsp.Digital.Nxdn;
using Selrovel.Dsp.Digital.P25;

namespace Selrovel.Simulation.Digital;

/// <summary>
/// M17 four-level air interface: link setup and stream frames, convolutionally coded,
/// punctured, interleaved and randomized. Convolutional encoding reuses the Nxdn helper.
/// </summary>
public static class M17Frames
{
    /// <summary>
    /// Writes the low length bits of value MSB first, one bit per byte; higher bits are dropped, so
    /// a value wider than length is silently truncated.
    /// </summary>
    private static void Put(Span<byte> bits, int at, int length, long value)
    {
        for (int i = 0; i < length; i++)
        {
            bits[at + i] = (byte)((value >> (length - 1 - i)) & 1);
        }
    }

    /// <summary>The LSF type field: stream flag in bit 0, data type in bits 1-2, encryption from bit 3, CAN from bit 7.</summary>
    public static int VoiceType(int can = 7, int encryption = 0, int dataType = 2)
    {
        // With the defaults, 7 << 7 | 0 | 2 << 1 | 1 = 896 + 4 + 1 = 901 (0x385).
        return (can << 7) | (encryption << 3) | (dataType << 1) | 1;
    }

    /// <summary>
    /// The 240-bit link setup block: destination and source as 48-bit encoded addresses, a
    /// 16-bit type, a 112-bit meta-text, and the CRC over the preceding 224 bits.
    /// </summary>
    public static byte[] LinkSetup(long destination, long source, int type, byte[]? meta112 = null)
    {
        var block = new byte[240];
        Put(block, 0, 48, destination);
        Put(block, 48, 48, source);
        Put(block, 96, 16, type);
        // A null meta-text leaves bits 112-223 zero; a longer array overruns the CRC field or
        // throws, so it must be at most 112 bits.
        meta112?.CopyTo(block, 112);
        // The CRC covers only bits 0-223 and must be computed after the meta-text is copied in.
        Put(block, 224, 16, M17Codes.Crc16(block.AsSpan(0, 224)));
        return block;
    }

    /// <summary>The link setup frame: tail bits, convolutional code, P1 puncture to 368 bits.</summary>
    public static byte[] LsfPayload(byte[] lsf240)
    {
        // 240 LSF bits plus four zero tail bits, so the coder ends in the zero state.
        var type3 = new byte[244];
        lsf240.CopyTo(type3, 0);
        var coded = new byte[2 * type3.Length];
        NxdnCodes.ConvolutionalEncode(type3, coded);
        var punctured = new byte[368];
        // 244 bits give 488 coded bits; P1 must keep exactly 368 to fill the frame, so any other
        // count means the pattern and lengths disagree.
        int kept = M17Codes.Puncture(coded, punctured, M17Codes.P1);
        if (kept != 368)
        {
            throw new InvalidOperationException($"P1 left {kept} bits.");
        }
        return Finish(punctured);
    }

    /// <summary>
    /// A stream frame: a 40-bit chunk of the link setup and its 3-bit counter in four
    /// Golay(24,12) words, then the frame number and 128-bit payload, convolutionally coded
    /// and P2-punctured to 272 bits.
    /// </summary>
    public static byte[] StreamPayload(byte[] lsf240, int counter, int frameNumber, byte[] payload128)
    {
        var type3 = new byte[48];
        // Counter 0..5 selects one of six 40-bit chunks, covering all 240 LSF bits; a counter of 6
        // or more reads past the block and throws.
        lsf240.AsSpan(40 * counter, 40).CopyTo(type3);
        Put(type3, 40, 3, counter);
        var coded = new byte[368];
        for (int block = 0; block < 4; block++)
        {
            int codeword = 0;
            for (int i = 0; i < 12; i++)
            {
                // Each Golay word takes 12 consecutive bits MSB first; four words cover the 40 LSF
                // bits, 3 counter bits and 5 zero bits.
                codeword = (codeword << 1) | type3[12 * block + i];
            }
            Put(coded, 24 * block, 24, P25Codes.Golay24Encode(codeword));
        }

        // 16-bit frame number + 128 payload bits + 4 zero tail bits = 148.
        var field = new byte[148];
        Put(field, 0, 16, frameNumber);
        payload128.CopyTo(field, 16);
        var encoded = new byte[2 * field.Length];
        NxdnCodes.ConvolutionalEncode(field, encoded);
        // Golay words fill bits 0-95; the punctured 296 coded bits must fill exactly the remaining
        // 272 bits (368 - 96).
        int kept = M17Codes.Puncture(encoded, coded.AsSpan(96), M17Codes.P2);
        if (kept != 272)
        {
            throw new InvalidOperationException($"P2 left {kept} bits.");
        }
        return Finish(coded);
    }

    /// <summary>
    /// Interleaving must precede randomizing; both work on the full 368 bits.
    /// </summary>
    private static byte[] Finish(byte[] type3)
    {
        var frame = new byte[368];
        M17Codes.Interleave(type3, frame);
        M17Codes.Randomize(frame);
        return frame;
    }

    /// <summary>
    /// The last eight symbols of the sync word, then 184 payload symbols.
    /// </summary>
    public static sbyte[] Frame(string word, byte[] payload368)
    {
        var symbols = DigitalFrames.Word(word).Symbols;
        var burst = new sbyte[192];
        // Only the last eight sync symbols lead each 192-symbol frame: 8 + 184 = 192.
        symbols.AsSpan(symbols.Length - 8).CopyTo(burst);
        for (int s = 0; s < 184; s++)
        {
            // Bit pairs map MSB first to one dibit symbol, so 368 bits give 184 symbols.
            burst[8 + s] = Selrovel.Dsp.Digital.SyncPatterns.SymbolOf((payload368[2 * s] << 1) | payload368[2 * s + 1]);
        }
        return burst;
    }

    /// <summary>
    /// Preamble, LSF, voice frames (the last carrying the terminator bit), then the
    /// end-of-transmission marker. The link information counter of the stream frames
    /// cycles through 0..5.
    /// </summary>
    public static sbyte[] Transmission(
        long destination,
        string source,
        int frames,
        int can = 7,
        int encryption = 0,
        System.Collections.Generic.IReadOnlyList<byte[]>? payloads = null,
        bool markLast = true,
        bool endMarker = true,
        int seed = 6)
    {
        var random = new Random(seed);
        var lsf = LinkSetup(destination, M17Codes.Address(source), VoiceType(can, encryption));
        var list = new System.Collections.Generic.List<sbyte>();
        for (int s = 0; s < 192; s++)
        {
            // 192 alternating +3/-3 symbols form the preamble ahead of the LSF.
            list.Add(s % 2 == 0 ? (sbyte)3 : (sbyte)-3);
        }
        list.AddRange(Frame("M17 LSF", LsfPayload(lsf)));

        for (int frame = 0; frame < frames; frame++)
        {
            // Supplied payloads are reused cyclically; without them each frame draws 128 random
            // bits, so output depends on the seed.
            var payload = payloads is { Count: > 0 }
                ? payloads[frame % payloads.Count]
                : Enumerable.Range(0, 128).Select(_ => (byte)random.Next(2)).ToArray();
            // The frame number keeps 15 bits and wraps at 32768; bit 15 marks the last frame only
            // when markLast is set.
            int frameNumber = (frame & 0x7FFF) | ((markLast && frame == frames - 1) ? 0x8000 : 0);
            // The LSF chunk counter follows the frame index modulo 6.
            list.AddRange(Frame("M17 Stream", StreamPayload(lsf, frame % 6, frameNumber, payload)));
        }

        if (endMarker)
        {
            var eot = DigitalFrames.Word("M17 EoT").Symbols;
            // The end marker is the EoT word repeated 24 times.
            for (int b = 0; b < 24; b++)
            {
                list.AddRange(eot);
            }
        }
        return list.ToArray();
    }

    /// <summary>Base-40 textual form, for callers that already hold a callsign string.</summary>
    public static sbyte[] Transmission(
        string destination, string source, int frames,
        int can = 7, int encryption = 0,
        System.Collections.Generic.IReadOnlyList<byte[]>? payloads = null,
        bool markLast = true, bool endMarker = true, int seed = 6)
    {
        // The textual destination is encoded with the same address function as the source.
        return Transmission(M17Codes.Address(destination), source, frames, can, encryption, payloads, markLast, endMarker, seed);
    }
}

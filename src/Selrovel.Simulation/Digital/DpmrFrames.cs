using Selrovel.Dsp.Digital;
using Selrovel.Dsp.Digital.Dpmr;

namespace Selrovel.Simulation.Digital;

/// <summary>Assembles dPMR frame streams.</summary>
public static class DpmrFrames
{
    private static byte[] SyncBits(string name)
    {
        var pattern = DigitalFrames.Word(name).Symbols;
        var bits = new byte[pattern.Length * 2];
        for (var index = 0; index < pattern.Length; index++)
        {
            var couple = DmrFrames.DibitOf(pattern[index]);
            bits[2 * index] = (byte)(couple >> 1);
            bits[2 * index + 1] = (byte)(couple & 1);
        }
        return bits;
    }

    private static void Put(byte[] bits, int at, int length, long value)
    {
        for (var index = 0; index < length; index++)
            bits[at + index] = (byte)((value >> (length - 1 - index)) & 1);
    }

    /// <summary>The 72 header message bits: type, called and calling IDs, call mode and flags.</summary>
    public static byte[] Message(int type, int called, int calling, int mode = 0, bool broadcast = false, bool emergency = false)
    {
        var message = new byte[72];
        Put(message, 0, 4, type);
        Put(message, 4, 24, called);
        Put(message, 28, 24, calling);
        Put(message, 52, 3, mode);
        Put(message, 55, 2, 0);                                  // dealer area
        Put(message, 57, 2, broadcast ? 0 : 1);                  // 01 individual
        Put(message, 59, 1, emergency ? 1 : 0);
        return message;
    }

    /// <summary>A header frame: 72-bit preamble, FS1 sync, the 120-bit coded header, 24-bit channel code, the header again.</summary>
    public static byte[] HeaderFrame(byte[] message72, int channelCode, Random random)
    {
        // Six 64-bit blocks: 72 preamble, 48 FS1, 120 header, 24 channel code, 120 header again,
        // 384 bits.
        var frame = new byte[64 * 6];
        for (var index = 0; index < 72; index += 4)
            Put(frame, index, 4, 7);
        SyncBits("dPMR FS1").CopyTo(frame.AsSpan(72));
        var block = new byte[120];
        DpmrCodes.EncodeBlock(message72, block, 10);
        block.CopyTo(frame.AsSpan(120));
        Put(frame, 240, 24, channelCode);
        block.CopyTo(frame.AsSpan(264));
        return frame;
    }

    /// <summary>One payload frame of a four-frame superframe: frame number + a 12-bit half of the called (frames 0, 1) or
    /// calling (frames 2, 3) ID in the coded block, randomised payload around it.</summary>
    public static byte[] PayloadFrame(int frameNumber, int called, int calling, int channelCode, Random random,
                                      int mode = 0, bool broadcast = false, bool emergency = false)
    {
        var frame = new byte[64 * 6];
        // Even frames start with FS2 and odd frames with the channel code, both 24 bits at the
        // same place.
        if (frameNumber % 2 == 0)
            SyncBits("dPMR FS2").CopyTo(frame.AsSpan(0));   // even frames carry FS2; odd frames the channel code
        else
            Put(frame, 0, 24, channelCode);
        var content = new byte[41];                              // frame number, ID half, mode, flags, random fill
        Put(content, 0, 2, frameNumber);
        // Frames 0 and 1 carry the high and low 12 bits of the called ID, frames 2 and 3 those of
        // the calling ID; frame numbers above 3 fall to the last case.
        int lid = frameNumber switch { 0 => called >> 12, 1 => called & 0xFFF, 2 => calling >> 12, _ => calling & 0xFFF };
        Put(content, 2, 12, lid);
        Put(content, 14, 3, mode);
        Put(content, 17, 2, 0);                              // dealer area
        Put(content, 19, 2, broadcast ? 0 : 1);
        Put(content, 21, 1, emergency ? 1 : 0);
        for (var index = 23; index < 41; index++)
            content[index] = (byte)random.Next(2);
        var block = new byte[72];
        DpmrCodes.EncodeBlock(content, block, 6);
        block.CopyTo(frame.AsSpan(24));
        // Bits after the 24 header bits and the 72-bit block are random payload.
        for (var index = 96; index < 384; index++)
            frame[index] = (byte)random.Next(2);
        return frame;
    }

    /// <summary>The end frame: FS3 sync, then three Hamming codewords of an empty message and its CRC, sent twice and scrambled.</summary>
    public static byte[] EndFrame()
    {
        var frame = new byte[96];
        SyncBits("dPMR FS3").CopyTo(frame.AsSpan(0));
        // The CRC covers 17 zero bits, the empty message the end frame sends.
        var crc = DpmrCodes.Crc(new byte[17], 137, 7);
        var message = new byte[24];
        new byte[17].CopyTo(message, 0);
        Put(message, 17, 7, crc);
        var codewords = new byte[36];
        for (var part = 0; part < 3; part++)
        {
            var accumulator = 0;
            for (var index = 0; index < 8; index++)
                accumulator = (accumulator << 1) | message[part * 8 + index];
            var codeword = DpmrCodes.Hamming128Encode(accumulator);
            for (var index = 0; index < 12; index++)
                codewords[part * 12 + index] = (byte)((codeword >> (11 - index)) & 1);
        }
        var both = new byte[72];
        codewords.CopyTo(both, 0);
        // The three codewords go twice, back to back, before the whole 72 bits are scrambled
        // together.
        codewords.CopyTo(both, 36);
        DpmrCodes.Scramble(both);
        both.CopyTo(frame.AsSpan(24));
        return frame;
    }

    /// <summary>A whole transmission: header, superframes of four payload frames, end.</summary>
    public static sbyte[] Transmission(int called, int calling, int superframes, int channelCode = 5921370,
                                       int mode = 0, bool broadcast = false, bool emergency = false, int seed = 6)
    {
        var random = new Random(seed);
        var bits = new List<byte>(HeaderFrame(Message(0, called, calling, mode, broadcast, emergency), channelCode, random));
        for (var superframe = 0; superframe < superframes; superframe++)
            for (var number = 0; number < 4; number++)
                bits.AddRange(PayloadFrame(number, called, calling, channelCode, random, mode, broadcast, emergency));
        bits.AddRange(EndFrame());
        // Each bit pair becomes one four-level symbol, high bit first.
        var symbols = new sbyte[bits.Count / 2];
        for (var index = 0; index < symbols.Length; index++)
            symbols[index] = SyncPatterns.SymbolOf((bits[2 * index] << 1) | bits[2 * index + 1]);
        return symbols;
    }
}

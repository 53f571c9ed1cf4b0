namespace Selrovel.Dsp.Digital.P25;

/// <summary>
/// Where each field of a P25 phase 1 data unit sits: bit positions counted from the first sync
/// bit, two per symbol (the even position is the dibit's high bit). A status dibit follows every
/// 70 bits (bits 70 + 72k), and no field ever takes one.
/// </summary>
public static class P25Layout
{
    /// <summary>The 48 sync bits and the 64 NID bits come first, so a unit's fields start after
    /// 112 bits that are not status bits.</summary>
    const int FieldsStart = 112;

    /// <summary>The NID's 64 bits, most significant first.</summary>
    public static int[] Nid { get; } = Positions(48, 64);

    /// <summary>The header's 36 Golay (18,6) words: 648 bits straight after the NID.</summary>
    public static int[][] HeaderWords { get; } = Words(FieldsStart, 36, 18);

    /// <summary>The terminator's 12 Golay (24,12) words: 288 bits straight after the NID.</summary>
    public static int[][] TerminatorLinkControl { get; } = Words(FieldsStart, 12, 24);

    /// <summary>LDU1's 24 Hamming (10,6) link control words.</summary>
    public static int[][] Ldu1LinkControl { get; } = LduWords();

    /// <summary>LDU2's 24 Hamming (10,6) encryption sync words, placed as LDU1's link control.</summary>
    public static int[][] Ldu2EncryptionSync { get; } = LduWords();

    /// <summary>LDU1's nine 144-bit voice frames.</summary>
    public static int[][] Ldu1VoiceFrames { get; } = LduVoiceFrames();

    /// <summary>LDU2's nine 144-bit voice frames, placed as LDU1's.</summary>
    public static int[][] Ldu2VoiceFrames { get; } = LduVoiceFrames();

    // An LDU, after the NID: voice frames 1 and 2, then 40 bits of the coded word (four 10-bit
    // words) after each of frames 2 to 7, the 32 low-speed data bits after frame 8, then frame 9.
    const int VoiceBits = 144, GroupBits = 40, LowSpeedBits = 32;

    /// <summary>Where an LDU's <paramref name="frame"/> (0–8) starts, counted in bits that are not
    /// status bits.</summary>
    static int FrameStart(int frame) =>
        FieldsStart + frame * VoiceBits + Math.Clamp(frame - 1, 0, 6) * GroupBits + (frame == 8 ? LowSpeedBits : 0);

    static int[][] LduVoiceFrames()
    {
        var frames = new int[9][];
        for (var frame = 0; frame < 9; frame++)
            frames[frame] = Positions(Place(FrameStart(frame)), VoiceBits);
        return frames;
    }

    static int[][] LduWords()
    {
        var words = new int[24][];
        for (var group = 0; group < 6; group++)
        {
            var start = FrameStart(group + 1) + VoiceBits;
            for (var k = 0; k < 4; k++)
                words[4 * group + k] = Positions(Place(start + 10 * k), 10);
        }
        return words;
    }

    static int[][] Words(int start, int count, int length)
    {
        var words = new int[count][];
        for (var k = 0; k < count; k++)
            words[k] = Positions(Place(start + k * length), length);
        return words;
    }

    /// <summary>The bit position of the <paramref name="index"/>th bit that is not a status bit.</summary>
    static int Place(int index) => index + index / 70 * 2;

    /// <summary><paramref name="count"/> positions from <paramref name="first"/> on, status bits
    /// skipped.</summary>
    static int[] Positions(int first, int count)
    {
        var positions = new int[count];
        var position = first;
        for (var i = 0; i < count; i++)
        {
            if (position % 72 == 70) position += 2;
            positions[i] = position++;
        }
        return positions;
    }
}

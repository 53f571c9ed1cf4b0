using System.Globalization;

namespace Selrovel.Dsp;

/// <summary>
/// The DCS squelch code: 23-bit words at 134.4 b/s, twelve data bits (the nine code bits
/// and a fixed bit) followed by eleven check bits.
/// </summary>
public static class DcsCode
{
    public const double BitRate = 134.4;
    public const int WordLength = 23;

    /// <summary>
    /// 23 one bits, 0x7FFFFF.
    /// </summary>
    private const uint WordMask = (1 << WordLength) - 1;
    /// <summary>
    /// Encode's feedback constant. Changing it changes every word and stops received words from
    /// matching.
    /// </summary>
    private const uint Generator = 0xC75;
    /// <summary>
    /// Bit 11 set, bits 9 and 10 clear: the pattern TryRead requires above the nine code bits.
    /// </summary>
    private const uint FixedBits = 0x800;

    /// <summary>
    /// Must stay in ascending order for the binary search in Word. Every digit is 0 to 7, because
    /// Bits reads the digits as octal.
    /// </summary>
    private static readonly int[] Codes =
    {
        23,  25,  26,  31,  32,  36,  43,  47,
        51,  53,  54,  65,  71,  72,  73,  74,
        114, 115, 116, 122, 125, 131, 132, 134,
        143, 145, 152, 155, 156, 162, 165, 172,
        174, 205, 212, 223, 225, 226, 243, 244,
        245, 246, 251, 252, 255, 261, 263, 265,
        266, 271, 274, 306, 311, 315, 325, 331,
        332, 343, 346, 351, 356, 364, 365, 371,
        411, 412, 413, 423, 431, 432, 445, 446,
        452, 454, 455, 462, 464, 465, 466, 503,
        506, 516, 523, 526, 532, 546, 565, 606,
        612, 624, 627, 631, 632, 654, 662, 664,
        703, 712, 723, 731, 732, 734, 743, 754,
    };

    /// <summary>Which written code a word reads as, indexed by the nine code bits of the word.</summary>
    private static readonly int[] WrittenAs = MakeWrittenAs();

    /// <summary>The standard codes in ascending order.</summary>
    public static IReadOnlyList<int> StandardCodes => Codes;

    /// <summary>The three-digit code as it is written, for example <c>"023"</c>.</summary>
    public static string Format(int code)
        => code.ToString("000", CultureInfo.InvariantCulture);

    /// <summary>
    /// The transmitted word for a 3-digit code: the nine code bits and the fixed bit in the
    /// low twelve bits, the check bits above them. Throws if <paramref name="code"/> is not
    /// a standard code.
    /// </summary>
    public static uint Word(int code)
    {
        if (Array.BinarySearch(Codes, code) < 0)
            throw new ArgumentOutOfRangeException(nameof(code), code, "Not a standard DCS code.");
        return Encode(FixedBits | Bits(code));
    }

    /// <summary>
    /// Reads a 23-bit word. True only when bits 9 to 11 hold the fixed pattern, the check
    /// bits match and the nine code bits are a standard code.
    /// </summary>
    public static bool TryRead(uint word, out int code)
    {
        // The code bits, the fixed bits and the check bits must all agree, and nothing may be set
        // above bit 22. A table entry of 0 marks a non-standard code; 0 is never a standard code,
        // so it also serves as the failure value.
        uint data = word & 0xFFF;
        code = (data & ~0x1FFu) == FixedBits && word <= WordMask && Encode(data) == word
            ? WrittenAs[data & 0x1FF]
            : 0;
        return code != 0;
    }

    /// <summary>
    /// The code that some rotation of the bitwise inverse of this code's word reads as.
    /// </summary>
    public static int InverseOf(int code)
    {
        // Only the low 23 bits are kept after inversion.
        uint inverted = ~Word(code) & WordMask;
        for (int i = 0; i < WordLength; ++i)
        {
            // Rotates right by i within 23 bits. When i is 0 the left shift lands wholly above the
            // mask, leaving the word unrotated.
            uint rotated = (inverted >> i | inverted << (WordLength - i)) & WordMask;
            if (TryRead(rotated, out int match))
                return match;
        }
        // Reached only when none of the 23 rotations passes TryRead.
        throw new InvalidOperationException("The standard codes are closed under inversion.");
    }

    private static uint Encode(uint data)
    {
        // The register starts below 2^12 and stays there after each XOR. Each shift halves it, so
        // after twelve shifts the check value fits in 11 bits, placed at bits 12 to 22.
        uint register = data;
        for (int i = 0; i < 12; ++i)
        {
            if ((register & 1) != 0)
                register ^= Generator;
            register >>= 1;
        }
        return register << 12 | data;
    }

    /// <summary>
    /// The nine bits the three octal digits occupy: the first digit in bits 8..6,
    /// the second in 5..3, the third in 2..0.
    /// </summary>
    private static uint Bits(int code)
        => (uint)(code / 100 % 10 * 64 + code / 10 % 10 * 8 + code % 10);

    private static int[] MakeWrittenAs()
    {
        // One entry per 9-bit value; entries for non-standard codes stay 0.
        var table = new int[1 << 9];
        foreach (int code in Codes)
            table[(int)Bits(code)] = code;
        return table;
    }
}

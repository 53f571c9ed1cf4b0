using System;

namespace Selrovel.Dsp.Digital.Dmr;

/// <summary>The 72-bit Link Control signalling word.</summary>
/// <remarks>The opcode selects which of FID and the 56-bit field that follows mean anything; for
/// non-standard feature sets those depend on the FID too, so the raw fields are kept.</remarks>
public readonly record struct DmrLinkControl(
    bool Protected,
    int Opcode,
    int FeatureSet,
    long Data56)
{
    /// <summary>Group voice channel user.</summary>
    public const int GroupVoiceChannelUser = 0b000000;

    /// <summary>Unit to unit voice channel user.</summary>
    public const int UnitToUnitVoiceChannelUser = 0b000011;

    /// <summary>Talker alias header.</summary>
    public const int TalkerAliasHeader = 0b000100;

    /// <summary>Talker alias block 1.</summary>
    public const int TalkerAliasBlock1 = 0b000101;

    /// <summary>Talker alias block 2.</summary>
    public const int TalkerAliasBlock2 = 0b000110;

    /// <summary>Talker alias block 3.</summary>
    public const int TalkerAliasBlock3 = 0b000111;

    /// <summary>GPS position.</summary>
    public const int GpsInfo = 0b001000;

    /// <summary>Parses the 72 link-control bits, one bit per byte.
    /// Every multi-bit field is read most significant bit first.</summary>
    public static DmrLinkControl Parse(ReadOnlySpan<byte> bits)
    {
        // Exactly 72 bits, one per byte; any other length throws rather than parsing a truncated
        // or padded word.
        ArgumentOutOfRangeException.ThrowIfNotEqual(bits.Length, 72);

        // Reads a field most significant bit first, keeping only the low bit of each byte so stray
        // high bits in a byte never leak in.
        static long Field(ReadOnlySpan<byte> bits, int at, int length)
        {
            long value = 0;
            // Fifty-six bits fit a long with room to spare, so the shift never overflows; with
            // length 0 the value stays 0.
            for (var i = 0; i < length; i++) value = value << 1 | bits[at + i] & 1;
            return value;
        }

        // Bit 0 is the protect flag and bit 1 is skipped, so the opcode starts at bit 2; FID takes
        // bits 8 to 15 and the remaining 56 bits hold the data, for example bits 16 to 71.
        return new DmrLinkControl(
            Protected: bits[0] != 0,
            Opcode: (int)Field(bits, 2, 6),
            FeatureSet: (int)Field(bits, 8, 8),
            Data56: Field(bits, 16, 56));
    }

    /// <summary>Standard feature set - the one whose opcodes are defined by the standard.</summary>
    public bool IsStandard => FeatureSet == 0;

    /// <summary>A group or unit to unit voice channel user.</summary>
    public bool IsVoiceChannelUser => IsStandard
        && Opcode is GroupVoiceChannelUser or UnitToUnitVoiceChannelUser;

    /// <summary>A group call, as opposed to an individual one.</summary>
    public bool IsGroup => Opcode is GroupVoiceChannelUser;

    /// <summary>The 8-bit service options field.</summary>
    public int ServiceOptions => (int)((Data56 >> 48) & 0xff);

    /// <summary>Emergency call.</summary>
    public bool Emergency => (ServiceOptions & 0x80) is not 0;

    /// <summary>Private call.</summary>
    public bool Privacy => (ServiceOptions & 0x40) is not 0;

    /// <summary>Broadcast call.</summary>
    public bool Broadcast => (ServiceOptions & 0x08) is not 0;

    /// <summary>The 24-bit destination - talkgroup for group calls.</summary>
    public int Destination => (int)((Data56 >> 24) & 0xffffff);

    /// <summary>The 24-bit source unit ID.</summary>
    public int Source => (int)(Data56 & 0xffffff);

    /// <summary>A talker alias header, which announces the name.</summary>
    public bool IsTalkerAliasHeader => IsStandard && Opcode is TalkerAliasHeader;

    /// <summary>One of the talker alias blocks that follow the header.</summary>
    public bool IsTalkerAliasBlock =>
        IsStandard && Opcode is TalkerAliasBlock1 or TalkerAliasBlock2 or TalkerAliasBlock3;

    /// <summary>The 2-bit talker alias data format.</summary>
    public int AliasFormat => (int)((Data56 >> 54) & 0b11);

    /// <summary>The 5-bit alias length a header announces.</summary>
    public int AliasLength => (int)((Data56 >> 49) & 0b11111);

    /// <summary>The alias data bits: for a header the 49 below its format and length fields,
    /// otherwise the full 56 bits.</summary>
    public long AliasData => IsTalkerAliasHeader ? Data56 & ((1L << 49) - 1) : Data56;
}

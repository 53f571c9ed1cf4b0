namespace Selrovel.Dsp.Digital;

/// <summary>
/// The ideal symbols a protocol sends as a sync word, the symbol rate it is sent at, and how its
/// frames repeat: <see cref="FrameSymbols"/> symbols apart, for up to <see cref="MaxFrames"/> frames
/// between one sync and the next.
/// </summary>
public sealed record SyncPattern(DigitalProtocol Protocol, string Name, sbyte[] Symbols, int SymbolRate, int FrameSymbols, int MaxFrames) {
    /// <summary>Whether the word is sent as two-level bits, so that only the symbols' signs are compared.</summary>
    public bool TwoLevel { get; init; }

    /// <summary>Whether hearing this word can open a declaration of its standard.</summary>
    public bool Opens { get; init; } = true;

    /// <summary>How many wrong symbols the match tolerates, or negative for the tolerance
    /// <see cref="SyncDetector.ToleranceOf"/> derives from the word's length.</summary>
    public int Tolerance { get; init; } = -1;
}

/// <summary>The sync words the detector knows.</summary>
public static class SyncPatterns {
    /// <summary>The symbol a dibit sends as: 0 => +1, 1 => +3, 2 => -1 and 3 => -3.</summary>
    public static sbyte SymbolOf(int dibit) => dibit switch {
        1 => 3,
        0 => 1,
        2 => -1,
        _ => -3
    };

    /// <summary>The symbols a hex word sends as, two dibits per digit, most significant first.</summary>
    public static sbyte[] SymbolsOf(string hex) {
        // Each hex digit yields two symbols: the high dibit from its top two bits, then the low
        // dibit.
        ArgumentNullException.ThrowIfNull(hex);
        var symbols = new sbyte[hex.Length * 2];
        for (var i = 0; i < hex.Length; i++) {
            // A character that is not a hex digit makes Convert throw, so every table entry has to
            // be valid hex.
            var dibits = Convert.ToInt32(hex[i].ToString(), 16);
            symbols[2 * i] = SymbolOf(dibits >> 2);
            symbols[2 * i + 1] = SymbolOf(dibits & 3);
        }

        return symbols;
    }

    /// <summary>
    /// The symbols a bit string sends as, one per bit: 1 => +3 and 0 => -3.
    /// </summary>
    public static sbyte[] SymbolsOfBits(string bits) {
        ArgumentNullException.ThrowIfNull(bits);
        var symbols = new sbyte[bits.Length];
        for (var i = 0; i < bits.Length; i++) {
            // Any character other than '1' becomes -3.
            symbols[i] = bits[i] == '1' ? (sbyte)3 : (sbyte)-3;
        }

        return symbols;
    }

    /// <summary>
    /// The symbols a bit string sends as, one per pair of bits read as a dibit.
    /// </summary>
    public static sbyte[] SymbolsOfBitPairs(string bits) {
        ArgumentNullException.ThrowIfNull(bits);
        // Each symbol takes a pair of bits, so an odd length has no whole last symbol and is
        // rejected.
        ArgumentOutOfRangeException.ThrowIfNotEqual(bits.Length % 2, 0);
        var symbols = new sbyte[bits.Length / 2];
        for (var i = 0; i < symbols.Length; i++) {
            // Each pair reads as a dibit with the first bit high, then maps through SymbolOf, so
            // "10" is dibit 2 and gives -1.
            symbols[i] = SymbolOf(((bits[2 * i] - '0') << 1) | (bits[2 * i + 1] - '0'));
        }

        return symbols;
    }

    /// <summary>Every word the detector watches for.</summary>
    public static IReadOnlyList<SyncPattern> All { get; } = [
        new(DigitalProtocol.Dmr, "DMR BS voice", SymbolsOf("755FD7DF75F7"), 4800, 144, 12),
        new(DigitalProtocol.Dmr, "DMR BS data", SymbolsOf("DFF57D75DF5D"), 4800, 144, 12),
        new(DigitalProtocol.Dmr, "DMR MS voice", SymbolsOf("7F7D5DD57DFD"), 4800, 144, 12),
        new(DigitalProtocol.Dmr, "DMR MS data", SymbolsOf("D5D7F77FD757"), 4800, 144, 12),
        new(DigitalProtocol.Dmr, "DMR RC", SymbolsOf("77D55F7DFD77"), 4800, 144, 12),
        new(DigitalProtocol.Dmr, "DMR TS1 voice", SymbolsOf("5D577F7757FF"), 4800, 144, 12),
        new(DigitalProtocol.Dmr, "DMR TS1 data", SymbolsOf("F7FDD5DDFD55"), 4800, 144, 12),
        new(DigitalProtocol.Dmr, "DMR TS2 voice", SymbolsOf("7DFFD5F55D5F"), 4800, 144, 12),
        new(DigitalProtocol.Dmr, "DMR TS2 data", SymbolsOf("D7557F5FF7F5"), 4800, 144, 12),
        new(DigitalProtocol.P25, "P25", SymbolsOf("5575F5FF77FF"), 4800, 36, 24),
        new(DigitalProtocol.Nxdn, "NXDN 9600 FSW", [-3, 1, -3, 3, -3, -3, 3, 3, -1, 3], 4800, 192, 4),
        new(DigitalProtocol.Nxdn, "NXDN 4800 FSW", [-3, 1, -3, 3, -3, -3, 3, 3, -1, 3], 2400, 192, 4),
        new(DigitalProtocol.Dpmr, "dPMR FS1", SymbolsOf("57FF5F75D577"), 2400, 192, 4),
        new(DigitalProtocol.Dpmr, "dPMR FS2", SymbolsOf("5FF77D"), 2400, 384, 2),
        new(DigitalProtocol.Dpmr, "dPMR FS3", SymbolsOf("7DDFF5"), 2400, 192, 4),
        new(DigitalProtocol.Dpmr, "dPMR FS4", SymbolsOf("FD55F5DF7FDD"), 2400, 192, 4),
        new(DigitalProtocol.M17, "M17 LSF", SymbolsOf("7777777755F7"), 4800, 192, 2) {Tolerance = 1},
        new(DigitalProtocol.M17, "M17 Stream", SymbolsOf("FF5D"), 4800, 192, 2) { Opens = false },
        new(DigitalProtocol.M17, "M17 Packet", SymbolsOf("75FF"), 4800, 192, 2) { Opens = false },
        new(DigitalProtocol.M17, "M17 BERT", SymbolsOf("DF55"), 4800, 192, 2) { Opens = false },
        new(DigitalProtocol.M17, "M17 EoT", SymbolsOf("555D"), 4800, 8, 1) { Opens = false },
        // D-STAR sends two-level bits, so only the symbols' signs are compared.
        new(DigitalProtocol.DStar, "D-STAR header", SymbolsOfBits("1010101010101010111011001010000"), 4800, 756, 1) { TwoLevel = true, Tolerance = 1 },
        new(DigitalProtocol.DStar, "D-STAR voice sync", SymbolsOfBits("101010101011010001101000"), 4800, 2016, 2) { TwoLevel = true, Tolerance = 1 },
        new(DigitalProtocol.DStar, "D-STAR end", SymbolsOfBits("10101010101010100001001101011110"), 4800, 96, 1) { TwoLevel = true, Tolerance = 1 },
        new(DigitalProtocol.Tetra, "TETRA q", SymbolsOfBitPairs("1011011100000110101101"), 18000, 255, 4),
        new(DigitalProtocol.Tetra, "TETRA n", SymbolsOfBitPairs("1101000011101001110100"), 18000, 255, 4),
        new(DigitalProtocol.Tetra, "TETRA p", SymbolsOfBitPairs("0111101001000011011110"), 18000, 255, 4),
        new(DigitalProtocol.Tetra, "TETRA y", SymbolsOfBitPairs("11000001100111001110100111000001100111"), 18000, 255, 4),
        new(DigitalProtocol.Tetra, "TETRA frequency correction", SymbolsOfBitPairs(new string('1', 8) + new string('0', 64) + new string('1', 8)), 18000, 255, 4)
    ];
}

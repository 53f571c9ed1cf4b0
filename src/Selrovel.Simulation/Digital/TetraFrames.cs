using System;
using System.Linq;
using Selrovel.Dsp.Digital;
using Selrovel.Dsp.Digital.Tetra;

namespace Selrovel.Simulation.Digital;

/// <summary>
/// TETRA air interface: synchronisation and normal continuous bursts carrying coded,
/// interleaved and scrambled BSCH and SCH/HD blocks.
/// </summary>
public static class TetraFrames
{
    // Training sequences as bit strings.
    public const string Q = "1011011100000110101101";
    /// <summary>
    /// Bits expects each character to be '0' or '1'; other characters give out-of-range values.
    /// </summary>
    public const string N = "1101000011101001110100";
    public const string P = "0111101001000011011110";
    public const string Y = "11000001100111001110100111000001100111";

    public static byte[] Bits(string pattern)
    {
        var result = new byte[pattern.Length];
        for (int i = 0; i < pattern.Length; i++)
        {
            result[i] = (byte)(pattern[i] - '0');
        }
        return result;
    }

    private static void Put(byte[] bits, int at, int length, long value)
    {
        for (int i = 0; i < length; i++)
        {
            bits[at + i] = (byte)((value >> (length - 1 - i)) & 1);
        }
    }

    /// <summary>The 60-bit synchronisation PDU.</summary>
    public static byte[] SyncPdu(int mcc, int mnc, int colourCode, int systemCode = 3, int timeslot = 1, int frame = 18, int multiframe = 7, int sharing = 0)
    {
        var sync = new byte[60];
        Put(sync, 0, 4, systemCode);
        Put(sync, 4, 6, colourCode);
        // Timeslot is one-based in the argument and stored zero-based, so 1..4 fit the two bits.
        Put(sync, 10, 2, timeslot - 1);
        Put(sync, 12, 5, frame);
        Put(sync, 17, 6, multiframe);
        Put(sync, 23, 2, sharing);
        // Bits 25-30 and 55-59 stay zero.
        Put(sync, 31, 10, mcc);
        Put(sync, 41, 14, mnc);
        return sync;
    }

    /// <summary>
    /// BSCH: the sync PDU with CRC-16, rate-2/3 coded, interleaved with step 11 and
    /// scrambled with code 0.
    /// </summary>
    public static byte[] Bsch(byte[] sync60) => Coded(sync60, 11, extendedColourCode: 0);

    /// <summary>
    /// The 124-bit system information block: broadcast type, flag, main carrier, band,
    /// offset and duplex spacing.
    /// </summary>
    public static byte[] SysInfo(int mainCarrier, int band, int offset = 0, int duplexSpacing = 0)
    {
        var block = new byte[124];
        Put(block, 0, 2, 2);
        Put(block, 2, 2, 0);
        Put(block, 4, 12, mainCarrier);
        Put(block, 16, 4, band);
        Put(block, 20, 2, offset);
        Put(block, 22, 3, duplexSpacing);
        return block;
    }

    /// <summary>SCH/HD: the block with CRC-16, rate-2/3 coded, interleaved with step 101 and
    /// scrambled with the extended colour code.</summary>
    public static byte[] SchHd(byte[] block124, int extendedColourCode) => Coded(block124, 101, extendedColourCode);

    private static byte[] Coded(byte[] typeOne, int interleaveStep, int extendedColourCode)
    {
        // Type-one bits, 16 CRC bits, then 4 zero tail bits.
        var type2 = new byte[typeOne.Length + 16 + 4];
        typeOne.CopyTo(type2, 0);
        Put(type2, typeOne.Length, 16, TetraCodes.BlockCheck(typeOne));
        var mother = new byte[4 * type2.Length];
        TetraCodes.MotherEncode(type2, mother);
        // Mother code gives four bits per input; keeping 3 of 8 gives rate 2/3. For 60 bits: 80 →
        // 320 → 120; for 124: 144 → 576 → 216.
        var punctured = new byte[mother.Length * 3 / 8];
        TetraCodes.PunctureTwoThirds(mother, punctured);
        var interleaved = new byte[punctured.Length];
        TetraCodes.Interleave(punctured, interleaved, interleaveStep);
        TetraCodes.Scramble(interleaved, extendedColourCode);
        return interleaved;
    }

    /// <summary>
    /// A synchronisation burst: the tail of Q, two guard bits, the frequency correction
    /// field, the BSCH, the Y training, 30 random bits, block two, two guard bits and the
    /// head of Q.
    /// </summary>
    public static sbyte[] SyncBurst(byte[] bsch120, byte[] blockTwo216, Random random)
    {
        var symbols = new System.Collections.Generic.List<byte>();
        // Each burst opens with the last 12 bits of Q and closes with its first 10.
        symbols.AddRange(Bits(Q[10..]));
        symbols.AddRange(new byte[2]);
        // Frequency correction field: 8 ones, 64 zeros, 8 ones.
        symbols.AddRange(Enumerable.Repeat((byte)1, 8));
        symbols.AddRange(Enumerable.Repeat((byte)0, 64));
        symbols.AddRange(Enumerable.Repeat((byte)1, 8));
        symbols.AddRange(bsch120);
        symbols.AddRange(Bits(Y));
        symbols.AddRange(System.Linq.Enumerable.Range(0, 30).Select(_ => (byte)random.Next(2)));
        symbols.AddRange(blockTwo216);
        symbols.AddRange(new byte[2]);
        symbols.AddRange(Bits(Q[..10]));
        return Symbols(symbols);
    }

    /// <summary>
    /// A normal continuous burst with two blocks around the training sequence: P for two
    /// half slots, N otherwise, with random bits on either side.
    /// </summary>
    public static sbyte[] NormalBurst(byte[] blockOne216, byte[] blockTwo216, bool twoHalfSlots, Random random)
    {
        var symbols = new System.Collections.Generic.List<byte>();
        symbols.AddRange(Bits(Q[10..]));
        symbols.AddRange(new byte[2]);
        symbols.AddRange(blockOne216);
        symbols.AddRange(System.Linq.Enumerable.Range(0, 14).Select(_ => (byte)random.Next(2)));
        symbols.AddRange(Bits(twoHalfSlots ? P : N));
        symbols.AddRange(System.Linq.Enumerable.Range(0, 16).Select(_ => (byte)random.Next(2)));
        symbols.AddRange(blockTwo216);
        symbols.AddRange(new byte[2]);
        symbols.AddRange(Bits(Q[..10]));
        return Symbols(symbols);
    }

    public static sbyte[] Symbols(System.Collections.Generic.IReadOnlyList<byte> bits)
    {
        // An odd bit count drops its last bit.
        var symbols = new sbyte[bits.Count / 2];
        for (int i = 0; i < symbols.Length; i++)
        {
            symbols[i] = SyncPatterns.SymbolOf((bits[2 * i] << 1) | bits[2 * i + 1]);
        }
        return symbols;
    }

    /// <summary>
    /// Leading normal bursts of random blocks, the sync burst carrying the sync PDU and
    /// SCH/HD, then alternating two-half-slot bursts carrying SCH/HD in both blocks and
    /// single-slot bursts of random blocks.
    /// </summary>
    public static sbyte[] Transmission(int mcc, int mnc, int colourCode, int slots, int mainCarrier = 3600, int band = 3, int offset = 0, int seed = 13, int leadingSlots = 4)
    {
        var random = new Random(seed);
        byte[] Random216() => System.Linq.Enumerable.Range(0, 216).Select(_ => (byte)random.Next(2)).ToArray();
        // SCH/HD is built once and reused in every two-half-slot burst.
        int extended = TetraCodes.ExtendedColourCode(mcc, mnc, colourCode);
        var sch = SchHd(SysInfo(mainCarrier, band, offset), extended);
        var list = new System.Collections.Generic.List<sbyte>();
        for (int i = 0; i < leadingSlots; i++)
        {
            // Leading bursts contain no sync, so a receiver must find the sync burst rather than
            // lock on the first slot.
            list.AddRange(NormalBurst(Random216(), Random216(), twoHalfSlots: false, random));
        }
        list.AddRange(SyncBurst(Bsch(SyncPdu(mcc, mnc, colourCode)), sch, random));
        for (int i = 0; i < slots; i++)
        {
            list.AddRange(i % 2 == 0
                ? NormalBurst(sch, sch, twoHalfSlots: true, random)
                : NormalBurst(Random216(), Random216(), twoHalfSlots: false, random));
        }
        return list.ToArray();
    }
}

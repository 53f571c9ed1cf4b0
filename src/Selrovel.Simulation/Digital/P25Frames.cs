using System;
using System.Linq;
using Selrovel.Dsp.Digital;
using Selrovel.Dsp.Digital.P25;

namespace Selrovel.Simulation.Digital;

/// <summary>
/// P25 phase 1 air interface: header, LDU1, LDU2 and terminator units with their NID,
/// Reed-Solomon parity and per-word Golay or Hamming codes over random filler.
/// </summary>
public static class P25Frames
{
    /// <summary>Link control word: format, manufacturer ID, then the emergency flag and talkgroup or the target, and the source.</summary>
    public static byte[] LinkControl(bool group, int destination, int source, bool emergency = false)
    {
        var lc = new byte[72];
        // 0 selects the group layout below, 3 the unit-to-unit layout.
        Put(lc, 0, 8, group ? 0 : 3);   // group voice / unit to unit
        Put(lc, 8, 8, 0);               // standard manufacturer ID
        if (group)
        {
            // Bits 17-31 stay zero in the group layout.
            Put(lc, 16, 1, emergency ? 1 : 0);
            Put(lc, 32, 16, destination);
        }
        else
        {
            Put(lc, 24, 24, destination);
        }
        Put(lc, 48, 24, source);
        return lc;
    }

    /// <summary>
    /// Header data unit: message indicator, manufacturer ID 0, algorithm, key ID and
    /// talkgroup with Reed-Solomon parity, each hex symbol in a Golay(18,6) word.
    /// </summary>
    public static sbyte[] Header(
        int nac, int talkgroup, int algorithm = 128, int keyId = 0,
        Random? random = null, ulong mi = 0)
    {
        // Without a Random the filler uses seed 1, so a header alone is repeatable.
        var bits = Unit(nac, 0, 396, random ?? new Random(1));
        var field = new byte[120];
        PutIndicator(field, mi);
        Put(field, 72, 8, 0);
        Put(field, 80, 8, algorithm);
        Put(field, 88, 16, keyId);
        Put(field, 104, 16, talkgroup);
        // 20 info hex symbols plus parity, each 6 bits coded to 18; the layout decides how many
        // words are placed.
        PutWords(bits, P25Layout.HeaderWords, HexBits(field, 20, P25Codes.HeaderGenerator), 6, P25Codes.Golay18Encode, 18);
        return Symbols(bits);
    }

    /// <summary>Packs the bits into 6-bit hex symbols and appends the Reed-Solomon parity symbols.</summary>
    private static byte[] HexBits(byte[] bits, int infoHex, byte[] generator)
    {
        // infoHex times 6 must not exceed the field length, e.g. 20 × 6 = 120 bits for the header.
        var hex = new byte[infoHex + generator.Length];
        for (int fieldIndex = 0; fieldIndex < infoHex; fieldIndex++)
        {
            int value = 0;
            for (int i = 0; i < 6; i++)
            {
                value = (value << 1) | bits[6 * fieldIndex + i];
            }
            hex[fieldIndex] = (byte)value;
        }
        // Parity is written directly after the info symbols in the same array.
        P25Codes.ReedSolomonParity(hex.AsSpan(0, infoHex), generator, hex.AsSpan(infoHex));
        return hex;
    }

    private static void PutIndicator(byte[] info, ulong mi)
    {
        for (int i = 0; i < 64; i++)
        {
            // The 64-bit indicator fills bits 8-71 MSB first; bits 0-7 are left to the caller.
            info[8 + i] = (byte)((mi >> (63 - i)) & 1);
        }
    }

    /// <summary>
    /// LDU1: the link control word with Reed-Solomon parity, each hex symbol in a Hamming(10,6) word.
    /// </summary>
    public static sbyte[] Ldu1(int nac, byte[] linkControl72, Random? random = null)
    {
        var bits = Unit(nac, 5, 864, random ?? new Random(2));
        PutWords(bits, P25Layout.Ldu1LinkControl, HexBits(linkControl72, 12, P25Codes.LinkControlGenerator), 6, P25Codes.Hamming10Encode, 10);
        return Symbols(bits);
    }

    /// <summary>LDU2: message indicator, algorithm and key ID with Reed-Solomon parity, each hex symbol in a Hamming(10,6) word.</summary>
    public static sbyte[] Ldu2(int nac, int algorithm = 128, int keyId = 0, Random? random = null, ulong mi = 0)
    {
        var bits = Unit(nac, 10, 864, random ?? new Random(3));
        var field = new byte[96];
        PutIndicator(field, mi);
        Put(field, 72, 8, algorithm);
        Put(field, 80, 16, keyId);
        PutWords(bits, P25Layout.Ldu2EncryptionSync, HexBits(field, 16, P25Codes.EncryptionSyncGenerator), 6, P25Codes.Hamming10Encode, 10);
        return Symbols(bits);
    }

    /// <summary>
    /// TDU: sync and NID over random filler, 72 symbols.
    /// </summary>
    public static sbyte[] Terminator(int nac) => Symbols(Unit(nac, 3, 72, new Random(4)));

    /// <summary>
    /// TDULC: the link control word with Reed-Solomon parity, two hex symbols per
    /// Golay(24,12) word.
    /// </summary>
    public static sbyte[] TerminatorWithLinkControl(int nac, byte[] linkControl72)
    {
        var bits = Unit(nac, 15, 216, new Random(5));
        var hex = HexBits(linkControl72, 12, P25Codes.LinkControlGenerator);
        var words = new int[12];
        for (int i = 0; i < 12; i++)
        {
            // Two 6-bit hex symbols pack into one 12-bit Golay info word, so 24 hex symbols make
            // 12 words.
            words[i] = (hex[2 * i] << 6) | hex[2 * i + 1];
        }
        PutWords(bits, P25Layout.TerminatorLinkControl, words, 12, P25Codes.Golay24Encode, 24);
        return Symbols(bits);
    }

    /// <summary>
    /// A voice call: one header, then an LDU1 and an LDU2 for each superframe, then a
    /// terminator with link control.
    /// </summary>
    public static sbyte[] Message(int nac, byte[] linkControl72, int superframes, int talkgroup, int algorithm = 128, int keyId = 0, ulong mi = 0)
    {
        // One Random is shared by all units, so filler differs per unit yet the whole message
        // repeats for a given input; the TDULC still uses its own seed 5.
        var random = new Random(9);
        var list = new System.Collections.Generic.List<sbyte>(Header(nac, talkgroup, algorithm, keyId, random, mi));
        for (int i = 0; i < superframes; i++)
        {
            list.AddRange(Ldu1(nac, linkControl72, random));
            list.AddRange(Ldu2(nac, algorithm, keyId, random, mi));
        }
        list.AddRange(TerminatorWithLinkControl(nac, linkControl72));
        return list.ToArray();
    }

    /// <summary>
    /// Filler is drawn first so the sync, NID and status overwrites land on top of it.
    /// </summary>
    private static byte[] Unit(int nac, int duid, int symbols, Random random)
    {
        var bits = new byte[2 * symbols];
        // Random filler, then the 24-symbol sync and the 64-bit NID over it.
        for (int i = 0; i < bits.Length; i++)
        {
            bits[i] = (byte)random.Next(2);
        }
        var sync = DigitalFrames.Word("P25").Symbols;
        for (int i = 0; i < 24; i++)
        {
            // Sync symbols are turned back into dibits so they pass through the same symbol
            // mapping as the rest.
            int dibit = DmrFrames.DibitOf(sync[i]);
            bits[2 * i] = (byte)(dibit >> 1);
            bits[2 * i + 1] = (byte)(dibit & 1);
        }
        // The NAC takes the high bits and the 4-bit DUID the low four; NID bit positions come from
        // the layout, not in sequence.
        long nid = P25Codes.NidEncode((nac << 4) | duid);
        for (int i = 0; i < 64; i++)
        {
            bits[P25Layout.Nid[i]] = (byte)((nid >> (63 - i)) & 1);
        }
        // Status symbols, every 72 bits from bit 70, are zero.
        for (int i = 70; i < bits.Length; i += 72)
        {
            // Status pairs are zeroed last, so they override any filler, sync or NID bit at those
            // positions; coded words written later by callers can still overwrite them.
            bits[i] = 0;
            bits[i + 1] = 0;
        }
        return bits;
    }

    private static void PutWords(byte[] bits, int[][] layout, byte[] info, int infoBits, Func<int, int> encode, int wordBits)
    {
        PutWords(bits, layout, info.Select(hex => (int)hex).ToArray(), infoBits, encode, wordBits);
    }

    private static void PutWords(byte[] bits, int[][] layout, int[] info, int infoBits, Func<int, int> encode, int wordBits)
    {
        for (int index = 0; index < layout.Length; index++)
        {
            // The layout length sets how many words are written; info must have at least that many
            // entries.
            int word = encode(info[index]);
            for (int i = 0; i < wordBits; i++)
            {
                bits[layout[index][i]] = (byte)((word >> (wordBits - 1 - i)) & 1);
            }
        }
    }

    private static void Put(byte[] bits, int at, int length, long value)
    {
        for (int i = 0; i < length; i++)
        {
            bits[at + i] = (byte)((value >> (length - 1 - i)) & 1);
        }
    }

    private static sbyte[] Symbols(byte[] bits)
    {
        var symbols = new sbyte[bits.Length / 2];
        for (int i = 0; i < symbols.Length; i++)
        {
            symbols[i] = SyncPatterns.SymbolOf((bits[2 * i] << 1) | bits[2 * i + 1]);
        }
        return symbols;
    }
}

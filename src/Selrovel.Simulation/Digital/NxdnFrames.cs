using System;
using Selrovel.Dsp.Digital;
using Selrovel.Dsp.Digital.Nxdn;

namespace Selrovel.Simulation.Digital;

/// <summary>
/// NXDN air interface: LICH, SACCH and FACCH fields placed into scrambled 192-symbol frames.
/// </summary>
public static class NxdnFrames
{
    /// <summary>
    /// Same MSB-first bit writer as the other frame builders; values wider than length are
    /// truncated.
    /// </summary>
    private static void Put(byte[] bits, int at, int length, long value)
    {
        for (int i = 0; i < length; i++)
        {
            bits[at + i] = (byte)((value >> (length - 1 - i)) & 1);
        }
    }

    /// <summary>An 80-bit layer-3 message. A <paramref name="type"/> of 1 also carries the cipher type and key ID.</summary>
    public static byte[] Message(int type, bool group, int destination, int source, int cipher = 0, int keyId = 0)
    {
        var message = new byte[80];
        // Bits 0-1 and the gaps between fields stay zero.
        Put(message, 2, 6, type);
        // A group call writes 1 in the three-bit field, otherwise 4.
        Put(message, 16, 3, group ? 1 : 4);
        Put(message, 24, 16, source);
        Put(message, 40, 16, destination);
        if (type == 1)
        {
            // Cipher and key ID are written only for type 1; other types keep those bits zero.
            Put(message, 56, 2, cipher);
            Put(message, 58, 6, keyId);
        }
        return message;
    }

    /// <summary>
    /// One SACCH frame: structure, RAN and 18 message bits with a CRC-6, convolutionally
    /// coded, punctured to 60 bits and interleaved in 12 columns.
    /// </summary>
    public static byte[] Sacch(int structure, int ran, ReadOnlySpan<byte> messageQuarter18)
    {
        var data = new byte[36];
        Put(data, 0, 2, structure);
        Put(data, 2, 6, ran);
        // Message quarter occupies bits 8-25, so it must be exactly 18 bits; the CRC-6 covers bits
        // 0-25.
        messageQuarter18.CopyTo(data.AsSpan(8));
        int crc = NxdnCodes.Crc(data.AsSpan(0, 26), 103, 6);
        // Bits 32-35 stay zero after the CRC, so 36 bits code to 72 before puncturing to 60.
        Put(data, 26, 6, crc);

        var coded = new byte[72];
        NxdnCodes.ConvolutionalEncode(data, coded);
        var punctured = new byte[60];
        NxdnCodes.Puncture(coded, punctured, NxdnCodes.SacchKeepG1, NxdnCodes.SacchKeepG2);
        var interleaved = new byte[60];
        NxdnCodes.Interleave(punctured, interleaved, 12);
        return interleaved;
    }

    /// <summary>
    /// One 80-bit message plus CRC-12 in 96 bits, convolutional, punctured to 144, column 16.
    /// </summary>
    public static byte[] Facch(ReadOnlySpan<byte> message80)
    {
        var data = new byte[96];
        message80.CopyTo(data);
        // The CRC-12 is over the message alone; bits 92-95 stay zero.
        Put(data, 80, 12, NxdnCodes.Crc(message80, 6159, 12));
        var coded = new byte[192];
        NxdnCodes.ConvolutionalEncode(data, coded);
        var punctured = new byte[144];
        NxdnCodes.Puncture(coded, punctured, NxdnCodes.FacchKeepG1, NxdnCodes.FacchKeepG2);
        var interleaved = new byte[144];
        NxdnCodes.Interleave(punctured, interleaved, 16);
        return interleaved;
    }

    /// <summary>
    /// A 192-symbol frame: the sync word, the 16-bit LICH, 60 SACCH bits, random filler in
    /// bits 76-363, and the FACCH copies where the supplied halves are non-null. The
    /// symbols after the sync word are scrambled.
    /// </summary>
    public static sbyte[] Frame(string syncName, int lich7, byte[] sacch60, byte[]? firstHalf144, byte[]? secondHalf144, Random random)
    {
        // 364 bits = 182 symbols after the 10-symbol sync word.
        var bits = new byte[384 - 20];
        // The parity bit covers the top four LICH bits.
        int parityBit = ((lich7 >> 6) ^ (lich7 >> 5) ^ (lich7 >> 4) ^ (lich7 >> 3)) & 1;
        // Seven LICH bits plus parity; each of the eight is followed by a constant 1, giving 16
        // bits.
        int lich = (lich7 << 1) | parityBit;
        for (int i = 0; i < 8; i++)
        {
            bits[2 * i] = (byte)((lich >> (7 - i)) & 1);
            bits[2 * i + 1] = 1;
        }
        sacch60.CopyTo(bits, 16);
        // Filler is drawn before the FACCH copies so the random sequence is consumed the same way
        // whether or not halves are given.
        for (int i = 76; i < bits.Length; i++)
        {
            bits[i] = (byte)random.Next(2);
        }
        firstHalf144?.CopyTo(bits, 76);
        // The two halves fill bits 76-219 and 220-363 exactly.
        secondHalf144?.CopyTo(bits, 220);

        var symbols = new sbyte[192];
        DigitalFrames.Word(syncName).Symbols.CopyTo(symbols, 0);
        for (int i = 0; i < 182; i++)
        {
            symbols[10 + i] = SyncPatterns.SymbolOf((bits[2 * i] << 1) | bits[2 * i + 1]);
        }
        // Scrambling skips the sync word and is applied after symbol mapping.
        NxdnCodes.ScrambleSigns(symbols.AsSpan(10));
        return symbols;
    }

    /// <summary>
    /// A VCALL frame with the message in both FACCH halves, the given number of four-frame
    /// SACCH superframes, and a closing frame carrying a type 8 message.
    /// </summary>
    public static sbyte[] Transmission(
        string syncName, int ran, bool group, int destination, int source,
        int superframes, int cipher = 0, int seed = 8)
    {
        // Sets the top bit of the seven-bit LICH and the lowest option bit; functional and option
        // must fit in 2 bits each.
        int Lich(int functional, int option) => 0x40 | (functional << 3) | (option << 1) | 1;
        var random = new Random(seed);
        var vcall = Message(1, group, destination, source, cipher);
        var rcch = Message(8, group, destination, source);

        var list = new System.Collections.Generic.List<sbyte>();
        // Only the first 18 VCALL bits go in the opening SACCH; the FACCH halves carry the whole
        // message.
        list.AddRange(Frame(syncName, Lich(0, 0), Sacch(0, ran, vcall.AsSpan(0, 18)), Facch(vcall), Facch(vcall), random));

        for (int super = 0; super < superframes; super++)
        {
            for (int frame = 0; frame < 4; frame++)
            {
                // Structure counts down 3, 2, 1, 0 while the four quarters of the 80-bit message,
                // bits 0-71, are sent in order.
                int structure = 3 - frame;
                list.AddRange(Frame(syncName, Lich(2, 3), Sacch(structure, ran, vcall.AsSpan(frame * 18, 18)), null, null, random));
            }
        }

        list.AddRange(Frame(syncName, Lich(0, 0), Sacch(0, ran, rcch.AsSpan(0, 18)), Facch(rcch), Facch(rcch), random));
        return list.ToArray();
    }
}

using Selrovel.Dsp.Digital;
using Selrovel.Dsp.Digital.Dmr;

namespace Selrovel.Simulation.Digital;

/// <summary>Assembles DMR frames down to dibits.</summary>
public static class DmrFrames
{
    /// <summary>A 72-bit voice link control: group (LCO 0) or individual (LCO 3) call.</summary>
    public static byte[] VoiceLc(bool group, int destination, int source, int serviceOptions = 0)
    {
        var lc = new byte[72];
        var lco = group ? 0 : 3;                              // 6-bit LCO
        Put(lc, 0, 1, 0); Put(lc, 1, 1, 0);                  // two flag bits, clear
        Put(lc, 2, 6, lco);
        Put(lc, 8, 8, 0);                                    // feature set ID
        Put(lc, 16, 8, serviceOptions);
        Put(lc, 24, 24, destination);
        Put(lc, 48, 24, source);
        return lc;
    }

    /// <summary>The alias LCs for a station name: a header LC (LCO 4) then block LCs (LCO 5, 6, …).</summary>
    /// <remarks>At most 31 characters of 7 bits each, packed MSB-first: 49 bits in the header, the rest in 56-bit blocks.</remarks>
    public static System.Collections.Generic.List<byte[]> AliasLcs(string alias)
    {
        ArgumentOutOfRangeException.ThrowIfGreaterThan(alias.Length, 31);
        // 217 bits is 31 characters of 7 bits, the most the header and three blocks can carry.
        var name = new byte[217];
        for (var index = 0; index < alias.Length; index++)                   // MSB-first; pad with 0x00
            Put(name, index * 7, 7, alias[index] & 0x7F);
        var lcs = new System.Collections.Generic.List<byte[]>();

        var header = new byte[72];                                           // header: format, length + 49 bits
        Put(header, 2, 6, 4);
        Put(header, 16, 2, 0);
        Put(header, 18, 5, alias.Length);                                    // length in characters
        // Copying a fixed 49 bits works for short aliases too, because the unused bits of name
        // stay zero.
        name.AsSpan(0, 49).CopyTo(header.AsSpan(23));
        lcs.Add(header);

        // Characters past the header's 49 bits fill 56-bit blocks; 31 characters give 217 bits, so
        // (217 - 49) / 56 = 3 blocks.
        var blocks = (int)Math.Ceiling(Math.Max(0, alias.Length * 7 - 49) / 56.0);    // blocks of 56 bits each
        for (var block = 0; block < blocks; block++)
        {
            var lc = new byte[72];
            Put(lc, 2, 6, 5 + block);                                        // LCO 5, 6, …
            // The last block may read past the alias into the zero padding; 49 + 3 × 56 = 217
            // keeps it inside name.
            name.AsSpan(49 + block * 56, 56).CopyTo(lc.AsSpan(16));
            lcs.Add(lc);
        }
        return lcs;
    }

    /// <summary>
    /// Writes the low length bits of value MSB-first, one bit per byte; higher bits of value are
    /// dropped.
    /// </summary>
    private static void Put(byte[] bits, int at, int length, long value)
    {
        for (var index = 0; index < length; index++)
            bits[at + index] = (byte)((value >> (length - 1 - index)) & 1);
    }

    /// <summary>One data-sync burst: 96 info bits → BPTC(196,96) → 98 + 98 around the slot type and a 48-bit data sync.</summary>
    public static byte[] DataBurst(int colourCode, int dataType, byte[] info96)
    {
        var encoded = new byte[196];
        Bptc19696.Encode(info96, encoded);
        // Colour code in the top four bits, data type in the low four; the 20-bit codeword is
        // split 10 and 10 around the sync.
        var slot = DmrCodes.Golay20Encode((colourCode << 4) | dataType);
        var bits = new byte[264];
        // Layout: 98 info bits, 10 slot-type bits, 48 sync bits, 10 slot-type bits, 98 info bits,
        // 264 bits in all.
        encoded.AsSpan(0, 98).CopyTo(bits);
        for (var index = 0; index < 10; index++)
        {
            bits[98 + index] = (byte)((slot >> (19 - index)) & 1);
            bits[156 + index] = (byte)((slot >> (9 - index)) & 1);
        }
        SyncBits("DMR BS data").CopyTo(bits.AsSpan(108));
        encoded.AsSpan(98).CopyTo(bits.AsSpan(166));
        return ToDibits(bits);
    }

    /// <summary>A 72-bit link control → 96-bit LC header/terminator content.</summary>
    public static byte[] LcWithParity(byte[] lc72, int dataType)
    {
        var bytes = new byte[12];
        for (var index = 0; index < 72; index++)
            bytes[index / 8] = (byte)((bytes[index / 8] << 1) | lc72[index]);
        DmrCodes.Rs129Parity(bytes.AsSpan(0, 9), bytes.AsSpan(9));
        // The parity mask depends on the data type, so a header (1) and a terminator (2) carry
        // different parity for the same LC.
        var mask = dataType == 1 ? 0x96 : 0x99;
        bytes[9] ^= (byte)mask;
        bytes[10] ^= (byte)mask;
        bytes[11] ^= (byte)mask;
        var bits = new byte[96];
        for (var index = 0; index < 96; index++)
            bits[index] = (byte)((bytes[index / 8] >> (7 - index % 8)) & 1);
        return bits;
    }

    /// <summary>A CSBK block (opcode + 64 data bits) → its 96-bit CRC-masked form.</summary>
    public static byte[] CsbkBits(int opcode, byte[] data8)
    {
        var bytes = new byte[12];
        // The top bit is set and the opcode keeps its low six bits; byte 1 stays zero.
        bytes[0] = (byte)(0x80 | (opcode & 0x3F));
        bytes[1] = 0x00;
        data8.CopyTo(bytes, 2);
        // The CRC covers the first ten bytes and is then XORed with 0xA5A5 before it is stored
        // big-endian.
        var crc = DmrCodes.CrcCcitt(bytes.AsSpan(0, 10)) ^ 0xA5A5;
        bytes[10] = (byte)(crc >> 8);
        bytes[11] = (byte)crc;
        var bits = new byte[96];
        for (var index = 0; index < 96; index++)
            bits[index] = (byte)((bytes[index / 8] >> (7 - index % 8)) & 1);
        return bits;
    }

    /// <summary>One voice burst: 264 bits around a 48-bit voice sync or an embedded signalling field.</summary>
    public static byte[] VoiceBurst(Random random, bool sync, int colourCode = 1, int lcss = 0,
                                    byte[]? fragment32 = null, byte[]? voice216 = null)
    {
        var bits = new byte[264];
        // Bits not overwritten below stay random, so the same seed gives the same burst.
        for (var index = 0; index < 264; index++)
            bits[index] = (byte)random.Next(2);
        if (voice216 != null)                                  // 216 vocoder bits around the centre field
        {
            voice216.AsSpan(0, 108).CopyTo(bits);
            voice216.AsSpan(108, 108).CopyTo(bits.AsSpan(156));
        }
        if (sync)
            SyncBits("DMR BS voice").CopyTo(bits.AsSpan(108));
        else
        {
            // Colour code above the two LCSS bits; the 16-bit codeword is split into 8 bits before
            // and 8 after the 32-bit fragment.
            var slot = DmrCodes.Qr16Encode((colourCode << 3) | lcss);
            for (var index = 0; index < 8; index++)
            {
                bits[108 + index] = (byte)((slot >> (15 - index)) & 1);
                bits[148 + index] = (byte)((slot >> (7 - index)) & 1);
            }
            (fragment32 ?? new byte[32]).CopyTo(bits.AsSpan(116));
        }
        return ToDibits(bits);
    }

    /// <summary>A CACH for the given channel with an empty payload → its 12 dibits.</summary>
    public static byte[] CachDibits(int channel, int lcss = 0)
    {
        var info = new byte[24];
        Cach.Encode(true, channel, lcss, new byte[17], info);
        return ToDibits(info);
    }

    private static byte[] SyncBits(string name)
    {
        var pattern = DigitalFrames.Word(name).Symbols;
        var bits = new byte[48];
        for (var index = 0; index < 24; index++)
        {
            var couple = DibitOf(pattern[index]);
            bits[2 * index] = (byte)(couple >> 1);
            bits[2 * index + 1] = (byte)(couple & 1);
        }
        return bits;
    }

    /// <summary>
    /// Maps a channel level to its dibit: +3 → 01, +1 → 00, -1 → 10, and anything else, -3
    /// included, to 11.
    /// </summary>
    public static int DibitOf(sbyte symbol) => symbol switch { 3 => 1, 1 => 0, -1 => 2, _ => 3 };

    private static byte[] ToDibits(byte[] bits)
    {
        // An odd trailing bit is dropped.
        var dibits = new byte[bits.Length / 2];
        for (var index = 0; index < dibits.Length; index++)
            dibits[index] = (byte)((bits[2 * index] << 1) | bits[2 * index + 1]);
        return dibits;
    }

    /// <summary>One voice transmission: a voice LC header burst, then per superframe a voice-sync burst, four bursts of
    /// embedded LC and a plain voice burst, then the terminator(s).</summary>
    /// <remarks>Each burst is followed by an idle burst on the other slot.</remarks>
    public static sbyte[] Transmission(byte[] voiceLc, int superframes,
                                       System.Collections.Generic.IReadOnlyList<byte[]>? embedded = null,
                                       int colourCode = 1, int seed = 5, System.Collections.Generic.IReadOnlyList<byte[]>? voiceFrames72 = null,
                                       int terminators = 1)
    {
        // At least one terminator must close the transmission.
        ArgumentOutOfRangeException.ThrowIfLessThan(terminators, 1);
        var random = new Random(seed);
        var dibits = new System.Collections.Generic.List<byte>();
        // The idle burst is built once and reused after every burst.
        var idle = DataBurst(colourCode, 9, IdleBits());
        var vocFrame = 0;
        void Burst(byte[] burst1)
        {
            dibits.AddRange(CachDibits(1));                    // CACH, then this slot's burst
            dibits.AddRange(burst1);
            dibits.AddRange(CachDibits(2));                    // CACH, then an idle burst on the other slot
            dibits.AddRange(idle);
        }
        byte[]? DispatcherVoice()
        {
            if (voiceFrames72 == null || voiceFrames72.Count == 0) return null;
            var voice216 = new byte[216];                      // three consecutive 72-bit frames
            for (var part = 0; part < 3; part++)
                voiceFrames72[vocFrame++ % voiceFrames72.Count].CopyTo(voice216, part * 72);
            return voice216;
        }
        Burst(DataBurst(colourCode, 1, LcWithParity(voiceLc, 1)));                 // voice header
        for (var index = 0; index < superframes; index++)
        {
            // With no embedded list, each superframe embeds the voice LC itself; otherwise the
            // list is cycled.
            var lc = embedded is { Count: > 0 } ? embedded[index % embedded.Count] : voiceLc;
            var signalling = new byte[128];
            EmbeddedSignalling.Encode(lc, signalling);
            Burst(VoiceBurst(random, sync: true, voice216: DispatcherVoice()));      // A: voice sync
            int[] lcss = [1, 3, 3, 2];                         // B–E: LC start, two continues, LC stop
            for (var burst = 0; burst < 4; burst++)
                Burst(VoiceBurst(random, sync: false, colourCode, lcss[burst],
                                 signalling.AsSpan(burst * 32, 32).ToArray(), DispatcherVoice()));
            Burst(VoiceBurst(random, sync: false, colourCode, 0, voice216: DispatcherVoice()));              // F: voice
        }
        for (var terminator = 0; terminator < terminators; terminator++)                           // voice terminator(s)
            Burst(DataBurst(colourCode, 2, LcWithParity(voiceLc, 2)));
        return dibits.Select(d => SyncPatterns.SymbolOf(d)).ToArray();
    }

    /// <summary>A 16-bit system code: model, network, site and parity bits, with the site width set by the model.</summary>
    public static int SystemCode(int model, int net, int site, int par)
    {
        // The site field gets 3, 5, 8 or 10 bits by model, and the network takes the bits above
        // it; values are not masked, so a too-large site spills into the network.
        int siteBits = model switch { 0 => 3, 1 => 5, 2 => 8, _ => 10 };
        // Example: model 1, net 2, site 3, par 0 gives (1 << 14) | (((2 << 5) | 3) << 2) = 0x4000
        // | 0x10C = 0x410C.
        return (model << 14) | (((net << siteBits) | site) << 2) | par;
    }

    /// <summary>An 8-byte ALOHA body: version, registration/backoff, the 16-bit system code, a 24-bit address.</summary>
    public static byte[] AlohaData(int systemCode, int version = 1, bool registration = true, int backoff = 1, int address = 0)
        => [(byte)(version << 2), 0x00, (byte)((registration ? 0x10 : 0) | backoff),
            (byte)(systemCode >> 8), (byte)systemCode, (byte)(address >> 16), (byte)(address >> 8), (byte)address];

    /// <summary>An 8-byte broadcast announcement body: announcement type, registration/backoff, system code.</summary>
    public static byte[] BroadcastData(int announcementType, int systemCode, bool registration = true, int backoff = 1)
        => [(byte)(announcementType << 3), 0x00, (byte)((registration ? 0x10 : 0) | backoff),
            (byte)(systemCode >> 8), (byte)systemCode, 0x00, 0x00, 0x00];

    /// <summary>An 8-byte grant body: 12-bit channel number, slot, emergency flag, 24-bit target and source addresses.</summary>
    public static byte[] GrantData(int channel, int slot, int target, int source, bool emergency = false)
        => [(byte)(channel >> 4), (byte)(((channel & 0xF) << 4) | ((slot - 1) << 3) | (emergency ? 2 : 0)),
            (byte)(target >> 16), (byte)(target >> 8), (byte)target, (byte)(source >> 16), (byte)(source >> 8), (byte)source];

    /// <summary>A control channel: CACH + CSBK bursts, with an idle burst on the other slot between them.</summary>
    public static sbyte[] ControlChannel(int colourCode, System.Collections.Generic.IReadOnlyList<byte[]> csbks96, int bursts)
    {
        var dibits = new System.Collections.Generic.List<byte>();
        var idle = DataBurst(colourCode, 9, IdleBits());
        for (var index = 0; index < bursts; index++)
        {
            dibits.AddRange(CachDibits(1));                    // CACH, then the CSBK burst
            // Bursts beyond the CSBK list length reuse it from the start; an empty list makes the
            // modulo throw.
            dibits.AddRange(DataBurst(colourCode, 3, csbks96[index % csbks96.Count]));
            dibits.AddRange(CachDibits(2));                    // CACH, then an idle burst
            dibits.AddRange(idle);
        }
        return dibits.Select(d => SyncPatterns.SymbolOf(d)).ToArray();
    }

    /// <summary>A channel with nothing to say: CACH and idle bursts only, alternating over both slots.</summary>
    public static sbyte[] IdleChannel(int colourCode, int bursts)
    {
        var dibits = new System.Collections.Generic.List<byte>();
        var idle = DataBurst(colourCode, 9, IdleBits());
        for (var index = 0; index < bursts; index++)
        {
            // CACH alternates between channels 1 and 2 so both slots appear idle.
            dibits.AddRange(CachDibits(index % 2 + 1));        // both slots in turn
            dibits.AddRange(idle);
        }
        return dibits.Select(d => SyncPatterns.SymbolOf(d)).ToArray();
    }

    /// <summary>The 96 info bits of an idle burst.</summary>
    public static byte[] IdleBits()
        => "111111111000001111011111000101110011001000001001010011101101000111100111110011011000101010010001".Select(c => (byte)(c - '0')).ToArray();
}

using Selrovel.Dsp.Digital.Nxdn;

namespace Selrovel.Dsp.Digital.M17;

/// <summary>
/// M17. A frame is an 8-symbol sync word followed by a 184-symbol payload. The payload's dibits are
/// derandomized and deinterleaved, then decoded according to the kind the sync word names. A payload that
/// fails is tried once more under the opposite polarity, as the complementary kind. An 8-symbol word that
/// stands alone ends the call.
/// </summary>
public sealed class M17Decoder
{
    public const int SyncSymbols = 8;
    public const int PayloadSymbols = 184;

    private const int RingLength = 1024;                // more than two payloads
    private const int LsfCodedBits = 488;               // 244 bits at rate 1/2, punctured to 368
    private const int StreamCodedBits = 296;            // 148 bits at rate 1/2, punctured to 272

    private readonly byte[] _ring = new byte[RingLength];
    private readonly byte[] _bits = new byte[368];      // one frame's payload, derandomized
    private readonly byte[] _type3 = new byte[368];     // the same, deinterleaved
    private readonly byte[] _coded = new byte[LsfCodedBits];
    private readonly byte[] _decoded = new byte[244];   // one decoded block: 240 data bits and 4 tail bits
    private readonly byte[] _chunks = new byte[240];    // LSF chunks, until all 6 have arrived
    private readonly byte[] _voice = new byte[128];
    private readonly NxdnCodes _viterbi = new();

    private long _count;
    private long _frameStart = -1;
    private SyncPattern? _word;
    private bool _wordInverted;
    private long _lastGoodFrame = long.MinValue;

    private int _chunkMask;
    private int _type;
    private long _destination = -1;
    private long _source = -1;
    private bool _hasCall;
    private bool _ended;
    private string _destinationText = "";
    private string _sourceText = "";

    /// <summary>Advances whenever <see cref="Call"/> might have changed, so a reader can cache it.</summary>
    public int Version { get; private set; }

    public bool IsLive => _hasCall && _count - _lastGoodFrame <= 9600;

    public IVoiceFrameSink? VoiceFrames { get; set; }

    public M17Call? Call => _hasCall ? new M17Call(
        _destinationText,
        _sourceText,
        _destination == 0xFFFFFFFFFFFF,
        _type >> 1 & 0b11,
        _type >> 3 & 0b11,
        _type >> 7 & 0b1111,
        (_type & 1) != 0,
        _ended) : null;

    public int LinkSetups { get; private set; }
    public int StreamFrames { get; private set; }
    public int PacketFrames { get; private set; }
    public int BertFrames { get; private set; }
    public int LateEntries { get; private set; }
    public int FailedFrames { get; private set; }

    public void Reset()
    {
        _frameStart = -1;
        _chunkMask = 0;
        _hasCall = false;
        _ended = false;
        _destination = _source = -1;
        Version++;
    }

    public void Add(sbyte symbol, SyncDetector sync)
    {
        ArgumentNullException.ThrowIfNull(sync);

        // Maps each 4-level symbol to its dibit: +3 to 01, +1 to 00, -1 to 10 and anything else
        // (-3) to 11. Flipping the polarity then only toggles the high bit.
        _ring[_count % RingLength] = symbol switch { 3 => 0b01, 1 => 0b00, -1 => 0b10, _ => 0b11 };
        _count++;

        // The detector must report this very symbol as the end of a sync word, so a stale
        // detection never restarts a frame.
        if (sync.LastSyncAt == _count && sync.LastSync is { Protocol: DigitalProtocol.M17 } word)
        {
            // A lone 8-symbol word marks end of transmission, so it closes the call and drops any
            // frame still being gathered.
            if (word.FrameSymbols == SyncSymbols)
            {
                End();
                _frameStart = -1;
            }
            else
            {
                _frameStart = _count;
                _word = word;
                _wordInverted = sync.Inverted;
            }
        }

        // The payload's last symbol has just come in, so all 184 are still inside the 1024-symbol
        // ring.
        if (_frameStart >= 0 && _count == _frameStart + PayloadSymbols)
        {
            Decode();
            _frameStart = -1;
        }
    }

    private void Decode()
    {
        var kind = _word!.Name;
        // A payload that fails under the detected polarity is tried once under the opposite
        // polarity, read as the complementary kind. Only when both fail does the frame count as
        // failed.
        if (!TryDecode(_wordInverted, kind))
            if (!TryDecode(!_wordInverted, Complement(kind)))
                FailedFrames++;
    }

    /// <summary>The kind whose sync word is the inverse of the given kind's.</summary>
    private static string Complement(string kind) => kind switch
    {
        "M17 LSF" => "M17 Stream",
        "M17 Stream" => "M17 LSF",
        "M17 Packet" => "M17 BERT",
        _ => "M17 Packet",
    };

    private bool TryDecode(bool inverted, string kind)
    {
        for (var i = 0; i < PayloadSymbols; i++)
        {
            var symbol = _ring[(_frameStart + i) % RingLength];
            // Toggling the high bit turns a symbol into its negation: 01 and 11 swap, as do 00 and
            // 10.
            if (inverted) symbol ^= 0b10;
            _bits[2 * i] = (byte)(symbol >> 1);
            _bits[2 * i + 1] = (byte)(symbol & 1);
        }

        M17Codes.Randomize(_bits);
        M17Codes.Deinterleave(_bits, _type3);

        switch (kind)
        {
            case "M17 LSF": return DecodeLinkSetup();
            case "M17 Stream": return DecodeStream();
            // Packet and BERT payloads are only counted, not decoded, so they are accepted only
            // under the detected polarity.
            case "M17 Packet" when !inverted: PacketFrames++; return true;
            case "M17 Packet": return false;
            default:
                if (inverted) return false;
                BertFrames++;
                return true;
        }
    }

    private bool DecodeLinkSetup()
    {
        M17Codes.Depuncture(_type3, _coded.AsSpan(0, LsfCodedBits), M17Codes.P1);
        _viterbi.ViterbiDecode(_coded.AsSpan(0, LsfCodedBits), _decoded.AsSpan(0, 244));

        // The CRC runs over the 240 data bits, its own 16 bits included, so an intact block leaves
        // a remainder of zero.
        if (M17Codes.Crc16(_decoded.AsSpan(0, 240)) != 0) return false;

        LinkSetups++;
        _lastGoodFrame = _count;
        Apply(_decoded.AsSpan(0, 240));
        return true;
    }

    private bool DecodeStream()
    {
        // The first 96 bits are four Golay(24,12) words: 40 bits of an LSF chunk, then the chunk's 3-bit index
        for (var w = 0; w < 4; w++)
        {
            int word = 0;
            for (var j = 0; j < 24; j++) word = (word << 1) | _type3[24 * w + j];
            // Up to two bit errors per word are corrected; a third makes the whole frame fail.
            if (P25.P25Codes.Golay24Decode(word, 2) is not { } data) return false;
            for (var j = 0; j < 12; j++) _bits[12 * w + j] = (byte)((data >> 11 - j) & 1);
        }

        var at = (_bits[40] << 2) | (_bits[41] << 1) | _bits[42];
        // Indexes 6 and 7 name no chunk and are skipped, but the voice part is still decoded.
        if (at < 6)
        {
            _bits.AsSpan(0, 40).CopyTo(_chunks.AsSpan(40 * at));
            _chunkMask |= 1 << at;
            // The LSF is checked only when all six chunks are in. The mask is cleared either way,
            // so a bad assembly never lingers.
            if (_chunkMask == 0b111111)
            {
                _chunkMask = 0;
                if (M17Codes.Crc16(_chunks) == 0)
                {
                    // A call first learned from the chunks, not from an LSF frame, was joined
                    // after it began.
                    if (!_hasCall) LateEntries++;
                    Apply(_chunks);
                }
            }
        }

        M17Codes.Depuncture(_type3.AsSpan(96, 272), _coded.AsSpan(0, StreamCodedBits), M17Codes.P2);
        _viterbi.ViterbiDecode(_coded.AsSpan(0, StreamCodedBits), _decoded.AsSpan(0, 148));

        // Stream frames always count as good once the Golay words pass; the voice part carries no
        // CRC here.
        StreamFrames++;
        _lastGoodFrame = _count;

        // The payload is bits 16-143; bit 0 is set on the last frame
        _decoded.AsSpan(16, 128).CopyTo(_voice);
        // M17 carries a single voice channel, so the frame always goes to slot 1.
        VoiceFrames?.OnVoiceFrame(DigitalProtocol.M17, 1, _voice);

        if (_decoded[0] != 0) End();
        return true;
    }

    private void Apply(ReadOnlySpan<byte> lsf)
    {
        var destination = Value(lsf, 0, 48);
        var source = Value(lsf, 48, 48);
        var type = (int)Value(lsf, 96, 16);

        // The ended flag clears and Version advances only when something differs, so a repeat of
        // the same LSF leaves an ended call ended.
        var changed = !_hasCall || destination != _destination || source != _source || type != _type;

        if (destination != _destination)
        {
            _destination = destination;
            _destinationText = M17Codes.Callsign(destination);
        }

        if (source != _source)
        {
            _source = source;
            _sourceText = M17Codes.Callsign(source);
        }

        _type = type;
        _hasCall = true;

        if (changed)
        {
            _ended = false;
            Version++;
        }
    }

    private static long Value(ReadOnlySpan<byte> bits, int at, int length)
    {
        long value = 0;
        // Bits are read most significant first; 48 of them fit easily in a long.
        for (var i = 0; i < length; i++) value = (value << 1) | bits[at + i];
        return value;
    }

    private void End()
    {
        // Ending needs a known call and happens at most once per call, so Version advances a
        // single time.
        if (!_hasCall || _ended) return;
        _ended = true;
        Version++;
    }
}

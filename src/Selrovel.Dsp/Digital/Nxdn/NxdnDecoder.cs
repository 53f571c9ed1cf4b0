using System.Runtime.CompilerServices;

namespace Selrovel.Dsp.Digital.Nxdn;

/// <summary>
/// An NXDN transmission, from the sync on, turning symbols into who is
/// calling whom, else speech.
/// </summary>
/// <remarks>
/// <para>
/// The decoder shares the one synchronisation search with the others, which
/// is why <see cref="Add"/> is handed it, and decodes a frame once the symbols
/// after a sync of its own name are in.
/// </para>
/// <para>
/// A frame is 192 symbols: a 10 symbol sync, an 8 symbol LICH, a 30 symbol
/// SACCH and two 72 symbol halves, each either a FACCH or two voice frames. A
/// message on the SACCH comes in four parts over a superframe.
/// </para>
/// </remarks>
public sealed class NxdnDecoder
{
    /// <summary>Symbols per frame, the sync included.</summary>
    public const int FrameSymbols = 192;

    /// <summary>Symbols of the sync at the front of each frame.</summary>
    public const int SyncSymbols = 10;

    /// <summary>
    /// The LICH, SACCH and each of the two halves, in symbols; 10 + 8 + 30 + 2 * 72 = 192.
    /// </summary>
    public const int LichSymbols = 8;
    public const int SacchSymbols = 30;
    public const int HalfSymbols = 72;

    /// <summary>
    /// The symbols kept, comfortably more than one frame, and a power of two
    /// to wrap with.
    /// </summary>
    private const int RingLength = 1024;

    /// <summary>The message type that announces a transmission.</summary>
    public const int VoiceCallType = 1;

    /// <summary>The message type that says one has ended.</summary>
    public const int TransmissionReleaseType = 8;

    private readonly byte[] _ring = new byte[RingLength];
    private readonly sbyte[] _frame = new sbyte[FrameSymbols];
    private readonly NxdnCodes _codes = new();
    /// <summary>
    /// Room for 144 bits of a half frame followed, for the SACCH, by its 72 depunctured bits at
    /// offset 60.
    /// </summary>
    private readonly byte[] _bits = new byte[2 * 144];
    private readonly byte[] _coded = new byte[192];
    private readonly byte[] _decoded = new byte[2 * 48];
    private readonly byte[] _message = new byte[80];
    /// <summary>
    /// Four 18 bit SACCH parts, indexed by part number, making the 72 bit message ReadMessage
    /// reads.
    /// </summary>
    private readonly byte[] _fragments = new byte[4 * 18];
    private long _frameStart = -1;
    private int _fragmentsHave;
    private long _count;
    private int _ran = -1;
    private int _destination, _source, _cipher, _keyId;
    private bool _group, _ended, _hasCall;
    private readonly string _syncName;
    private bool _inverted;
    private readonly byte[] _voice = new byte[2 * 36];

    public NxdnDecoder(string syncName) => _syncName = syncName;

    /// <summary>
    /// Counts changes to <see cref="Call"/>, so a display can tell when to read
    /// it again.
    /// </summary>
    public int Version { get; private set; }

    /// <summary>
    /// Speech out, two frames for each voice half of a frame, in the order
    /// they are spoken.
    /// </summary>
    public IVoiceFrameSink? VoiceFrames { get; set; }

    /// <summary>
    /// What the current transmission is to, while one is. <see langword="null"/>
    /// when none has been read since the last <see cref="Reset"/>.
    /// </summary>
    public NxdnCall? Call => _hasCall
        ? new NxdnCall(_ran, _group, _destination, _source, _cipher, _keyId, _ended)
        : null;

    /// <summary>Frames decoded, whatever their LICH said.</summary>
    public int Frames { get; private set; }

    /// <summary>LICHs whose parity checked.</summary>
    public int Lichs { get; private set; }

    /// <summary>SACCHs whose CRC checked.</summary>
    public int Sacchs { get; private set; }

    /// <summary>
    /// FACCHs whose CRC checked.
    /// </summary>
    public int Facchs { get; private set; }

    /// <summary>Voice call and release messages read.</summary>
    public int Messages { get; private set; }

    /// <summary>LICHs whose parity, and SACCHs and FACCHs whose CRC, did not check.</summary>
    public int FailedBlocks { get; private set; }

    /// <summary>
    /// Forgets the frame being gathered and the transmission the decoder has
    /// built up. <see cref="VoiceFrames"/> and the rest of the set-up are
    /// untouched, only the transmission is done.
    /// </summary>
    public void Reset()
    {
        _frameStart = -1;
        _hasCall = _ended = false;
        _fragmentsHave = 0;
        _ran = -1;
        Version++;
    }

    /// <summary>
    /// Feeds one symbol, <paramref name="symbol"/> being +3/+1/-1/-3, and
    /// decodes a frame once its symbols after a sync of this decoder's name
    /// are all in, <paramref name="sync"/> being the detector handed to every
    /// decoder this runs in.
    /// </summary>
    public void Add(sbyte symbol, SyncDetector sync)
    {
        ArgumentNullException.ThrowIfNull(sync);

        // Dibits stored as 0 to 3; ring positions are _count modulo 1024, so a frame's 182 symbols
        // must be decoded before 1024 more arrive.
        _ring[_count++ % RingLength] = symbol switch
        {
            +3 => 1,
            +1 => 0,
            -1 => 2,
            _ => 3,
        };

        // A frame begins where the sync asks, after its ten symbols.
        if (sync.LastSyncAt == _count && sync.LastSync is { Protocol: DigitalProtocol.Nxdn } found && found.Name == _syncName)
        {
            // The frame's symbols are counted from just after the sync.
            _frameStart = _count;
            // The polarity is taken from the sync that started this frame and kept for all its
            // symbols.
            _inverted = sync.Inverted;
            return;
        }

        // After the sync, 192 - 10 = 182 symbols make the rest of the frame.
        if (_frameStart >= 0 && _count == _frameStart + FrameSymbols - SyncSymbols)
        {
            DecodeFrame();
            // Cleared so no further symbols decode the same frame twice; only the next sync sets
            // it again.
            _frameStart = -1;
        }
    }

    private void DecodeFrame()
    {
        Frames++;

        // Everything after the sync, the LICH first.
        const int offset = FrameSymbols - SyncSymbols;

        for (int i = 0; i < offset; i++)
        {
            int level = _ring[(int)((_frameStart + i) % RingLength)];

            int angle = level switch
            {
                0 => +1,
                1 => +3,
                2 => -1,
                _ => -3,
            };

            _frame[i] = (sbyte)(_inverted ? -angle : angle);
        }

        // The whole frame after the sync is descrambled, the LICH with it.
        NxdnCodes.ScrambleSigns(_frame.AsSpan(0, offset));

        // The LICH's last bit is the parity of its first four; a frame where
        // it does not hold is not taken for NXDN.
        int lich = 0;
        for (int i = 0; i < LichSymbols; i++)
        {
            // A negative symbol reads as 1, so the first symbol becomes bit 7 of lich.
            lich = (lich << 1) | (_frame[i] < 0 ? 1 : 0);
        }

        if ((((lich >> 7) ^ (lich >> 6) ^ (lich >> 5) ^ (lich >> 4)) & 1) != (lich & 1))
        {
            FailedBlocks++;
            return;
        }

        Lichs++;

        int function = (lich >> 6) & 3;
        int option = (lich >> 4) & 3;
        int channel = (lich >> 2) & 3;

        // Functions and options these values name are not decoded here; the frame still counts in
        // Frames and Lichs.
        if (function == 0)
        {
            return;
        }

        if (option == 1)
        {
            return;
        }

        // Any option other than zero is passed as a superframe.
        DecodeSacch(option != 0);

        // Each half of the frame is either a FACCH or two voice frames, as
        // the LICH's channel field says.
        if (channel is 0 or 1)
        {
            // Half symbols start at 10 - 10 + 8 + 30 = 38 after the sync, and 38 + 72 = 110 for
            // the second.
            DecodeFacch(38);
        }
        else
        {
            HandOutVoice(38);
        }

        if (channel is 0 or 2)
        {
            DecodeFacch(110);
        }
        else
        {
            HandOutVoice(110);
        }
    }

    /// <summary>
    /// Hands one half frame's two voice frames out, 36 symbols and so 72 bits
    /// each, descrambled with the rest of the frame.
    /// </summary>
    private void HandOutVoice(int fromSymbol)
    {
        IVoiceFrameSink? sink = VoiceFrames;
        if (sink is null)
        {
            return;
        }

        for (int frame = 0; frame < 2; frame++)
        {
            // Voice frames use 36 symbols each, at fromSymbol and fromSymbol + 36; _voice is
            // reused, so a sink must copy what it keeps before the call returns.
            Bits(fromSymbol + frame * 36, 36, _voice);
            sink.OnVoiceFrame(DigitalProtocol.Nxdn, 1, _voice);
        }
    }

    private void Bits(int fromSymbol, int symbols, Span<byte> bits)
    {
        for (int i = 0; i < symbols; i++)
        {
            // Same dibit mapping as Add, so a symbol's two bits come out high first.
            int quad = _frame[fromSymbol + i] switch
            {
                +3 => 1,
                +1 => 0,
                -1 => 2,
                _ => 3,
            };

            bits[2 * i] = (byte)(quad >> 1);
            bits[(2 * i) + 1] = (byte)(quad & 1);
        }
    }

    private void DecodeSacch(bool superframe)
    {
        Bits(LichSymbols, SacchSymbols, _bits.AsSpan(0, 2 * SacchSymbols));

        NxdnCodes.Deinterleave(_bits.AsSpan(0, 2 * SacchSymbols), _coded.AsSpan(0, 2 * SacchSymbols), 12);
        // 60 coded bits depuncture into 72 with the 10 of 12 pattern, 36 steps of two.
        NxdnCodes.Depuncture(_coded.AsSpan(0, 2 * SacchSymbols), _bits.AsSpan(2 * SacchSymbols, HalfSymbols), NxdnCodes.SacchKeepG1, NxdnCodes.SacchKeepG2);

        // 36 decoded bits: 26 of message, 6 of CRC, the last 4 the flush back to state zero.
        _codes.ViterbiDecode(_bits.AsSpan(2 * SacchSymbols, HalfSymbols), _decoded.AsSpan(0, 36));

        int checksum = 0;
        for (int i = 26; i < 32; i++)
        {
            checksum = (checksum << 1) | _decoded[i];
        }
        // CRC over bits 0 to 25, the index, RAN and the 18 part bits.
        if (checksum != NxdnCodes.Crc(_decoded.AsSpan(0, 26), NxdnCodes.Crc6Polynomial, 6))
        {
            FailedBlocks++;
            return;
        }

        Sacchs++;

        int index = (_decoded[0] << 1) | _decoded[1];
        // The RAN is taken from every SACCH that passes its CRC, even one whose part is later
        // thrown away with an incomplete message.
        _ran = 0;
        for (int i = 2; i < 8; i++)
        {
            _ran = (_ran << 1) | _decoded[i];
        }

        // A message comes in four parts, the first two bits of each counting
        // down to the last; outside a superframe a part is taken as the last.
        // The mask of parts heard starts again at the first.
        int part = superframe ? 3 - index : 3;
        if (part == 0)
        {
            _fragmentsHave = 0;
        }

        // Part p lands at bits 18p to 18p + 17, so a message is always assembled with part zero
        // first.
        _decoded.AsSpan(8, 18).CopyTo(_fragments.AsSpan(part * 18));
        _fragmentsHave |= 1 << part;

        // A whole message is read only in a superframe and only once all four parts have come in
        // since the mask was last cleared.
        if (superframe && _fragmentsHave == 0xF)
        {
            _fragmentsHave = 0;
            ReadMessage(_fragments, HalfSymbols);
        }
    }

    /// <summary>
    /// Decodes a FACCH starting at <paramref name="fromSymbol"/>, a half frame
    /// of 72 symbols carried in place of voice.
    /// </summary>
    private void DecodeFacch(int fromSymbol)
    {
        Bits(fromSymbol, HalfSymbols, _bits.AsSpan(0, 2 * HalfSymbols));

        NxdnCodes.Deinterleave(_bits.AsSpan(0, 2 * HalfSymbols), _coded.AsSpan(0, 2 * HalfSymbols), 16);
        // 144 coded bits become 192 with the 3 of 4 pattern, 96 steps, into the first 192 bytes of
        // _bits.
        NxdnCodes.Depuncture(_coded.AsSpan(0, 2 * HalfSymbols), _bits.AsSpan(0, FrameSymbols), NxdnCodes.FacchKeepG1, NxdnCodes.FacchKeepG2);

        _codes.ViterbiDecode(_bits.AsSpan(0, FrameSymbols), _decoded.AsSpan(0, 96));

        int checksum = 0;
        for (int i = 80; i < 80 + 12; i++)
        {
            checksum = (checksum << 1) | _decoded[i];
        }
        // CRC over the first 80 decoded bits; bits 80 to 91 are the CRC and the last four the
        // flush.
        if (checksum != NxdnCodes.Crc(_decoded.AsSpan(0, 80), NxdnCodes.Crc12Polynomial, 12))
        {
            FailedBlocks++;
            return;
        }

        Facchs++;
        ReadMessage(_decoded, 80);
    }

    private void ReadMessage(ReadOnlySpan<byte> bits, int length)
    {
        // _message is 80 bits; a SACCH message is the 72 gathered, leaving bits 72 to 79 from the
        // previous message.
        bits[..length].CopyTo(_message);

        int type = Field(2, 6);
        if (type is not (VoiceCallType or TransmissionReleaseType))
        {
            return;
        }

        Messages++;

        int ranType = Field(16, 3);
        // RAN type values 0 and 1 are read as a talkgroup, every other value as an address.
        _group = ranType is 0 or 1;
        _source = Field(24, 16);
        _destination = Field(40, 16);

        // A release ends the call; a voice call names its cipher and key.
        if (type == TransmissionReleaseType)
        {
            _ended = true;
        }
        else
        {
            // Cipher and key fields are only read from a voice call; a release leaves the previous
            // ones in place.
            _cipher = Field(56, 2);
            _keyId = Field(58, 6);
            _ended = false;
        }

        _hasCall = true;
        Version++;
    }

    private int Field(int at, int length)
    {
        int n = 0;
        for (int i = at; i < at + length; i++)
        {
            n = (n << 1) | _message[i];
        }

        return n;
    }
}

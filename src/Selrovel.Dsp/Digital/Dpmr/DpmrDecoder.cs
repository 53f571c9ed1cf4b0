using System.Runtime.CompilerServices;

namespace Selrovel.Dsp.Digital.Dpmr;

/// <summary>The dPMR call, as much of it as has arrived so far.</summary>
/// <param name="Called">The called ID.</param>
/// <param name="Calling">The calling ID.</param>
/// <param name="Broadcast">A broadcast call rather than one addressed to a station.</param>
/// <param name="Mode">The call mode field.</param>
/// <param name="Emergency">An emergency call.</param>
/// <param name="Ended">A disconnect or end has declared it over.</param>
public readonly record struct DpmrCall(int Called, int Calling, bool Broadcast, int Mode, bool Emergency, bool Ended);

/// <summary>
/// The dPMR signalling layer: headers, payloads and ends located by the frame sync that
/// precedes them, then decoded through the channel code.
/// </summary>
/// <remarks>
/// Positions count from the sync word's last symbol: a header or data header runs 132 symbols;
/// a payload is four 192-symbol frames, each a 36-symbol control channel followed by four 72-bit
/// voice slots; an end runs 36 symbols.
/// </remarks>
public sealed class DpmrDecoder
{
    public const int FrameSymbols = 192;
    public const int MessageSymbols = 132;
    public const int Fs2Symbols = 12;
    public const int CchSymbols = 36;
    public const int EndSymbols = 36;

    private const int RingLength = 2048;

    private readonly byte[] _ring = new byte[RingLength];
    private long _count;
    private long _at = -1;
    private Kind _kind;
    private long _decodeAt = -1;
    private int _framesLeft;
    private bool _inverted;
    private readonly byte[] _coded = new byte[120];
    private readonly byte[] _data = new byte[72];
    private int _called = -1, _calling = -1;
    private int _mode;
    private bool _broadcast;
    private bool _emergency;
    private bool _ended;
    private bool _hasCall;

    // The IDs arrive in 12-bit halves, one half per control channel.
    private int _calledHigh = -1, _calledLow = -1;
    private int _callingHigh = -1, _callingLow = -1;
    private readonly byte[] _voice = new byte[72];

    public int Version { get; private set; }
    public IVoiceFrameSink? VoiceFrames { get; set; }

    public DpmrCall? Call => !_hasCall ? null
        : new DpmrCall(_called, _calling, _broadcast, _mode, _emergency, _ended);

    // Diagnostics.
    public int Headers { get; private set; }
    public int ControlFields { get; private set; }
    public int Ends { get; private set; }
    public int DataHeaders { get; private set; }
    public int FailedBlocks { get; private set; }

    public void Reset()
    {
        _at = _decodeAt = -1;
        _called = _calling = -1;
        _calledHigh = _calledLow = _callingHigh = _callingLow = -1;
        _hasCall = _ended = false;
        Version++;
    }

    public void Add(sbyte symbol, SyncDetector sync)
    {
        ArgumentNullException.ThrowIfNull(sync);

        // Each four-level symbol becomes two bits, high bit first: +3 is 01, +1 is 00, -1 is 10,
        // -3 is 11; any value other than 3, 1 or -1 maps as -3.
        _ring[_count % RingLength] = symbol switch
        {
            3 => 1,
            1 => 0,
            -1 => 2,
            _ => 3,
        };
        _count++;

        if (sync.LastSyncAt == _count && sync.LastSync is { } syncPattern && syncPattern.Protocol == DigitalProtocol.Dpmr)
        {
            _at = _count;
            _inverted = sync.Inverted;
            (_kind, _decodeAt, _framesLeft) = syncPattern.Name switch
            {
                "dPMR FS1" => (Kind.Header, _count + MessageSymbols, 0),
                "dPMR FS2" => (Kind.Payload, _count + CchSymbols, 3),
                "dPMR FS3" => (Kind.End, _count + EndSymbols, 0),
                "dPMR FS4" => (Kind.DataHeader, _count + MessageSymbols, 0),
                _ => (Kind.None, -1, 0),
            };
            return;
        }

        // Decoding fires on the exact symbol, so a sync arriving earlier replaces the pending
        // decode.
        if (_decodeAt >= 0 && _count == _decodeAt) Decode();
    }

    // Two bits per symbol, the high bit first.
    private int Bit(int position, bool invert)
    {
        // Position counts bits, so it is halved to a symbol offset from the sync; this relies on
        // _at lying within the last 2048 symbols.
        int b = _ring[(int)((_at + (position / 2)) % RingLength)];
        // Inversion flips only the high bit of each dibit, which is what negating a four-level
        // symbol does under the mapping above.
        if (invert) b ^= 2;
        return (position & 1) != 0 ? (b & 1) : (b >> 1);
    }

    private void Decode()
    {
        switch (_kind)
        {
            case Kind.Header:
                DecodeMessage(dataHeader: false);
                _decodeAt = -1;
                break;

            case Kind.DataHeader:
                DecodeMessage(dataHeader: true);
                _decodeAt = -1;
                break;

            case Kind.End:
                DecodeEnd();
                _decodeAt = -1;
                break;

            case Kind.Payload:
                DecodeControlField();
                // 36 symbols of control channel plus 144 symbols, the 288 bits of the four voice
                // slots.
                _decodeAt = _at + CchSymbols + 144;  // once the frame's voice slots have arrived
                _kind = Kind.PayloadVoice;
                break;

            case Kind.PayloadVoice:
                HandOutVoice();
                // Post-decrement: with three left, this frame and three more are handled, four in
                // all.
                if (_framesLeft-- > 0)
                {
                    _at += FrameSymbols;
                    _decodeAt = _at + CchSymbols;
                    _kind = Kind.Payload;   // next frame's CCH
                }
                else
                {
                    _decodeAt = -1;
                }
                break;
        }
    }

    // Four 72-bit voice slots follow the control channel; each is handed out as it stands.
    private void HandOutVoice()
    {
        if (VoiceFrames is not { } frames) return;

        for (int slot = 0; slot < 4; slot++)
        {
            for (int i = 0; i < 72; i++)
                _voice[i] = (byte)Bit(72 + (slot * 72) + i, _inverted);
            frames.OnVoiceFrame(DigitalProtocol.Dpmr, 1, _voice);
        }
    }

    /// <summary>
    /// The 132-symbol header or data header: 120 bits through the 10-column block code, tried at
    /// two offsets, each with and without inversion.
    /// </summary>
    private void DecodeMessage(bool dataHeader)
    {
        bool ok = false;
        // Offsets are in bits; 144 bits is 72 symbols further on. Either copy decoding is enough.
        foreach (int offset in new[] { 0, 144 })
        {
            foreach (bool invert in new[] { _inverted, !_inverted })
            {
                for (int i = 0; i < 120; i++) _coded[i] = (byte)Bit(offset + i, invert);
                // A match with the opposite polarity does not update _inverted; each later block
                // tries both again.
                if (DpmrCodes.DecodeBlock(_coded, _data.AsSpan(0, 72), columns: 10)) { ok = true; break; }
            }
            if (ok) break;
        }
        if (!ok) { FailedBlocks++; return; }
        if (dataHeader) { DataHeaders++; return; }
        Headers++;

        int opcode = Field(0, 4);
        if (opcode == 2)   // disconnect, no payload behind it
        {
            if (_hasCall) { _ended = true; Version++; }
            return;
        }
        if (opcode != 0) return;   // other opcodes are not decoded

        _called = Field(4, 24);
        _calling = Field(28, 24);
        _calledHigh = _calledLow = _callingHigh = _callingLow = -1;
        _mode = Field(52, 3);
        // Only a field value of 0 counts as broadcast.
        _broadcast = Field(57, 2) == 0;
        _emergency = Field(59, 1) != 0;
        _ended = false;
        _hasCall = true;
        Version++;
    }

    /// <summary>
    /// The control channel: 72 bits through the 6-column block code with CRC-7, tried with and
    /// without inversion. Each carries one 12-bit half of the called or calling ID, chosen by its
    /// first two bits.
    /// </summary>
    private void DecodeControlField()
    {
        bool ok = false;
        foreach (bool invert in new[] { _inverted, !_inverted })
        {
            for (int i = 0; i < 72; i++) _coded[i] = (byte)Bit(i, invert);
            if (DpmrCodes.DecodeBlock(_coded.AsSpan(0, 72), _data.AsSpan(0, 41), columns: 6)) { ok = true; break; }
        }
        if (!ok) { FailedBlocks++; return; }
        ControlFields++;

        int interleave = Field(0, 2);
        int value = Field(2, 12);
        switch (interleave)
        {
            case 0: _calledHigh = value; break;
            case 1: _calledLow = value; break;
            case 2: _callingHigh = value; break;
            default: _callingLow = value; break;
        }
        _mode = Field(14, 3);
        _broadcast = Field(19, 2) == 0;
        _emergency = Field(21, 1) != 0;

        // An ID is rebuilt only once both halves have arrived since the last Reset or header; until then it
        // keeps any value from a header, or -1.
        if (_calledHigh >= 0 && _calledLow >= 0) _called = (_calledHigh << 12) | _calledLow;
        if (_callingHigh >= 0 && _callingLow >= 0) _calling = (_callingHigh << 12) | _callingLow;

        // Every good control field with both IDs known bumps Version, even when nothing changed.
        if (_called >= 0 && _calling >= 0) { _ended = false; _hasCall = true; Version++; }
    }

    /// <summary>
    /// The end: 72 bits, descrambled, holding two copies of three Hamming codewords; the first
    /// copy whose CRC-7 checks ends the call. Tried with and without inversion.
    /// </summary>
    private void DecodeEnd()
    {
        foreach (bool invert in new[] { _inverted, !_inverted })
        {
            for (int i = 0; i < 72; i++) _coded[i] = (byte)Bit(i, invert);
            DpmrCodes.Scramble(_coded.AsSpan(0, 72));

            // Offsets are in bits: the second copy starts 36 bits in, after the three 12-bit
            // codewords of the first.
            foreach (int half in new[] { 0, Fs2Symbols * 3 })
            {
                bool good = true;
                for (int word = 0; word < 3 && good; word++)
                {
                    int symbol = 0;
                    for (int i = 0; i < Fs2Symbols; i++) symbol = (symbol << 1) | _coded[half + (word * Fs2Symbols) + i];
                    if (DpmrCodes.Hamming128Decode(symbol) is { } info)
                        for (int bit = 0; bit < 8; bit++) _data[(word * 8) + bit] = (byte)((info >> (7 - bit)) & 1);
                    else
                        good = false;
                }
                if (!good) continue;

                // The three codewords give 24 bits: 17 data bits then the 7-bit CRC.
                if (Field(17, 7) == DpmrCodes.Crc(_data.AsSpan(0, 17), DpmrCodes.Crc7Polynomial, 7))
                {
                    Ends++;
                    if (_hasCall) { _ended = true; Version++; }
                    return;
                }
            }
        }
        // Counted once, only after both polarities and both copies have failed.
        FailedBlocks++;
    }

    private int Field(int at, int length)
    {
        int value = 0;
        for (int i = at; i < at + length; i++) value = (value << 1) | _data[i];
        return value;
    }

    private enum Kind { None, Header, Payload, PayloadVoice, End, DataHeader }
}

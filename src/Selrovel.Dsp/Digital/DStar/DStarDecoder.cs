using System.Runtime.CompilerServices;
using System.Text;

namespace Selrovel.Dsp.Digital.DStar;

/// <summary>
/// The D-STAR layer machine. <see cref="SyncDetector"/> recognises the sync patterns; this
/// walks the positions they mark — a header sync's header is complete 660 symbols later, then
/// 96-symbol frames of 72 voice and 24 data bits follow, until nothing has looked like a sync
/// for <see cref="MaxFramesWithoutSync"/> frames.
/// </summary>
/// <remarks>
/// The ring is deliberately small: the longest wait is a header sync to the first frame,
/// 660 + 96 = 756 symbols, so a little over a thousand symbols are all that is ever needed and the
/// fixed allocation holds for the life of the decoder.
/// </remarks>
public sealed class DStarDecoder
{
    private const int RingLength = 2048;
    private const int MaxViterbiCost = 8;           // of 330 bits — up to ~2% errors corrected
    private const int MaxFramesWithoutSync = 63;    // about three superframes of nothing plausible

    public const int FrameBits = 96;
    public const int VoiceBits = 72;
    public const int DataBits = 24;
    public const int FramesPerSync = 21;

    private readonly byte[] _ring = new byte[RingLength];
    private readonly byte[] _received = new byte[660];
    private readonly byte[] _coded = new byte[660];
    private readonly byte[] _decoded = new byte[330];
    private readonly byte[] _header = new byte[41];
    private readonly byte[] _lastHeader = new byte[41];
    private readonly byte[] _voice = new byte[VoiceBits];
    private readonly DStarCodes _codes = new();

    private long _count;
    private long _headerStart = -1;
    private long _frameStart = -1;
    private int _frameIndex;
    private int _framesSinceSync;
    private bool _inverted;
    private bool _hasCall;
    private bool _ended;
    private bool _hasHeader;
    private bool _declared;
    private int _flags1;
    private int _crcKind;
    private string _own = "", _suffix = "", _companion = "", _departure = "", _destination = "";

    public int Version { get; private set; }
    public IVoiceFrameSink? VoiceFrames { get; set; }

    public DStarCall? Call => !_hasCall ? null
        : new DStarCall(_own, _suffix, _companion, _departure, _destination,
            (_flags1 & 0x80) != 0, (_flags1 & 0x40) != 0, (_flags1 & 0x08) != 0, _crcKind, _ended);

    public int Flags => _flags1;

    // Diagnostics.
    public int Headers { get; private set; }
    public int FailedHeaders { get; private set; }
    public int VoiceFramesSeen { get; private set; }
    public int VoiceSyncs { get; private set; }

    /// <summary>Clears the call but keeps counting.</summary>
    public void Reset()
    {
        _headerStart = _frameStart = -1;
        _hasCall = _hasHeader = _ended = false;
        Version++;
    }

    /// <summary>Called with each dibit. <paramref name="sync"/> supplies the pattern alignment.</summary>
    public void Add(sbyte symbol, SyncDetector sync)
    {
        ArgumentNullException.ThrowIfNull(sync);

        // Only the sign of the symbol is kept, one bit per D-STAR symbol; inversion is applied on
        // read, so a later sync can still flip the polarity of bits already stored.
        _ring[_count % RingLength] = (byte)(symbol > 0 ? 1 : 0);
        _count++;
        _declared = sync.Declared == DigitalProtocol.DStar;

        // LastSyncAt equal to the count means the sync ended on this very symbol, so positions
        // recorded here are the first symbol after the pattern.
        if (sync.LastSyncAt == _count && sync.LastSync is { Protocol: DigitalProtocol.DStar } syncPattern)
        {
            switch (syncPattern.Name)
            {
                case "D-STAR header":
                    // The header follows the sync and is complete 660 symbols later.
                    _inverted = sync.Inverted;
                    _headerStart = _count;
                    _frameStart = -1;
                    break;

                case "D-STAR voice sync":
                    VoiceSyncs++;
                    // A voice sync starts a new frame here; hand out the voice that has built up
                    // behind the previous one first.
                    if (_frameStart >= 0 && _count - _frameStart >= FrameBits - 2) HandOutVoice();
                    _inverted = sync.Inverted;
                    _frameStart = _count;
                    _frameIndex = 1;
                    _framesSinceSync = 0;
                    _headerStart = -1;
                    break;

                default:
                    // Any other D-STAR sync ends whatever was under way.
                    End();
                    _frameStart = _headerStart = -1;
                    break;
            }
            return;
        }

        // The header sync clears the frame position, so while a header is being collected no voice
        // frame is handed out.
        if (_headerStart >= 0 && _count == _headerStart + 660)
        {
            DecodeHeader();
            // A header is followed by the voice frames.
            _headerStart = -1;
            _frameStart = _count;
            _frameIndex = 0;
            _framesSinceSync = 0;
            return;
        }

        if (_frameStart >= 0 && _count == _frameStart + FrameBits)
        {
            HandOutVoice();
            _frameStart = _count;
            _frameIndex++;
            // The counter is cleared only by a voice sync, so after 64 frames without one the
            // frame walk stops and later symbols are ignored until the next sync.
            if (++_framesSinceSync > MaxFramesWithoutSync) _frameStart = -1;
        }
    }

    private void HandOutVoice()
    {
        VoiceFramesSeen++;
        // The frame is counted even when the detector has not declared D-STAR or no sink is
        // attached; only the hand-out is skipped.
        if (!_declared || VoiceFrames is not { } frames) return;

        // The voice is the first 72 bits of the frame; the 24 data bits behind them are not read.
        for (int i = 0; i < VoiceBits; i++) _voice[i] = Bit(_frameStart + i);
        frames.OnVoiceFrame(DigitalProtocol.DStar, 1, _voice);
    }

    private byte Bit(long at)
    {
        // Reads are valid only for positions within the last 2048 symbols; older ones have been
        // overwritten.
        int b = _ring[(int)(at % RingLength)];
        return (byte)(_inverted ? b ^ 1 : b);
    }

    /// <summary>
    /// The header: 660 symbols, descrambled, deinterleaved, then Viterbi-decoded to 330 bits,
    /// of which the first 328 form 41 octets ending in the 16-bit CRC.
    /// </summary>
    private void DecodeHeader()
    {
        for (int i = 0; i < 660; i++) _received[i] = Bit(_headerStart + i);
        // Scrambling is applied to the received bits to descramble them, so it must come before
        // deinterleaving.
        DStarCodes.Scramble(_received);
        DStarCodes.Deinterleave(_received, _coded);

        int cost = _codes.ViterbiDecode(_coded, _decoded);
        for (int b = 0; b < 41; b++)
        {
            int octet = 0;
            // Bits are packed least significant first: decoded bits 0..7 give header octet 0 with
            // bit 0 as its lowest bit.
            for (int bit = 0; bit < 8; bit++) octet |= _decoded[(8 * b) + bit] << bit;
            _header[b] = (byte)octet;
        }

        // The CRC is little-endian on the air; either variant is accepted and which one matched
        // is recorded.
        int received = _header[39] | (_header[40] << 8);
        int crcKind = DStarCodes.CrcX25(_header.AsSpan(0, 39)) == received ? 1
            : DStarCodes.CrcCcittFalse(_header.AsSpan(0, 39)) == received ? 2 : 0;

        // A header is kept when either CRC matches, or when neither does but the Viterbi path cost
        // is at most 8; crcKind 0 records that it passed on cost alone.
        if (crcKind == 0 && cost > MaxViterbiCost)
        {
            FailedHeaders++;
            return;
        }

        Headers++;

        // The same call keeps being retransmitted, and a listener behind a weak signal misses a
        // good many; a fresh Call for every one would mean re-rendering and re-flushing constantly.
        bool changed = !_hasHeader || !_header.AsSpan().SequenceEqual(_lastHeader);
        _header.CopyTo(_lastHeader, 0);
        _hasHeader = true;
        _crcKind = crcKind;
        _flags1 = _header[0];

        if (changed)
        {
            _destination = Callsign(3, 8);
            _departure = Callsign(11, 8);
            _companion = Callsign(19, 8);
            _own = Callsign(27, 8);
            _suffix = Callsign(35, 4);
        }
        // A repeat of an ended call revives it; an unchanged live call leaves Version alone, so
        // listeners see no change.
        if (changed || !_hasCall || _ended)
        {
            _hasCall = true;
            _ended = false;
            Version++;
        }
    }

    private string Callsign(int at, int length)
    {
        var text = new StringBuilder(length);
        for (int i = 0; i < length; i++)
        {
            byte b = _header[at + i];
            // D-STAR callsigns are space-padded ASCII; anything else is a corrupted header and
            // shows as a dot rather than poisoning the rest of the line.
            text.Append(b is >= 32 and < 127 ? (char)b : '.');
        }
        // Trailing padding is trimmed, so an all-space field becomes an empty string.
        return text.ToString().TrimEnd();
    }

    private void End()
    {
        // Ending twice, or with no call, does not bump Version.
        if (_hasCall && !_ended)
        {
            _ended = true;
            Version++;
        }
    }
}

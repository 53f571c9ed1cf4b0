using System.Buffers;

namespace Selrovel.Dsp.Digital.P25;

/// <summary>
/// The P25 phase 1 (C4FM) data unit decoder: finds the NID after each 24-symbol sync,
/// reads the fixed-length unit (HDU, LDU1, LDU2, terminators), decodes the NID, the
/// Golay-protected header and the link control, and follows the encryption sync. The call
/// facts — NAC, group or unit-to-unit, talkgroup, caller identity and the encryption
/// algorithm and key — are what alias and privacy matching use.
/// </summary>
public sealed class P25Decoder
{
    /// <summary>The 24-symbol sync. Every P25 unit starts with one.</summary>
    public const int SyncSymbols = 24;

    /// <summary>The HDU — header plus its 648-bit Reed-Solomon block.</summary>
    public const int HeaderSymbols = 396;

    /// <summary>One LDU: sync, NID, voice frames and link control or encryption sync.</summary>
    public const int LduSymbols = 864;

    /// <summary>The bare terminator: sync plus NID.</summary>
    public const int TerminatorSymbols = 72;

    /// <summary>The terminator with link control.</summary>
    public const int TerminatorLcSymbols = 216;

    private const int NidReadyAt = 57;
    private const int RingLength = 4096;

    private readonly byte[] _ring = new byte[RingLength];
    private readonly byte[] _hex = new byte[36];
    private readonly byte[] _voice = new byte[144];

    private long _count;
    private long _unitStart = -1;
    private int _unitLength = -1;
    private int _duid = -1;
    private int _nac = -1;
    private bool _inverted;
    private int _algorithm = -1;
    private int _destination, _source = 0, _keyId;
    private bool _emergency, _ended;
    private bool _group = true;
    private bool _hasCall;
    private const int ClearAlgorithm = 128;
    private int _encryptedWords;
    private bool _clear;

    /// <summary>Incremented whenever a new decoded fact is available. Not thread-safe.</summary>
    public int Version { get; private set; }

    /// <summary>Receives the voice frames demultiplexed from the LDU data units.</summary>
    public IVoiceFrameSink? VoiceFrames { get; set; }

    /// <summary>The current call, or null before any header or link control is decoded.</summary>
    public P25Call? Call => _hasCall
        ? new P25Call(_nac, _group, _destination, _source, _algorithm, _keyId, _emergency, _ended)
        {
            Encrypted = _encryptedWords >= 2 ? true : (_clear ? false : null),
        }
        : null;

    /// <summary>The count of full-length data units decoded.</summary>
    public int DataUnits { get; private set; }

    /// <summary>The data units decoded as headers.</summary>
    public int Headers { get; private set; }

    /// <summary>The link controls decoded.</summary>
    public int LinkControls { get; private set; }

    /// <summary>The in-call encryption syncs decoded.</summary>
    public int EncryptionSyncs { get; private set; }

    /// <summary>The terminators decoded.</summary>
    public int Terminators { get; private set; }

    /// <summary>The NIDs and error-protected codewords rejected.</summary>
    public int FailedUnits { get; private set; }

    /// <summary>Forgets the unit in progress and the decoded call, as on a frequency change.</summary>
    public void Reset()
    {
        _unitStart = -1;
        _hasCall = false;
        _nac = -1;
        _algorithm = -1;
        _source = 0;
        _ended = false;
        _encryptedWords = 0;
        _clear = false;
        // Version changes even when nothing was decoded, so readers notice that Call has gone back
        // to null.
        Version++;
    }

    /// <summary>Adds one dibit symbol.</summary>
    public void Add(sbyte symbol, SyncDetector sync)
    {
        ArgumentNullException.ThrowIfNull(sync);
        // Maps the dibit symbol levels +3, +1, -1 and -3 to 01, 00, 10 and 11. Flipping the high
        // bit in Bit turns each level into its negative, which is how inverted reception is
        // undone.
        _ring[_count % RingLength] = symbol switch { 3 => 1, 1 => 0, -1 => 2, _ => 3 };
        _count++;

        // A fresh sync at a symbol boundary restarts the unit: what the discriminator may have
        // sliced before it was locked is stale.
        if (sync.LastSyncAt == _count && sync.LastSync is { Protocol: DigitalProtocol.P25 })
        {
            // The sync ends at this symbol, so the unit starts 24 symbols back. All layout
            // positions count from the first sync symbol.
            _unitStart = _count - SyncSymbols;
            _unitLength = -1;
            _inverted = sync.Inverted;
            return;
        }

        if (_unitStart < 0)
        {
            return;
        }

        // At 57 symbols the NID is complete: its decode yields the NAC and the DUID.
        if (_count == _unitStart + NidReadyAt)
        {
            var nid = 0L;
            foreach (var position in P25Layout.Nid)
            {
                nid = (nid << 1) | Bit(position);
            }

            if (P25Codes.NidDecode(nid, 11) is not { } id)
            {
                FailedUnits++;
                _unitStart = -1;
                return;
            }

            // The decoded NID keeps the DUID in its low 4 bits and the NAC above them.
            _nac = id >> 4;
            _duid = id & 0xF;
            _unitLength = _duid switch
            {
                0 => HeaderSymbols,          // header
                5 or 10 => LduSymbols,       // LDU1, LDU2
                3 => TerminatorSymbols,      // terminator
                15 => TerminatorLcSymbols,   // terminator with link control
                _ => -1,
            };

            // An unknown DUID gives no length, so the unit is dropped and nothing runs until the
            // next sync.
            if (_unitLength < 0)
            {
                _unitStart = -1;
            }
        }
        else if (_unitLength > 0 && _count == _unitStart + _unitLength)
        {
            DataUnits++;
            DecodeUnit();
            // Only one unit is read per sync, so the decoder then waits for a fresh sync.
            _unitStart = -1;
        }
    }

    private int Bit(int position)
    {
        // Bit positions are two per symbol: position 9 is the low bit of symbol 4. The ring holds
        // 4096 symbols, far more than the longest unit of 864, so a whole unit is still unread
        // when it completes.
        var symbol = _ring[(_unitStart + (position >> 1)) % RingLength];
        if (_inverted)
        {
            symbol ^= 2;
        }

        // Even positions take the high bit of the dibit and odd positions the low bit.
        return (position & 1) == 0 ? symbol >> 1 : symbol & 1;
    }

    private int Word(int[] positions)
    {
        var word = 0;
        foreach (var position in positions)
        {
            word = (word << 1) | Bit(position);
        }

        return word;
    }

    private void DecodeUnit()
    {
        switch (_duid)
        {
            case 0: // header
                DecodeHeader();
                break;

            case 5: // LDU1
                DecodeLinkControl(P25Layout.Ldu1LinkControl, false);
                HandOutVoice(P25Layout.Ldu1VoiceFrames);
                break;

            case 10: // LDU2
                DecodeEncryptionSync();
                HandOutVoice(P25Layout.Ldu2VoiceFrames);
                break;

            case 3: // terminator
                Terminators++;
                End();
                break;

            case 15: // terminator with link control
                Terminators++;
                DecodeLinkControl(P25Layout.TerminatorLinkControl, true);
                End();
                break;
        }
    }

    private void HandOutVoice(int[][] frames)
    {
        if (VoiceFrames is not { } sink)
        {
            return;
        }

        foreach (var frame in frames)
        {
            for (var i = 0; i < frame.Length; i++)
            {
                _voice[i] = (byte)Bit(frame[i]);
            }

            // The same buffer is refilled for every frame, so its contents last only until the
            // next frame is handed out.
            sink.OnVoiceFrame(DigitalProtocol.P25, 1, _voice);
        }
    }

    private void End()
    {
        if (_hasCall)
        {
            // A terminator with no call known changes nothing and does not bump Version.
            _ended = true;
            Version++;
        }
    }

    private void DecodeHeader()
    {
        for (var i = 0; i < 36; i++)
        {
            // Any single bad Golay word rejects the whole header, leaving the previous call facts
            // as they were.
            if (P25Codes.Golay18Decode(Word(P25Layout.HeaderWords[i]), 3) is not { } d)
            {
                FailedUnits++;
                return;
            }

            _hex[i] = (byte)d;
        }

        if (!P25Codes.ReedSolomonCheck(_hex.AsSpan(0, 36), P25Codes.HeaderGenerator))
        {
            FailedUnits++;
            return;
        }

        Headers++;
        _algorithm = Field(_hex, 80, 8);
        _keyId = Field(_hex, 88, 16);
        // A header restarts the count, so it can supply at most the first of the two readings.
        _encryptedWords = 0;
        NoteEncryption();
        _destination = Field(_hex, 104, 16);
        _group = true;
        _source = 0;
        _emergency = false;
        _ended = false;
        _hasCall = true;
        Version++;
    }

    private void DecodeLinkControl(int[][] words, bool golay)
    {
        if (golay)
        {
            for (var k = 0; k < 12; k++)
            {
                if (P25Codes.Golay24Decode(Word(words[k]), 3) is not { } d)
                {
                    FailedUnits++;
                    return;
                }

                // Each Golay24 word yields 12 data bits, stored as two 6-bit hex words.
                _hex[2 * k] = (byte)(d >> 6);
                _hex[2 * k + 1] = (byte)(d & 0x3F);
            }
        }
        else
        {
            for (var k = 0; k < SyncSymbols; k++)
            {
                if (P25Codes.Hamming10Decode(Word(words[k])) is not { } d)
                {
                    FailedUnits++;
                    return;
                }

                _hex[k] = (byte)d;
            }
        }

        if (!P25Codes.ReedSolomonCheck(_hex.AsSpan(0, SyncSymbols), P25Codes.LinkControlGenerator))
        {
            FailedUnits++;
            return;
        }

        LinkControls++;
        var format = Field(_hex, 0, 8);
        if (Field(_hex, 8, 8) != 0)
        {
            // The link control still counts in LinkControls, but the call facts are left as they
            // were.
            return; // a non-zero manufacturer id: the standard fields do not apply
        }

        switch (format)
        {
            case 0: // group voice
                _group = true;
                _emergency = Field(_hex, 16, 1) != 0;
                _destination = Field(_hex, 32, 16);
                _source = Field(_hex, 48, 24);
                break;

            case 3: // unit-to-unit voice
                _group = false;
                _emergency = false;
                _destination = Field(_hex, 24, 24);
                _source = Field(_hex, 48, 24);
                break;

            default:
                return; // a data or control format: the voice facts are unchanged
        }

        _ended = false;
        _hasCall = true;
        Version++;
    }

    private void DecodeEncryptionSync()
    {
        for (var k = 0; k < SyncSymbols; k++)
        {
            if (P25Codes.Hamming10Decode(Word(P25Layout.Ldu2EncryptionSync[k])) is not { } d)
            {
                FailedUnits++;
                return;
            }

            _hex[k] = (byte)d;
        }

        if (!P25Codes.ReedSolomonCheck(_hex.AsSpan(0, SyncSymbols), P25Codes.EncryptionSyncGenerator))
        {
            FailedUnits++;
            return;
        }

        EncryptionSyncs++;
        _algorithm = Field(_hex, 72, 8);
        _keyId = Field(_hex, 80, 16);
        NoteEncryption();
        // Call is null until a header or link control arrives, so an encryption sync alone does
        // not signal a change.
        if (_hasCall)
        {
            Version++;
        }
    }

    private void NoteEncryption()
    {
        var anyEncryption = false;
        for (var i = 0; i < 12; i++)
        {
            anyEncryption |= _hex[i] != 0;
        }

        // A call is clear only when the algorithm is 128 and all of the first 12 six-bit words are
        // zero.
        _clear = _algorithm == ClearAlgorithm && !anyEncryption;
        // Encryption needs two readings in a row with a non-clear algorithm and a non-zero first
        // 72 bits. Any other reading resets the count to 0, so one corrupt field cannot flag a
        // call as encrypted.
        _encryptedWords = _algorithm != ClearAlgorithm && anyEncryption ? _encryptedWords + 1 : 0;
    }

    private static int Field(byte[] hex, int at, int length)
    {
        var value = 0;
        for (var i = at; i < at + length; i++)
        {
            // Each hex byte carries 6 bits, most significant first. Bit 80 is bit 2 from the top
            // of hex word 13.
            value = (value << 1) | ((hex[i / 6] >> (5 - i % 6)) & 1);
        }

        return value;
    }
}

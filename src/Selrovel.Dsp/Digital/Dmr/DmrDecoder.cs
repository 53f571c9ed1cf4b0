namespace Selrovel.Dsp.Digital.Dmr;

/// <summary>
/// A channel grant read off a control channel: the opcode, whether the call is a group call,
/// the called and calling ids, the granted logical channel and slot, and the emergency flag.
/// </summary>
public readonly record struct DmrGrant(
    int Opcode, bool Group, int Target, int Source, int Channel, int Slot, bool Emergency
);

/// <summary>
/// A DMR decoder fed by <see cref="DmrReceiver"/>, one dibit at a time.
///
/// A repeater sends two time slots, one burst of each per 30 ms frame. Each burst is placed
/// by its sync: the decoder keeps a reference burst end and reads every burst 144 dibits
/// after the last. The slot a burst belongs to follows from its distance to the reference,
/// and the CACH ahead of the burst confirms or corrects it.
///
/// Voice bursts hand their speech bits to <see cref="VoiceFrames"/> and collect the embedded
/// link control fragments; data bursts carry a Golay-coded slot type and, for data types
/// 0–3, a BPTC (196,96) block: a privacy header, a voice link control header or terminator
/// (checked by the Reed-Solomon (12,9) code), or a CSBK (checked by its CRC). CSBKs on a
/// control channel name the system (Aloha and broadcast) and grant channels.
/// </summary>
public sealed partial class DmrDecoder
{
    /// <summary>A burst's dibits — 132 (264 bits).</summary>
    public const int BurstDibits = 132;

    /// <summary>A burst plus its CACH — 144 dibits.</summary>
    public const int FrameDibits = 144;

    /// <summary>The CACH: 24 bits — 12 dibits — ahead of the burst.</summary>
    public const int CachDibits = 12;

    /// <summary>The first dibit past the sync — 78.</summary>
    const int SyncEndDibit = 78;

    const int RingLength = 2048;

    /// <summary>Bursts read on past the last sync before the burst train is dropped.</summary>
    const int MaxBurstsWithoutSync = 13;

    /// <summary>A block decode with more corrections than this is rejected.</summary>
    const int MaxBptcCorrections = 12;

    readonly byte[] _ring = new byte[RingLength];
    readonly byte[] _bits = new byte[264];
    readonly byte[] _info = new byte[196];
    readonly byte[] _decoded = new byte[96];
    readonly byte[] _lcBits = new byte[72];
    readonly byte[] _lcBytes = new byte[12];
    readonly byte[] _cach = new byte[24];
    readonly byte[] _voice = new byte[216];
    readonly Bptc19696 _bptc = new();
    readonly Slot[] _slots = { new(), new() };

    long _count;
    long _nextEnd = -1;
    int _latest = -1;
    long _referenceEnd;
    long _lastEnd = long.MinValue / 2;
    int _withoutSync;
    int _deferred = -1, _deferredAt;

    bool _hasSystem;
    bool _systemRegistration;
    int _systemModel;
    int _systemNet;
    int _systemSite;
    int _systemPar;
    int _systemVersion = -1;

    /// <summary>Increments whenever the data shown — the call, the channel or the alias —
    /// changes.</summary>
    public int Version { get; private set; }

    /// <summary>Where the decoded speech goes; <c>null</c> (the default) decodes the link
    /// control only.</summary>
    public IVoiceFrameSink? VoiceFrames { get; set; }

    /// <summary>
    /// The call heard most recently, from either of the repeater's two slots, or <c>null</c>;
    /// see <see cref="DmrCall"/>.
    /// </summary>
    public DmrCall? Call => _latest >= 0 && _slots[_latest].HasCall ? _slots[_latest].Call : null;

    /// <summary>The talker alias of the latest call, or <c>null</c>.</summary>
    public string? Alias => _latest >= 0 ? _slots[_latest].AliasText() : null;

    /// <summary>The DMR bursts seen.</summary>
    public int Bursts { get; private set; }

    /// <summary>The voice bursts among them.</summary>
    public int VoiceBursts { get; private set; }

    /// <summary>The voice link control header bursts decoded.</summary>
    public int Headers { get; private set; }

    /// <summary>The terminator bursts decoded.</summary>
    public int Terminators { get; private set; }

    /// <summary>The full link control messages read out of voice call bursts.</summary>
    public int EmbeddedMessages { get; private set; }

    /// <summary>Bursts rejected by a failed check.</summary>
    public int FailedBursts { get; private set; }

    /// <summary>
    /// Whether only idle bursts have been seen: no voice, and no data type other than idle.
    /// </summary>
    public bool IdleAlone
    {
        get
        {
            if (VoiceBursts > 0 || DataTypeCounts[IdleDataType] == 0)
                return false;

            for (var type = 0; type < DataTypeCounts.Length; type++)
                if (type != IdleDataType && DataTypeCounts[type] > 0)
                    return false;

            return true;
        }
    }

    /// <summary>The data type of an idle burst.</summary>
    public const int IdleDataType = 9;

    /// <summary>The count of data bursts by data type.</summary>
    public int[] DataTypeCounts { get; } = new int[16];

    // --- Control channels ---------------------------------------------------------------

    /// <summary>
    /// The system last named by an Aloha or broadcast CSBK, or <c>null</c> until one is heard.
    /// </summary>
    public DmrSystem? TrunkedSystem => _hasSystem ? new DmrSystem(
        _systemModel, _systemNet, _systemSite, _systemPar, _systemVersion, _systemRegistration
    ) : null;

    /// <summary>
    /// The last channel grant heard on the control channel, or <c>null</c> until one is heard.
    /// </summary>
    public DmrGrant? LastGrant { get; private set; }

    /// <summary>Aloha CSBKs read.</summary>
    public int Alohas { get; private set; }

    /// <summary>Broadcast CSBKs read.</summary>
    public int Broadcasts { get; private set; }

    /// <summary>Channel grant CSBKs read.</summary>
    public int Grants { get; private set; }

    /// <summary>The CSBKs whose CRC passed.</summary>
    public int Csbks { get; private set; }

    /// <summary>The CSBKs whose CRC failed.</summary>
    public int CsbkCrcFailures { get; private set; }

    /// <summary>The 12 octets of the last CSBK block decoded.</summary>
    public byte[] LastCsbkOctets { get; } = new byte[12];

    /// <summary>
    /// The last CSBK that passed its CRC, or <c>null</c>; see <see cref="DmrCsbk"/>.
    /// </summary>
    public DmrCsbk? LastCsbk { get; private set; }

    /// <summary>The latest colour code read.</summary>
    public int ColourCode => Math.Max(_slots[0].ColourCode, _slots[1].ColourCode);

    /// <summary>
    /// Forgets the calls on air — the channel is being left for the control channel.
    /// </summary>
    public void Reset()
    {
        _hasSystem = false;
        _systemVersion = -1;
        LastGrant = null;
        _nextEnd = -1;
        _latest = -1;
        _deferred = -1;
        _lastEnd = long.MinValue / 2;
        _withoutSync = 0;
        foreach (var slot in _slots)
            slot.Reset();
        Version++;
    }

    /// <summary>Feeds a dibit, then the sync detector's reading of it.</summary>
    public void Add(sbyte symbol, SyncDetector sync)
    {
        ArgumentNullException.ThrowIfNull(sync);

        // Each dibit is stored as two bits, and the +3, +1, -1, -3 symbols become 01, 00, 10, 11.
        // Any value other than +3, +1 or -1 is taken as -3, so an out-of-range symbol still gives
        // a dibit.
        _ring[_count % RingLength] = symbol switch
        {
            +3 => 1, +1 => 0, -1 => 2, _ => 3,
        };
        _count++;

        // The detector marks a sync on the dibit that ends it, so LastSyncAt equals the count only
        // on the dibit just stored. A DMR sync is handled here and never read as burst data.
        if (sync.LastSyncAt == _count && sync.LastSync is { Protocol: DigitalProtocol.Dmr } signature)
        {
            // The burst ends 54 dibits after the last dibit of its sync.
            var syncEnd = _count + 54;

            // A sync more than two dibits off the expected burst end starts a new burst
            // train and rebases the slot phase; otherwise the reference follows the sync.
            var relativeGap = syncEnd - _nextEnd;
            // If no train is running, or the sync lands more than two dibits from the expected
            // end, the slot phase starts over. Each slot's fragments and CACH confirmation are
            // dropped, since the old slot naming may no longer hold.
            if (_nextEnd < 0 || Math.Abs(relativeGap) > 2)
            {
                _referenceEnd = syncEnd;
                foreach (var slot in _slots)
                {
                    slot.ExpectFragments(-1);
                    slot.Forget();
                }
            }
            else
            {
                // A small drift moves the reference by the same amount. This keeps the parity of
                // (end - reference) / 144 stable across the train, so the slot phase holds.
                _referenceEnd += syncEnd - _nextEnd;
            }

            _nextEnd = syncEnd;
            _withoutSync = 0;
            _pendingSync = signature.Name.EndsWith("data", StringComparison.Ordinal)
                ? SyncKind.Data
                : signature.Name.EndsWith("voice", StringComparison.Ordinal)
                    ? SyncKind.Voice
                    : SyncKind.Other;
            // Returning here keeps the sync dibit from also being taken as a burst end. The burst
            // is decoded 54 dibits later, when the count reaches _nextEnd.
            return;
        }

        if (_nextEnd >= 0 && _count == _nextEnd)
        {
            // A burst with no sync of its own is decoded only while the detector still declares
            // DMR. After 13 sync-less bursts the train is dropped and _nextEnd goes back to -1.
            if (_pendingSync == SyncKind.None && (sync.Declared != DigitalProtocol.Dmr || _withoutSync > MaxBurstsWithoutSync))
            {
                _nextEnd = -1;
                return;
            }

            DecodeBurst(_nextEnd, _pendingSync);
            _pendingSync = SyncKind.None;
            _withoutSync++;
            _nextEnd += FrameDibits;
        }
    }

    /// <summary>
    /// The kind of the last sync is held until its burst ends. It is reset to None after each
    /// burst, so the bursts that follow are read as voice bursts without sync.
    /// </summary>
    SyncKind _pendingSync = SyncKind.None;

    enum SyncKind { None, Voice, Data, Other }

    /// <summary>
    /// A dibit of the burst that ends at <paramref name="end"/>.
    /// </summary>
    byte Dibit(long end, int index) => _ring[(int)((end - BurstDibits + index) % RingLength)];

    void DecodeBurst(long end, SyncKind sync)
    {
        // The first 132 dibits of the stream cannot fill a burst. Skipping them keeps Dibit from
        // using a negative ring index.
        if (end < BurstDibits)
            return;

        Bursts++;

        // The CACH is read only when this burst follows the previous one a frame later.
        var onPitch = Math.Abs(end - FrameDibits - _lastEnd) <= 2;
        _lastEnd = end;
        // Bursts 144 dibits apart take turns between the two slots. For example, an end 432 dibits
        // (three frames) past the reference gives 3 & 1 = 1, which is the second slot.
        var phase = (int)(((end - _referenceEnd) / FrameDibits) & 1);
        var slot = _slots[phase];
        slot.ByPlace = phase + 1;

        // Dibit i gives _bits[2i] and _bits[2i + 1].
        for (var i = 0; i < BurstDibits; i++)
        {
            var d = Dibit(end, i);
            _bits[2 * i] = (byte)(d >> 1);
            _bits[2 * i + 1] = (byte)(d & 1);
        }

        (bool Colour, int Slot, int Place)? tact = null;

        // The CACH takes the 12 dibits just before the burst. It is read only when the previous
        // burst ended one frame earlier, because otherwise those dibits may not be a CACH.
        if (onPitch && end - BurstDibits - CachDibits >= 0)
        {
            for (var j = 0; j < CachDibits; j++)
            {
                var d = Dibit(end - CachDibits, j);
                _cach[2 * j] = (byte)(d >> 1);
                _cach[2 * j + 1] = (byte)(d & 1);
            }

            tact = Cach.Decode(_cach);
        }

        // A change held back for four bursts without a CACH confirming its slot is published
        // anyway.
        if (_deferred >= 0 && Bursts - _deferredAt >= 4)
            PublishDeferred();

        if (sync == SyncKind.Voice)
        {
            // The first burst of a superframe: no embedded signalling, the fragments start
            // over.
            slot = Confirm(slot, phase, tact);
            VoiceBursts++;
            slot.ExpectFragments(0);
            HandOutVoice(slot);
            return;
        }

        if (sync == SyncKind.Other)
            return;

        if (sync == SyncKind.Data)
        {
            DecodeDataBurst(slot, phase, tact);
            return;
        }

        // The EMB of a voice burst without sync: the 8 bits before and the 8 bits after the
        // embedded signalling, QR (16,7) coded — colour code and LCSS.
        var emb = 0;
        // The bit order is the first half then the second half, so the 16-bit QR word reads
        // straight across the sync.
        for (var i = 108; i < 116; i++) emb = (emb << 1) | _bits[i];
        for (var i = 148; i < 156; i++) emb = (emb << 1) | _bits[i];

        var decoded = DmrCodes.Qr16Decode(emb, 1);
        // An EMB that cannot be decoded, or that carries another colour code than the slot's,
        // means the burst is not taken as voice. Nothing is counted and no speech is handed on.
        if (decoded is not { } emb2 || (slot.ColourCode >= 0 && emb2 >> 3 != slot.ColourCode))
            return;

        slot = Confirm(slot, phase, tact);
        VoiceBursts++;
        HandOutVoice(slot);
        slot.ColourCode = emb2 >> 3;
        var lcss = emb2 & 3;

        // The embedded signalling fragment: bits 116–147 of the burst.
        slot.AddFragment(lcss, _bits.AsSpan(116, 32));
        if (slot.FragmentsComplete && EmbeddedSignalling.Decode(slot.Fragments, _lcBits))
        {
            EmbeddedMessages++;
            Apply(slot, DmrLinkControl.Parse(_lcBits), header: false, terminator: false);
        }
    }

    /// <summary>
    /// Hands on the 216 speech bits of a voice burst — the two halves around the sync, in
    /// order.
    /// </summary>
    void HandOutVoice(Slot slot)
    {
        var sink = VoiceFrames;
        if (sink == null)
            return;

        // Bits 108–155 are the sync or the embedded signalling. The speech is bits 0–107 and
        // 156–263, which gives 216 bits.
        _bits.AsSpan(0, 108).CopyTo(_voice);
        _bits.AsSpan(156, 108).CopyTo(_voice.AsSpan(108));
        sink.OnVoiceFrame(DigitalProtocol.Dmr, slot.Channel, _voice);
    }

    /// <summary>
    /// Names the burst's slot from its CACH, if one was read. A CACH that disagrees with the
    /// slot already named swaps the two slots' states.
    /// </summary>
    Slot Confirm(Slot slot, int phase, (bool Colour, int Slot, int Place)? tact)
    {
        if (tact is not { } cach)
            return slot;

        var place = cach.Slot;
        // The CACH disagrees with what this slot was already named. The two slots' states swap
        // places, so each call stays with its real channel. The latest and deferred indices flip
        // with them, and a value of -1 stays -1.
        if (slot.Known != 0 && slot.Known != place)
        {
            (_slots[0], _slots[1]) = (_slots[1], _slots[0]);
            _latest = _latest < 0 ? _latest : _latest ^ 1;
            _deferred = _deferred < 0 ? _deferred : _deferred ^ 1;
            slot = _slots[phase];
            slot.ByPlace = phase + 1;
        }
        slot.Name(place);
        // The two channels are 1 and 2, so naming one slot also names the other.
        _slots[phase ^ 1].Name(3 - place);

        if (_deferred >= 0 && _slots[_deferred].ChannelConfirmed)
            PublishDeferred();
        return slot;
    }

    /// <summary>
    /// A data burst: the slot type — colour code and data type, Golay (20,8) coded — sits on
    /// both sides of the sync; data types 0–3 carry a BPTC (196,96) coded block around it.
    /// </summary>
    void DecodeDataBurst(Slot slot, int phase, (bool Colour, int Slot, int Place)? tact)
    {
        var emb = 0;
        // The slot type is 10 bits on each side of the sync, which makes the 20-bit Golay word.
        for (var i = 98; i < 108; i++) emb = (emb << 1) | _bits[i];
        for (var i = 156; i < 166; i++) emb = (emb << 1) | _bits[i];

        if (DmrCodes.Golay20Decode(emb, 2) is not { } sync)
        {
            FailedBursts++;
            return;
        }

        slot = Confirm(slot, phase, tact);
        // The Golay payload is 8 bits: the colour code in the high nibble and the data type in the
        // low nibble. The type therefore indexes the 16 counters without going out of range.
        var type = sync & 0xF;
        DataTypeCounts[type]++;

        if (type is 0 or 1 or 2 or 3)
        {
            _bits.AsSpan(0, 98).CopyTo(_info);
            _bits.AsSpan(166, 98).CopyTo(_info.AsSpan(98));

            // A block that decodes but needed more than 12 corrections is rejected the same as one
            // that fails.
            if (!_bptc.Decode(_info, _decoded, out var errors) || errors > MaxBptcCorrections)
            {
                FailedBursts++;
                return;
            }

            slot.ColourCode = sync >> 4;
            slot.LastDataType = type;
            // Any data burst breaks the voice superframe, so collecting embedded fragments stops
            // until the next voice sync.
            slot.ExpectFragments(-1);

            if (type == 3)
            {
                DecodeCsbk();
                return;
            }

            if (type == 0) // Privacy header
            {
                slot.Encrypted = true;
                // A privacy header marks the call encrypted and makes this slot the latest at
                // once, without waiting for a CACH.
                _latest = Array.IndexOf(_slots, slot);
                Version++;
                return;
            }

            // The 96 bits as 12 octets; the last three carry the Reed-Solomon parity,
            // masked for a header or a terminator.
            Array.Clear(_lcBytes);
            for (var i = 0; i < 96; i++)
                _lcBytes[i / 8] = (byte)((_lcBytes[i / 8] << 1) | _decoded[i]);

            // A header and a terminator use different masks on the parity octets. Type 1 uses 0x96
            // and type 2 uses 0x99, so using the wrong mask fails the check.
            var scramble = type == 1 ? (byte)0x96 : (byte)0x99;
            _lcBytes[9] ^= scramble;
            _lcBytes[10] ^= scramble;
            _lcBytes[11] ^= scramble;

            if (!DmrCodes.Rs129Check(_lcBytes))
            {
                FailedBursts++;
                return;
            }

            // The link control is the first 72 bits (nine octets), and the parity is left out.
            _decoded.AsSpan(0, 72).CopyTo(_lcBits);
            Apply(slot, DmrLinkControl.Parse(_lcBits), header: type == 1, terminator: type == 2);
            return;
        }

        slot.ColourCode = sync >> 4;
        slot.LastDataType = type;
        slot.ExpectFragments(-1);
    }

    /// <summary>
    /// A control block (CSBK): ten octets and a CRC-CCITT, masked with 0xA5A5.
    /// </summary>
    void DecodeCsbk()
    {
        Array.Clear(_lcBytes);
        for (var i = 0; i < 96; i++)
            _lcBytes[i / 8] = (byte)((_lcBytes[i / 8] << 1) | _decoded[i]);

        var rawFirst = _lcBytes.AsSpan(0, 12);
        rawFirst.CopyTo(LastCsbkOctets);

        // The last two octets hold the CRC masked with 0xA5A5. Unmasking them gives the CRC to
        // compare with the first ten octets.
        var crc = ((_lcBytes[10] << 8) | _lcBytes[11]) ^ 0xA5A5;
        if (crc != DmrCodes.CrcCcitt(_lcBytes.AsSpan(0, 10)))
        {
            FailedBursts++;
            CsbkCrcFailures++;
            // A failed CRC still bumps Version, because LastCsbkOctets has already changed.
            Version++;
            return;
        }

        Csbks++;
        var opcode = _lcBytes[0] & 0x3F;
        var cbf = _lcBytes[1];

        var target = 0;
        var source = 0;
        var group = false;

        // The ids are read only for opcodes 56 and 61 with a zero CBF octet. For every other CSBK
        // they stay 0.
        if (cbf == 0x00 && opcode is 56 or 61)
        {
            target = _lcBytes[4] << 16 | _lcBytes[5] << 8 | _lcBytes[6];
            source = _lcBytes[7] << 16 | _lcBytes[8] << 8 | _lcBytes[9];
            group = opcode == 61 && (_lcBytes[2] & 0x40) != 0;
        }

        LastCsbk = new DmrCsbk(opcode, cbf, target, source, group);
        if (cbf == 0x00)
            ReadTrunking(opcode);

        Version++;
    }

    void ReadTrunking(int opcode)
    {
        switch (opcode)
        {
            case 25: // Aloha
                Alohas++;
                // The 16-bit system code is octets 5–6. The Aloha also carries a version in bits
                // 2–4 of octet 2.
                ApplySystem(_lcBytes[5] << 8 | _lcBytes[6], _lcBytes[2] >> 2 & 7, (_lcBytes[4] & 0x10) != 0);
                break;

            case 40: // Broadcast
                Broadcasts++;
                // A broadcast carries no version, so the one last taken from an Aloha is kept.
                ApplySystem(_lcBytes[5] << 8 | _lcBytes[6], _systemVersion, (_lcBytes[4] & 0x10) != 0);
                break;

            case >= 48 and <= 54: // Channel grants
            {
                Grants++;
                // The logical channel number is byte 2 and byte 3's high nibble; the slot bit
                // and the emergency bit sit in byte 3
                var channel = _lcBytes[2] << 4 | _lcBytes[3] >> 4;
                // The slot bit is 0 or 1 and becomes slot 1 or 2.
                var slot = (_lcBytes[3] >> 3 & 1) + 1;
                var emergency = (_lcBytes[3] & 2) != 0;

                var target = _lcBytes[4] << 16 | _lcBytes[5] << 8 | _lcBytes[6];
                var source = _lcBytes[7] << 16 | _lcBytes[8] << 8 | _lcBytes[9];
                var group = opcode is 49 or 50 or 52;
                LastGrant = new DmrGrant(opcode, group, target, source, channel, slot, emergency);
                break;
            }
        }
    }

    /// <summary>Registers the system a broadcast or Aloha named.</summary>
    void ApplySystem(int code, int version, bool registration)
    {
        // The top two bits of the code are the model, the next 12 bits are the network and site,
        // and the low 2 bits are the parameters. The model fixes how many low bits the site number
        // takes: 3, 5, 8 or 10.
        var model = code >> 14;
        var parameters = code & 0x3;
        var site = code >> 2 & 0xFFF;
        var bits = model switch { 0 => 3, 1 => 5, 2 => 8, _ => 10 };
        // For example, model 1 has 5 site bits, so a 12-bit value of 0x123 gives network 9 and
        // site 3.
        var net = site >> bits;
        var siteNumber = site & ((1 << bits) - 1);

        if (!_hasSystem || model != _systemModel || net != _systemNet || siteNumber != _systemSite || parameters != _systemPar || version != _systemVersion || registration != _systemRegistration)
        {
            (_systemModel, _systemNet, _systemSite, _systemPar, _systemVersion, _systemRegistration) = (model, net, siteNumber, parameters, version, registration);
            _hasSystem = true;
        }
    }

    void Apply(Slot slot, DmrLinkControl lc, bool header, bool terminator)
    {
        if (header)
        {
            Headers++;
            slot.BeginCall();
        }

        if (terminator)
        {
            Terminators++;
            // A terminator for a call already ended on this slot is dropped, so repeated
            // terminators do not announce the same end again.
            if (lc.IsVoiceChannelUser && slot.HasEnded(lc))
                return;
        }

        if (lc.IsVoiceChannelUser)
        {
            slot.SetCall(lc, terminator);
            Tell(slot);
        }
        else if (lc.IsTalkerAliasHeader || lc.IsTalkerAliasBlock)
        {
            slot.AddAlias(lc);
            Tell(slot);
        }
    }

    /// <summary>
    /// Announces a slot's change, or holds it back until a CACH confirms the slot's channel —
    /// four bursts at the most.
    /// </summary>
    void Tell(Slot slot)
    {
        var channel = slot == _slots[0] ? 0 : 1;
        if (!slot.ChannelConfirmed)
        {
            // Only the first hold on a channel starts the four-burst wait. Later changes on the
            // same channel do not push that wait back.
            if (_deferred != channel)
            {
                _deferred = channel;
                _deferredAt = Bursts;
            }
            return;
        }

        _latest = channel;
        Version++;
    }

    void PublishDeferred()
    {
        if (_deferred >= 0)
        {
            _latest = _deferred;
            _deferred = -1;
            Version++;
        }
    }

    /// <summary>A time slot's state and the call on it.</summary>
    sealed partial class Slot
    {
        // The slot's channel is the running count's guess until a CACH names it.
        public int ByPlace { get; set; } = 1;
        public int Channel { get => Known != 0 ? Known : ByPlace; }
        public int Known { get; private set; }
        public bool ChannelConfirmed { get; private set; }
        public void Name(int channel) { Known = channel; ChannelConfirmed = true; }
        public void Forget() => ChannelConfirmed = false;

        public int ColourCode { get; set; } = -1;

        /// <summary>The data type the last data burst here had.</summary>
        public int LastDataType { get; set; } = -1;

        public bool Encrypted { get; set; }
        public bool HasCall { get; private set; }

        bool _group;
        bool _emergency;
        bool _ended;
        int _destination;
        int _source;

        public DmrCall Call => new(Channel, ColourCode, _group, _destination, _source, Encrypted, _emergency, _ended);

        public void Reset()
        {
            HasCall = false;
            Encrypted = false;
            ChannelConfirmed = false;
            Known = 0;
            ByPlace = 1;
            ColourCode = -1;
            LastDataType = -1;
            _ended = false;
            _nextFragment = -1;
            ClearAlias();
        }

        public void BeginCall()
        {
            _ended = false;
            Encrypted = false;
            ClearAlias();
        }

        /// <summary>Whether the call named has already ended here.</summary>
        public bool HasEnded(DmrLinkControl lc) =>
            HasCall && _ended && _group == lc.IsGroup && _destination == lc.Destination && _source == lc.Source;

        public void SetCall(DmrLinkControl lc, bool ended)
        {
            (_group, _destination, _source, _emergency) = (lc.IsGroup, lc.Destination, lc.Source, lc.Emergency);
            // Privacy stays set across the call once a privacy header or a link control marks it.
            // Only BeginCall or Reset clears it.
            Encrypted |= lc.Privacy;
            _ended = ended;
            HasCall = true;
        }

        // --- Embedded link control ----------------------------------------------------
        //
        // Four 32-bit fragments: the first with LCSS 1, the two middle ones with LCSS 3,
        // the last with LCSS 2.

        readonly byte[] _fragments = new byte[4 * 32];
        int _nextFragment = -1;

        public ReadOnlySpan<byte> Fragments => _fragments;
        public bool FragmentsComplete => _nextFragment == 4;

        public void ExpectFragments(int next) => _nextFragment = next;

        public void AddFragment(int lcss, ReadOnlySpan<byte> fragment)
        {
            var wanted = _nextFragment switch
            {
                0 => 1,
                1 or 2 => 3,
                3 => 2,
                _ => -1
            };

            // LCSS 1 always starts a new message, whatever came before it.
            if (lcss == 1)
            {
                _nextFragment = 0;
                wanted = 1;
            }

            if (_nextFragment is < 0 or > 3 || lcss != wanted)
            {
                // A fragment out of order drops the message. Only a start fragment is kept, as
                // fragment 0, and collecting then waits for fragment 1.
                _nextFragment = lcss == 1 ? 1 : -1;
                if (lcss == 1)
                    fragment.CopyTo(_fragments);
                return;
            }

            fragment.CopyTo(_fragments.AsSpan(_nextFragment * 32));
            _nextFragment++;
        }

        // --- Talker alias ------------------------------------------------------------
        //
        // The header carries 49 bits of the alias, each of the three blocks 56.
        readonly byte[] _aliasBits = new byte[49 + 3 * 56];
        int _aliasParts, _aliasFormat, _aliasLength;
        string? _aliasText;

        void ClearAlias()
        {
            _aliasParts = 0;
            _aliasText = null;
            Array.Clear(_aliasBits);
        }

        public void AddAlias(DmrLinkControl lc)
        {
            // The header is part 0. The blocks take parts 1–3 from opcodes 5–7 as the code shows;
            // their bits go after the header's 49 bits, 56 bits each.
            var part = lc.IsTalkerAliasHeader ? 0 : lc.Opcode - 5 + 1;
            var data = lc.AliasData;
            var width = part == 0 ? 49 : 56;
            var start = part == 0 ? 0 : 49 + (part - 1) * 56;
            for (var i = 0; i < width; i++)
                _aliasBits[start + i] = (byte)(data >> width - 1 - i & 1);

            if (part == 0)
                (_aliasFormat, _aliasLength) = (lc.AliasFormat, lc.AliasLength);

            // Each part sets one bit, so a repeated part is overwritten and not counted twice. The
            // cached text is cleared so that it is rebuilt.
            _aliasParts |= 1 << part;
            _aliasText = null;
        }
    }
}

using System.Runtime.CompilerServices;

namespace Selrovel.Dsp.Digital.Tetra;

/// <summary>
/// Pulls the system information out of a TETRA control channel: the broadcast block decoded on its sync bursts
/// (scrambled with code zero) and the half-slot blocks of the normal bursts that follow (scrambled with the
/// extended colour code), whose Sysinfo messages carry the main carrier. Symbols reach it through
/// <see cref="Add"/> inside the sync search, after the sync for the burst they end has been recorded.
/// </summary>
/// <remarks>
/// Each block is descrambled, deinterleaved, depunctured from rate 2/3 and Viterbi-decoded; the CRC covers all
/// of its type-2 bits but the last four.
/// </remarks>
public sealed class TetraDecoder
{
	/// <summary>
	/// A slot is 255 symbols; the offsets in Add count back from the end of a sync sequence within
	/// one.
	/// </summary>
	public const int SymbolRate = 18_000, SlotSymbols = 255;
	private const int RingLength = 1024, SyncBlockSymbols = 60, TrainingSymbols = 19, BlockSymbols = 108;
	private const int BschType2 = 80, SchHdType2 = 124 + 20;

	/// <summary>
	/// Two bits per symbol, stored as a dibit index so inversion is a single XOR with 2.
	/// </summary>
	private readonly byte[] _ring = new byte[RingLength];
	private readonly byte[] _bits = new byte[2 * BlockSymbols];
	private readonly byte[] _type3 = new byte[2 * BlockSymbols];
	private readonly byte[] _mother = new byte[4 * SchHdType2];
	private readonly byte[] _type2 = new byte[SchHdType2];
	private readonly TetraCodes _codes = new();
	private long _count, _blockTwoAt = -1;
	private bool _inverted, _hasCell;
	private int _mcc, _mnc, _colourCode, _systemCode, _sharing, _timeslot, _frame, _multiframe, _ecc = -1;
	private double _mainCarrierMhz;

	/// <summary>Changes with every information word that changes the decoder's state.</summary>
	public int Version { get; private set; }

	/// <summary>The cell the received broadcast and system-information messages describe.</summary>
	public TetraCell? Cell =>
		_hasCell ? new TetraCell(
			_mcc, _mnc, _colourCode, _systemCode, _sharing, _timeslot, _frame, _multiframe, _mainCarrierMhz) : null;

	/// <summary>Sync bursts whose broadcast block passed its CRC — the presence measure for TETRA.</summary>
	public int SyncBursts { get; private set; }

	/// <summary>Sync bursts whose broadcast failed its CRC.</summary>
	public int FailedSyncBursts { get; private set; }

	/// <summary>Half-slot blocks that passed their CRC.</summary>
	public int HalfSlotBlocks { get; private set; }

	/// <summary>Half-slot blocks that failed their CRC.</summary>
	public int FailedBlocks { get; private set; }

	/// <summary>Sysinfo messages decoded.</summary>
	public int SysInfos { get; private set; }

	/// <summary>Drop everything learned from the previous signal.</summary>
	public void Reset()
	{
		_blockTwoAt = -1;
		_hasCell = false;
		_ecc = -1;
		_mainCarrierMhz = 0;
		Version++;
	}

	/// <summary>Feed one resolved symbol — and the sync the detector may have just matched against it.</summary>
	public void Add(sbyte symbol, SyncDetector sync)
	{
		ArgumentNullException.ThrowIfNull(sync);
		// Maps the levels 3, 1, -1, -3 to the dibits 01, 00, 10, 11; the inverted signal swaps the
		// first bit of each.
		_ring[_count % RingLength] = symbol switch { 3 => 1, 1 => 0, -1 => 2, _ => 3 };
		_count++;
		// LastSyncAt is compared with the count after the increment, so this symbol must be the
		// one that completed the sync.
		if (sync.LastSyncAt == _count && sync.LastSync is { Protocol: DigitalProtocol.Tetra } sync_)
		{
			switch (sync_.Name)
			{
				case "TETRA y":
					_inverted = sync.Inverted;
					DecodeSyncBurst();
					break;
				// A normal burst is taken only when its sync and the detector's polarity agree
				// with the polarity learned on the last sync burst; otherwise it falls through to
				// the default branch.
				case "TETRA n" or "TETRA p" when (sync_.Name == "TETRA p") == sync.Inverted == _inverted:
					// The first half-slot block ends where the training sequence starts, 126
					// symbols back; its second block is due 116 symbols on.
					DecodeHalfSlot(_count - 126);
					_blockTwoAt = _count + 116;
					break;
				default:
					// Any other TETRA sync only updates the polarity, so the next sync burst's
					// blocks are read the right way up.
					_inverted = sync.Inverted;
					break;
			}

			return;
		}

		// Checked only on symbols that matched no sync, so a sync landing on the same symbol drops
		// the pending second block.
		if (_blockTwoAt == _count)
		{
			DecodeHalfSlot(_count - BlockSymbols);
			_blockTwoAt = -1;
		}
	}

	/// <summary>The symbols counted from <paramref name="fromSymbol"/>, as two type-5 bits each.</summary>
	private void Bits(long fromSymbol, int symbols, Span<byte> bits)
	{
		for (var i = 0; i < symbols; i++)
		{
			// The double modulo keeps the index non-negative if the start ever precedes zero.
			var level = _ring[((fromSymbol + i) % RingLength + RingLength) % RingLength];
			if (_inverted) level ^= 2;
			bits[2 * i] = (byte)(level >> 1);
			bits[2 * i + 1] = (byte)(level & 1);
		}
	}

	private void DecodeSyncBurst()
	{
		// Until 79 symbols have arrived the broadcast block would reach back before the first
		// symbol.
		if (_count < SyncBlockSymbols + TrainingSymbols) return;
		Span<byte> coded = _bits.AsSpan(0, 2 * SyncBlockSymbols);
		// The broadcast block is the 60 symbols just before the 19-symbol training sequence that
		// ended on this symbol.
		Bits(_count - SyncBlockSymbols - TrainingSymbols, SyncBlockSymbols, coded);
		TetraCodes.Scramble(coded, 0);
		var type3 = _type3.AsSpan(0, 2 * SyncBlockSymbols);
		TetraCodes.Deinterleave(coded, type3, 11);
		var mother = _mother.AsSpan(0, 4 * BschType2);
		TetraCodes.DepunctureTwoThirds(type3, mother);
		var type2 = _type2.AsSpan(0, BschType2);
		_codes.ViterbiDecode(mother, type2);
		if (!TetraCodes.BlockCheckPasses(type2[..(BschType2 - 4)]))
		{
			FailedSyncBursts++;
			return;
		}

		SyncBursts++;
		var systemCode = Value(type2, 0, 4);
		var colourCode = Value(type2, 4, 6);
		// The timeslot number is sent from zero and kept from one.
		var timeslot = Value(type2, 10, 2) + 1;
		var frame = Value(type2, 12, 5);
		var multiframe = Value(type2, 17, 6);
		var sharing = Value(type2, 23, 2);
		var mcc = Value(type2, 31, 10);
		var mnc = Value(type2, 41, 14);
		// Only a new cell identity clears the carrier; timing fields change every burst and do not
		// bump Version.
		var changed = !_hasCell || mcc != _mcc || mnc != _mnc || colourCode != _colourCode;
		(_systemCode, _colourCode, _timeslot, _frame, _multiframe, _sharing, _mcc, _mnc) = (
			systemCode, colourCode, timeslot, frame, multiframe, sharing, mcc, mnc);
		// Half-slot blocks cannot be descrambled until this has been set.
		_ecc = TetraCodes.ExtendedColourCode(mcc, mnc, colourCode);
		_hasCell = true;
		if (changed)
		{
			_mainCarrierMhz = 0; // a carrier is only valid for the cell it was learned under
			Version++;
		}
	}

	private void DecodeHalfSlot(long fromSymbol)
	{
		// Without an extended colour code no half-slot block is decoded.
		if (_ecc < 0 || fromSymbol < 0) return;
		Span<byte> coded = _bits.AsSpan(0, 2 * BlockSymbols);
		Bits(fromSymbol, BlockSymbols, coded);
		TetraCodes.Scramble(coded, _ecc);
		var type3 = _type3.AsSpan(0, 2 * BlockSymbols);
		TetraCodes.Deinterleave(coded, type3, 101);
		var mother = _mother.AsSpan(0, 4 * SchHdType2);
		TetraCodes.DepunctureTwoThirds(type3, mother);
		var type2 = _type2.AsSpan(0, SchHdType2);
		_codes.ViterbiDecode(mother, type2);
		if (!TetraCodes.BlockCheckPasses(type2[..(SchHdType2 - 4)]))
		{
			FailedBlocks++;
			return;
		}

		HalfSlotBlocks++;
		// Only messages whose first two fields are 2 and 0 carry the carrier fields read below.
		if (Value(type2, 0, 2) != 2 || Value(type2, 2, 2) != 0) return;
		var carrier = Value(type2, 4, 12);
		var band = Value(type2, 16, 4);
		var offsetCode = Value(type2, 20, 2);
		var offset = offsetCode switch { 1 => 0.00625, 2 => -0.00625, 3 => 0.0125, _ => 0.0 };
		// For example band 4, carrier 1000, offset code 1 give 400 + 25 + 0.00625 = 425.00625 MHz.
		var mhz = band * 100 + carrier * 0.025 + offset;
		SysInfos++;
		// A repeat of the same carrier leaves Version unchanged.
		if (mhz != _mainCarrierMhz)
		{
			_mainCarrierMhz = mhz;
			Version++;
		}
	}

	private static int Value(ReadOnlySpan<byte> bits, int at, int length)
	{
		var value = 0;
		// Most significant bit first.
		for (var i = 0; i < length; i++) value = value << 1 | bits[at + i];
		return value;
	}
}

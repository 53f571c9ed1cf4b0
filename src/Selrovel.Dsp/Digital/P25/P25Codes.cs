using System.Numerics;
using System.Runtime.CompilerServices;

namespace Selrovel.Dsp.Digital.P25;

/// <summary>
/// The block codes P25 Phase 1 carries its link-layer data in: the (24,12) Golay code and its (18,6)
/// shortening, the (10,6) Hamming code, Reed-Solomon parity over GF(64), and the (63,16) BCH code of the NID
/// with an overall-parity bit, decoded by weight against every codeword. The Golay decoder finds the word
/// nearest the received one by XORing every valid codeword against it — no two differ in fewer than eight
/// bits, so three errors in twenty-four bits never reach a second one.
/// </summary>
public static class P25Codes
{
	/// <summary>x^11 + x^10 + x^6 + x^5 + x^4 + x^2 + 1.</summary>
	private const int GolayPolynomial = 0b1100_0111_0101;
	/// <summary>
	/// Built before Golay18Words, which reads from it, so the declaration order here matters.
	/// </summary>
	private static readonly int[] Golay24Words = MakeGolay24();
	private static readonly int[] Golay18Words = MakeGolay18();

	/// <summary>The remainder of dividing a <paramref name="bits"/>-wide word by <paramref name="generator"/>.</summary>
	private static int Remainder(long word, int bits, int generator)
	{
		// The degree is the index of the generator's top bit, 11 for the Golay polynomial.
		var degree = 31 - BitOperations.LeadingZeroCount((uint)generator);
		for (var bit = bits - 1; bit >= degree; bit--)
		{
			if (((word >> bit) & 1) != 0) word ^= (long)generator << (bit - degree);
		}

		return (int)word;
	}

	/// <summary>
	/// Golay(24,12): its 4 096 codewords, each word's 12 information bits with its Golay(23,12) parity
	/// appended and an overall-parity bit in the least significant place.
	/// </summary>
	private static int[] MakeGolay24()
	{
		var words = new int[1 << 12];
		for (var info = 0; info < 1 << 12; info++)
		{
			var shifted = (long)info << 11;
			var parity = Remainder(shifted, 23, GolayPolynomial);
			var word = (int)(shifted | parity);
			var overall = BitOperations.PopCount((uint)word) & 1;
			words[info] = word << 1 | overall;
		}

		return words;
	}

	/// <summary>Golay(18,6): the codewords of the first 64 messages, cut to their low eighteen bits.</summary>
	private static int[] MakeGolay18()
	{
		var words = new int[1 << 6];
		// Messages below 64 have their upper six information bits zero, so only the low eighteen
		// bits carry information.
		for (var message = 0; message < 1 << 6; message++) words[message] = Golay24Words[message] & 0x3_FFFF;
		return words;
	}

	/// <summary>The 24 symbol-bit word a twelve-bit message sends as.</summary>
	public static int Golay24Encode(int info12) => Golay24Words[info12 & 0xFFF];

	/// <summary>
	/// The twelve-bit message nearest the received 24-symbol-bit word, or <c>null</c> if it is more than three bits
	/// from any codeword — the corrective limit the code was built for — or farther than <paramref name="maxErrors"/>.
	/// </summary>
	public static int? Golay24Decode(int word24, int maxErrors = 3) => Nearest(Golay24Words, word24 & 0xFF_FFFF, Math.Min(maxErrors, 3));

	/// <summary>The 18 symbol-bit word a six-bit message sends as.</summary>
	public static int Golay18Encode(int info6) => Golay18Words[info6 & 0x3F];

	/// <summary>The six-bit message nearest the received 18-symbol-bit word, with the same limits as <see cref="Golay24Decode"/>.</summary>
	public static int? Golay18Decode(int word18, int maxErrors = 3) => Nearest(Golay18Words, word18 & 0x3_FFFF, Math.Min(maxErrors, 3));

	/// <summary>The index of the codeword nearest <paramref name="received"/>, provided its distance is at most <paramref name="maxErrors"/>.</summary>
	private static int? Nearest(int[] words, int received, int maxErrors)
	{
		var best = -1;
		var distance = int.MaxValue;
		for (var i = 0; i < words.Length; i++)
		{
			var d = BitOperations.PopCount((uint)(words[i] ^ received));
			// Ties keep the earlier codeword.
			if (d >= distance) continue;
			best = i;
			distance = d;
			if (d == 0) break;
		}

		// If no codeword lies within maxErrors the result is null rather than the nearest index.
		return distance <= maxErrors ? best : null;
	}

	/// <summary>The encoded form of a six-bit information word: the six information bits, then their four parity bits.</summary>
	public static int Hamming10Encode(int info6)
	{
		var parity = 0;
		for (var bit = 0; bit < 6; bit++)
		{
			if (((info6 >> (5 - bit)) & 1) != 0) parity ^= Hamming10Parity[bit];
		}

		return ((info6 & 0x3F) << 4) | parity;
	}

	/// <summary>The six information bits of a received word, corrected where one bit was wrong; <c>null</c> where two were.</summary>
	public static int? Hamming10Decode(int word10)
	{
		var info = (word10 >> 4) & 0x3F;
		var syndrome = (Hamming10Encode(info) ^ word10) & 0xF;
		// A zero syndrome means the parity matches the information bits as received.
		if ((syndrome & 0xF) == 0) return info;
		for (var bit = 0; bit < 6; bit++)
		{
			if (Hamming10Parity[bit] == (syndrome & 0xF)) return info ^ (1 << (5 - bit));
		}

		// A syndrome of one bit is taken as an error in a parity bit, leaving the information bits
		// right.
		return BitOperations.PopCount((uint)syndrome) == 1 ? info : null;
	}

	/// <summary>The four parity bits each information bit contributes, first information bit first.</summary>
	private static readonly int[] Hamming10Parity = [0b1110, 0b1101, 0b1011, 0b0111, 0b0011, 0b1100];

	// GF(64) with α^6 = α + 1 and α = 2. Exp holds 126 powers of α, so the sum of two logarithms
	// never needs reducing modulo 63.

	/// <summary>α^i, for i up to 125 — long enough that a product never needs a reduction.</summary>
	private static readonly byte[] Exp = new byte[126];

	/// <summary>The logarithm to base α, the inverse of <see cref="Exp"/>.</summary>
	private static readonly byte[] Log = new byte[64];

	/// <summary>x^47 + x^46 + x^43 + x^42 + x^40 + x^39 + x^36 + x^33 + x^32 + x^27 + x^25 + x^24 + x^23 + x^22 + x^20 + x^19 + x^18 + x^16 + x^13 + x^12 + x^11 + x^9 + x^8 + x^5 + x^3 + x + 1, which its 47 parity bits are the remainder of.</summary>
	private const long BchPolynomial = 0b1100_1101_1001_0011_0000_1011_1101_1101_0011_1011_0010_1011;

	/// <summary>The parity each of the 16 information bits contributes, shifted up one place with its overall-parity bit appended.</summary>
	private static readonly long[] BchParityOfBit = MakeBchParity();

	/// <summary>Every codeword the 16 information bits of a NID can encode to, for nearest-codeword decoding.</summary>
	private static readonly long[] NidWords = MakeNidWords();

	/// <summary>
	/// The static field initialisers run before this body, so MakeNidWords has already used Exp and
	/// Log's neighbours; the Golay and BCH tables do not depend on the field.
	/// </summary>
	static P25Codes()
	{
		var element = 1;
		for (var power = 0; power < 63; power++)
		{
			Exp[power] = (byte)element;
			Log[element] = (byte)power;

			element <<= 1;
			// Reduces by x^6 + x + 1 once the element reaches 64.
			if (element >= 64) element ^= 0b100_0011;
		}

		// The second copy lets Multiply index the sum of two logarithms, at most 124, directly.
		for (var power = 63; power < 126; power++) Exp[power] = Exp[power - 63];

		LinkControlGenerator = Generator(12);
		EncryptionSyncGenerator = Generator(8);
		HeaderGenerator = Generator(16);
	}

	/// <summary>The product of two field elements — their logarithms' sum, modulo 63.</summary>
	private static byte Multiply(byte a, byte b) => a == 0 || b == 0 ? (byte)0 : Exp[Log[a] + Log[b]];

	/// <summary>The monic generator polynomial whose <paramref name="r"/> roots are α^1..α^r, lowest degree first and without its leading one.</summary>
	private static byte[] Generator(int r)
	{
		var generator = new byte[] { 1 };
		for (var root = 1; root <= r; root++)
		{
			var next = new byte[generator.Length + 1];
			for (var i = 0; i < generator.Length; i++)
			{
				// Multiplies the polynomial by (x + alpha^root); in GF(2^6) addition and
				// subtraction are both XOR.
				next[i] ^= Multiply(generator[i], Exp[root]);
				next[i + 1] ^= generator[i];
			}

			generator = next;
		}

		// Drops the leading coefficient, which is always 1.
		return generator[..r];
	}

	/// <summary>The link-control code's generator: degree 12, roots α^1..α^12.</summary>
	public static byte[] LinkControlGenerator { get; }

	/// <summary>The encryption-sync code's generator: degree 8, roots α^1..α^8.</summary>
	public static byte[] EncryptionSyncGenerator { get; }

	/// <summary>The header's Reed-Solomon generator: degree 16, roots α^1..α^16.</summary>
	public static byte[] HeaderGenerator { get; }

	/// <summary>The Reed-Solomon parity of a six-bit-symbol <paramref name="message"/>: the remainder of its division by <paramref name="generator"/>.</summary>
	public static void ReedSolomonParity(ReadOnlySpan<byte> message, byte[] generator, Span<byte> parity)
	{
		var r = generator.Length;
		ArgumentOutOfRangeException.ThrowIfNotEqual(parity.Length, r);
		parity.Clear();
		foreach (var symbol in message)
		{
			// The feedback symbol: the incoming message symbol plus the highest remainder
			// coefficient, kept to six bits.
			var symbol5 = (byte)((symbol ^ parity[0]) & 0x3F);
			for (var i = 0; i < r - 1; i++) parity[i] = (byte)(parity[i + 1] ^ Multiply(symbol5, generator[r - 1 - i]));
			parity[r - 1] = Multiply(symbol5, generator[0]);
		}
	}

	/// <summary>Whether the codeword's parity symbols are the ones its message symbols produce.</summary>
	public static bool ReedSolomonCheck(ReadOnlySpan<byte> codeword, byte[] generator)
	{
		var r = generator.Length;
		Span<byte> parity = stackalloc byte[r];
		ReedSolomonParity(codeword[..^r], generator, parity);
		return parity.SequenceEqual(codeword[^r..]);
	}

	private static long[] MakeNidWords()
	{
		var words = new long[1 << 16];
		for (var info = 0; info < words.Length; info++) words[info] = NidEncode(info);
		return words;
	}

	private static long[] MakeBchParity()
	{
		var words = new long[16];
		for (var bit = 0; bit < 16; bit++)
		{
			// Bit 0 of the information is the 63-bit word's top bit, 62.
			var parity = Remainder64(1L << (62 - bit));
			var overall = BitOperations.PopCount((ulong)((1L << (62 - bit)) | parity)) & 1L;
			words[bit] = (parity << 1) | overall;
		}

		return words;
	}

	/// <summary>The remainder of dividing a 63-bit word by the 47-degree generator.</summary>
	private static long Remainder64(long word)
	{
		for (var bit = 62; bit >= 47; bit--)
		{
			if (((word >> bit) & 1) != 0) word ^= BchPolynomial << (bit - 47);
		}

		return word & ((1L << 47) - 1);
	}

	/// <summary>The 64-bit codeword a sixteen-bit NID sends as.</summary>
	public static long NidEncode(int info16)
	{
		var parity = 0L;
		for (var bit = 0; bit < 16; bit++)
		{
			if (((info16 >> (15 - bit)) & 1) != 0) parity ^= BchParityOfBit[bit];
		}

		// Information occupies the top 16 bits; 47 parity bits and the overall-parity bit fill the
		// low 48.
		return ((long)(info16 & 0xFFFF) << 48) | parity;
	}

	/// <summary>The sixteen information bits of the codeword nearest <paramref name="word64"/>, provided it is at most <paramref name="maxErrors"/> bits away.</summary>
	public static int? NidDecode(long word64, int maxErrors = 11)
	{
		var best = -1;
		var distance = int.MaxValue;
		foreach (var candidate in NidWords)
		{
			var d = BitOperations.PopCount((ulong)(candidate ^ word64));
			if (d >= distance) continue;
			// Array.IndexOf rescans from the start, but the codewords are distinct, so it returns
			// the information word of this candidate.
			best = Array.IndexOf(NidWords, candidate);
			distance = d;
			if (d == 0) break;
		}

		// At most 11 errors are ever accepted whatever maxErrors asks.
		return distance <= Math.Min(maxErrors, 11) ? best : null;
	}
}

namespace Selrovel.Simulation;

using System.Buffers.Binary;

/// <summary>a clip of audio samples at a given sample rate, at full scale 1</summary>
public sealed record AudioClip
{
	public AudioClip(IReadOnlyList<float> Samples, int SampleRate)
	{
		this.Samples = Samples;
		this.SampleRate = SampleRate;
	}

	/// <summary>the samples, at full scale 1</summary>
	public IReadOnlyList<float> Samples { get; init; }

	/// <summary>samples per second</summary>
	public int SampleRate { get; init; }

	/// <summary>reads a 16-bit PCM WAV file, keeping its first channel</summary>
	public static AudioClip FromWav(ReadOnlySpan<byte> wav)
	{
		// A RIFF header is 12 bytes: the RIFF tag, a length, then the WAVE tag.
		if (wav.Length < 12 || !wav[..4].SequenceEqual("RIFF"u8) || !wav.Slice(8, 4).SequenceEqual("WAVE"u8))
			throw new ArgumentException("Not a WAV file.", nameof(wav));

		var rate = 0;
		var channels = 0;
		var bits = 0;
		for (var at = 12; at + 8 <= wav.Length;)
		{
			var id = wav.Slice(at, 4);
			var size = (int)Math.Min(BinaryPrimitives.ReadUInt32LittleEndian(wav.Slice(at + 4)), (uint)(wav.Length - at - 8));
			// never trust a chunk length that runs past the end of what was handed in
			var body = wav.Slice(at + 8, Math.Min(size, wav.Length - at - 8));
			if (id.SequenceEqual("fmt "u8))
			{
				channels = BinaryPrimitives.ReadInt16LittleEndian(body[2..]);
				rate = BinaryPrimitives.ReadInt32LittleEndian(body[4..]);
				bits = BinaryPrimitives.ReadInt16LittleEndian(body[14..]);
			}
			else if (id.SequenceEqual("data"u8))
			{
				// The format chunk must come before the data chunk; otherwise bits is still 0 and
				// this throws.
				if (bits != 16 || channels < 1)
					throw new ArgumentException("Only 16-bit PCM is read.", nameof(wav));
				// Only whole frames are read: stereo uses 4 bytes per frame, so a 10-byte body
				// gives 2 samples.
				var count = body.Length / (2 * channels);
				var samples = new float[count];
				for (var i = 0; i < count; i++)
					samples[i] = BinaryPrimitives.ReadInt16LittleEndian(body[(2 * channels * i)..]) / 32768f;
				return new AudioClip(samples, rate);
			}

			// Chunks are padded to an even length, so a 7-byte chunk advances 8 + 7 + 1 = 16
			// bytes.
			at += 8 + size + (size & 1);
		}

		throw new ArgumentException("The WAV file has no audio.", nameof(wav));
	}

	public void Deconstruct(out IReadOnlyList<float> Samples, out int SampleRate)
	{
		Samples = this.Samples;
		SampleRate = this.SampleRate;
	}
}

using Selrovel.Dsp;

namespace Selrovel.Recording;

/// <summary>
/// One recording in flight. The ring buffer between the caller and the writer thread is
/// allocated when it is made: a transmission's length is not knowable, and four seconds
/// covers any schedule the writer thread can keep.
/// </summary>
public sealed class RecordingHandle
{
	private readonly float[] _ring;
	/// <summary>
	/// Both counters only grow; their difference is what is unread, and each modulo the ring length
	/// is a position in it.
	/// </summary>
	private long _written;
	private long _read;
	private long _dropped;

	internal RecordingHandle(TransmissionRecorder owner, float[] ring, string relativePath,
		RecordingInfo info, RecordingKind kind)
	{
		Owner = owner;
		_ring = ring;
		RelativePath = relativePath;
		Info = info;
		Kind = kind;
	}

	public TransmissionRecorder Owner { get; }

	/// <summary>Where under the folder, empty for one not yet confirmed.</summary>
	public string RelativePath { get; internal set; }

	public RecordingInfo Info { get; internal set; }

	public RecordingKind Kind { get; }

	/// <summary>False for a raw recording not yet given a file.</summary>
	public bool IsConfirmed => RelativePath.Length > 0;

	/// <summary>Samples refused because the ring was full.</summary>
	public long DroppedSamples => Interlocked.Read(ref _dropped);

	internal float[] Ring => _ring;
	internal IRecordingWriter? Writer { get; set; }
	internal FileStream? File { get; set; }

	/// <summary>
	/// Single producer, so the indices need no lock of their own. A full ring refuses
	/// rather than overwrites: overwriting the unread tail is worse in a recording than
	/// a gap the reader can count.
	/// </summary>
	internal void Write(ReadOnlySpan<float> audio)
	{
		var written = _written;
		var read = Volatile.Read(ref _read);

		// All or nothing: a block that does not fit is dropped whole, never split.
		if (audio.Length > _ring.Length - (written - read))
		{
			Interlocked.Add(ref _dropped, audio.Length);
			return;
		}

		var start = (int)(written % _ring.Length);
		// Split where the ring wraps: with 192000 slots, start 191000 and 3000 samples, 1000 go at
		// the end and 2000 at the front.
		var first = Math.Min(audio.Length, _ring.Length - start);
		audio[..first].CopyTo(_ring.AsSpan(start));
		audio[first..].CopyTo(_ring);
		// Published after the copy, so the reader never sees a slot before its data is in it.
		Volatile.Write(ref _written, written + audio.Length);
	}

	internal void Drain(Action<ReadOnlySpan<float>> take)
	{
		var read = _read;
		var written = Volatile.Read(ref _written);

		// At most two spans per call: the end of the ring, then its front.
		while (read < written)
		{
			var start = (int)(read % _ring.Length);
			var take_ = (int)Math.Min(written - read, _ring.Length - start);
			take(_ring.AsSpan(start, take_));
			read += take_;
		}

		// Published only after take has had every span, so the producer cannot reuse slots still
		// being written out.
		Volatile.Write(ref _read, read);
	}
}

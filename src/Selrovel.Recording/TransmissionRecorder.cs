using System.Collections.Concurrent;
using System.Globalization;
using System.Runtime.InteropServices;
using Selrovel.Dsp;

namespace Selrovel.Recording;

/// <summary>
/// The recorder's one thread, which owns the files and everything that may stall on a
/// disc or a drive spinning up; callers go through <see cref="Start"/>, <see cref="Write"/>
/// and <see cref="Stop"/> and never touch a writer, so the demodulation thread cannot wait
/// on a file.
///
/// What the recorder reports is delivered through its events and properties.
/// </summary>
public sealed class TransmissionRecorder : IDisposable
{
	/// <summary>How much audio a ring holds before the first writing reaches disc.</summary>
	private const int RingSeconds = 4;

	/// <summary>What the 48 kHz baseband becomes when a decoder is to be handed it.</summary>
	public const int RawSampleRate = 48_000;

	private readonly string _folder;
	/// <summary>
	/// Stop false means open; Discard only matters with Stop.
	/// </summary>
	private readonly ConcurrentQueue<(RecordingHandle Handle, bool Stop, bool Discard)> _commands = new();
	/// <summary>
	/// _rings holds only 192000-float rings and _iqRings only 384000-float ones, so a pooled ring
	/// always fits the handle that takes it.
	/// </summary>
	private readonly ConcurrentBag<float[]> _rings = new();
	private readonly ConcurrentBag<float[]> _iqRings = new();
	private readonly List<RecordingHandle> _open = new();
	/// <summary>
	/// Case-insensitive, so names differing only in case count as a clash.
	/// </summary>
	private readonly HashSet<string> _reserved = new(StringComparer.OrdinalIgnoreCase);
	private readonly Lock _gate = new();
	/// <summary>
	/// Guards <see cref="_reserved"/> alone, so naming a file never waits on a writer pass.
	/// </summary>
	private readonly Lock _reservedGate = new();
	private readonly AutoResetEvent _wake = new(false);
	private readonly Thread? _thread;
	private volatile bool _stopping;
	private bool _disposed;
	private long _droppedClosed;

	/// <param name="folder">Under which audio is filed; the file is named by the date and
	/// the frequency.</param>
	public TransmissionRecorder(string folder, bool runThread = true)
	{
		ArgumentException.ThrowIfNullOrWhiteSpace(folder);

		_folder = folder;
		if (runThread)
		{
			_thread = new Thread(Run)
			{
				IsBackground = true,
				Name = "Selrovel recorder",
				Priority = ThreadPriority.BelowNormal,
			};
			_thread.Start();
		}
	}

	public string Folder => _folder;

	/// <summary>Keeps the folder under a size and an age, checked after each recording.</summary>
	public FolderLimit? Limit { get; set; }

	/// <summary>Raised after a check of the folder, if there is a <see cref="Limit"/>.</summary>
	public event Action<FolderCheck>? Checked;

	/// <summary>Raised when a file could not be written or closed; that recording is given up.</summary>
	public event Action<Exception>? Failed;

	/// <summary>Audio left out of every recording since they were started, because disc
	/// could not keep up.</summary>
	public long DroppedSamples
	{
		get
		{
			// _open is changed by the writer thread under this same gate.
			using (_gate.EnterScope())
				// A closed recording's own count is already in the running total and it is
				// no longer open, so it is not counted twice.
				return _droppedClosed + _open.Sum(handle => handle.DroppedSamples);
		}
	}

	/// <summary>
	/// Begins a transmission's audio recording: its Opus file is named and reserved now
	/// and opened by the writer thread.
	/// </summary>
	public RecordingHandle Start(RecordingInfo info)
	{
		ArgumentNullException.ThrowIfNull(info);
		ObjectDisposedException.ThrowIf(_disposed, this);

		var handle = new RecordingHandle(this,
			_rings.TryTake(out var ring) ? ring : new float[RawSampleRate * RingSeconds],
			Reserve(info, ".opus"), info, RecordingKind.Transmission);
		// Not woken: the file opens on the thread's next pass, within about 100 ms, while the ring
		// holds the audio.
		_commands.Enqueue((handle, false, false));
		return handle;
	}

	/// <summary>
	/// Begins a raw recording, discriminator audio or a channel's IQ, which is held in its
	/// ring only until <see cref="Confirm"/> gives it a file.
	/// </summary>
	public RecordingHandle StartRaw(RecordingInfo info, RecordingKind kind)
	{
		ArgumentNullException.ThrowIfNull(info);
		ObjectDisposedException.ThrowIf(_disposed, this);

		if (kind == RecordingKind.Transmission)
			throw new ArgumentOutOfRangeException(nameof(kind), kind,
				"A transmission is started with Start.");

		var pool = kind == RecordingKind.ChannelIq ? _iqRings : _rings;
		// IQ gets 48000 × 4 × 2 = 384000 floats, two per sample; discriminator gets 192000, the
		// same size as a transmission ring, since both share _rings.
		var seconds = kind == RecordingKind.ChannelIq ? 2 : 1;
		return new RecordingHandle(this,
			pool.TryTake(out var ring) ? ring : new float[RawSampleRate * RingSeconds * seconds], string.Empty,
			info, kind);
	}

	/// <summary>
	/// Gives a raw recording from <see cref="StartRaw"/> the file it now has a reason to
	/// have. <paramref name="info"/> is what both the file name and the sidecar are written
	/// from, so it must be the transmission's as it stands when confirmed rather than as it
	/// looked when the audio began: a decode that finished after, or the transmission's own
	/// ending.
	///
	/// Confirming one already confirmed, or a transmission, is ignored: every criterion that
	/// confirms may run a decoder of its own, and the first to finish is enough.
	/// </summary>
	public void Confirm(RecordingHandle handle, RecordingInfo info)
	{
		ArgumentNullException.ThrowIfNull(handle);
		ArgumentNullException.ThrowIfNull(info);

		if (handle.Kind == RecordingKind.Transmission || handle.IsConfirmed || _disposed)
			return;

		// Set before Reserve and before the open is queued: the name and the SigMF meta are both
		// built from handle.Info.
		handle.Info = info;
		handle.RelativePath = Reserve(info,
			handle.Kind == RecordingKind.ChannelIq ? ".sigmf-data" : ".disc.wav");
		_commands.Enqueue((handle, false, false));
		_wake.Set();
	}

	/// <summary>Names a file and reserves it until its writing comes around, adding a
	/// "(2)", "(3)" ... suffix where two transmissions would share a name.</summary>
	private string Reserve(RecordingInfo info, string extension)
	{
		var day = info.StartedAt.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
		// 145512345 Hz named "Rpt" gives "145.5123 MHz Rpt". Day and time are taken in StartedAt's
		// own offset, not UTC.
		var frequency = Safe(string.Create(CultureInfo.InvariantCulture, $"{info.FrequencyHz / 1e6m:0.0000} MHz") +
			(string.IsNullOrWhiteSpace(info.Name) ? string.Empty : " " + info.Name.Trim()));
		var directory = Path.Combine(day, Safe(info.Band ?? string.Empty), frequency);
		var file = $"{day} {info.StartedAt.ToString("HH-mm-ss", CultureInfo.InvariantCulture)} {frequency}" +
			(extension != ".opus" && info.Protocol is { Length: > 0 } protocol
				? " " + Safe(protocol)
				: string.Empty);

		using (_reservedGate.EnterScope())
		{
			var relative = Path.Combine(directory, file + extension);
			// Checks the disc as well as this session's reservations: "x.opus", then "x (2).opus",
			// "x (3).opus".
			for (var n = 2; _reserved.Contains(relative) || File.Exists(Path.Combine(_folder, relative)); n++)
				relative = Path.Combine(directory, $"{file} ({n}){extension}");

			_reserved.Add(relative);
			return relative;
		}
	}

	/// <summary>Passes audio on to the recording's ring.</summary>
	public void Write(RecordingHandle handle, ReadOnlySpan<float> audio)
	{
		ArgumentNullException.ThrowIfNull(handle);

		if (!_disposed)
			handle.Write(audio);
	}

	/// <summary>Passes a channel's IQ on as interleaved floats, what <see cref="SigMfWriter"/>
	/// writes as ci16, so the ring needs no second representation.</summary>
	public void Write(RecordingHandle handle, ReadOnlySpan<ComplexF> samples)
	{
		ArgumentNullException.ThrowIfNull(handle);

		if (!_disposed && handle.Kind == RecordingKind.ChannelIq)
			handle.Write(MemoryMarshal.Cast<ComplexF, float>(samples));
	}

	public void Stop(RecordingHandle handle, bool discard = false)
	{
		ArgumentNullException.ThrowIfNull(handle);

		if (_disposed)
			return;

		// Abandoned before ever reaching disc: no file yet, so the ring alone goes back.
		if (!handle.IsConfirmed)
		{
			(handle.Kind == RecordingKind.ChannelIq ? _iqRings : _rings).Add(handle.Ring);
			return;
		}

		// A confirmed handle is drained and closed on the writer thread. Transmission handles
		// always come here, since Start reserved their name.
		_commands.Enqueue((handle, true, discard));
		_wake.Set();
	}

	/// <summary>Waits for everything written so far to be on disc, for tests and for
	/// closing.</summary>
	public void Flush()
	{
		// Does the writer thread's work on the caller's thread; the gate keeps it from overlapping
		// a pass.
		using (_gate.EnterScope())
			Process();
	}

	public void Dispose()
	{
		if (_disposed)
			return;
		_disposed = true;

		_stopping = true;
		_wake.Set();
		// Joined before the final Process so the two never run at once; the wake event is disposed
		// only after, since Run waits on it. Without a thread there is nothing to join.
		_thread?.Join();

		// Whatever is still open is closed with what it has.
		using (_gate.EnterScope())
		{
			Process();
			foreach (var handle in _open.ToArray())
				Try(handle, () => Close(handle, false));
		}

		_wake.Dispose();
	}

	private void Run()
	{
		// The thread wakes at least every 100 ms, and taking the gate is what keeps a
		// caller's Flush from processing alongside it.
		while (!_stopping)
		{
			// The timeout is what picks up Start and Write, which never set the wake event.
			_wake.WaitOne(TimeSpan.FromMilliseconds(100));

			using (_gate.EnterScope())
				Process();
		}
	}

	/// <remarks>
	/// Called with the gate taken, so the writer thread and a caller's Flush or Dispose
	/// never touch the same writer at once.
	/// </remarks>
	private void Process()
	{
		// Commands run in the order queued, so an open and a stop queued together still open
		// before they close.
		while (_commands.TryDequeue(out var command))
		{
			if (!command.Stop)
			{
				// CreateNew on an existing file throws IOException; Try then gives the recording
				// up before it ever enters _open.
				Try(command.Handle, () => Open(command.Handle));
				continue;
			}

			// Double Stop, or Stop of a recording already given up: ignore.
			if (!_open.Contains(command.Handle))
				continue;

			// Everything written before Stop must be on disc before the writer is closed.
			Try(command.Handle, () =>
			{
				Drain(command.Handle);
				Close(command.Handle, command.Discard);
			});
		}

		// Every open recording is drained each pass, so a ring only has to cover one pass plus any
		// disc stall: 4 s against a 100 ms wake.
		foreach (var handle in _open.ToArray())
			Try(handle, () => Drain(handle));
	}

	/// <summary>
	/// One file may fail while the others go on: a disc filling mid-transmission must
	/// not keep later transmissions off disc too, and this runs on a thread whose death
	/// would keep it that way for the rest of the session.
	/// </summary>
	private void Try(RecordingHandle handle, Action work)
	{
		try
		{
			work();
		}
		catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
		{
			GiveUp(handle);
			// Raised after GiveUp, so a handler sees the recording already out of _open and its
			// name released.
			Failed?.Invoke(ex);
		}
	}

	/// <summary>
	/// Stops writing to a broken file. Its ring is left to be garbage-collected rather
	/// than put back for reuse, since the caller still holds a handle that may write to it.
	/// </summary>
	private void GiveUp(RecordingHandle handle)
	{
		try
		{
			handle.Writer?.Dispose();
			handle.File?.Dispose();
		}
		catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
		{
			// The file is already gone or gone read-only; there is nothing to close.
		}

		handle.Writer = null!;
		handle.File = null!;
		_open.Remove(handle);
		// A released name is reused only if no file of that name exists, which Reserve checks on
		// disc.
		using (_reservedGate.EnterScope())
			_reserved.Remove(handle.RelativePath);
	}

	/// <remarks>
	/// <see cref="FileMode.CreateNew"/>: the reservation already rules out a name of its
	/// own, and a file this session did not reserve is left alone rather than truncated.
	/// </remarks>
	private void Open(RecordingHandle handle)
	{
		var path = Path.Combine(_folder, handle.RelativePath);
		// Creates every missing level of day, band and frequency; existing ones are left as they
		// are.
		Directory.CreateDirectory(Path.GetDirectoryName(path)!);

		// The SigMF meta sits beside its data: "x.sigmf-data" gives "x.sigmf-meta".
		handle.File = new FileStream(path, FileMode.CreateNew,
			handle.Kind == RecordingKind.Transmission ? FileAccess.Write : FileAccess.ReadWrite,
			FileShare.Read);
		// Only the Opus transmission file is opened write-only; the raw kinds get read and
		// write access.
		handle.Writer = handle.Kind switch
		{
			RecordingKind.Discriminator => new WavFileWriter(handle.File, RawSampleRate),
			RecordingKind.ChannelIq => new SigMfWriter(handle.File,
				Path.ChangeExtension(path, ".sigmf-meta"), handle.Info, RawSampleRate),
			_ => new OpusFileWriter(handle.File, handle.Info),
		};
		// Added only once file and writer both exist, so a failed open leaves nothing in _open.
		_open.Add(handle);
	}

	private static void Drain(RecordingHandle handle) => handle.Drain(audio => handle.Writer!.Write(audio));

	private void Close(RecordingHandle handle, bool discard)
	{
		// Writer before file, so whatever the writer finishes on Dispose still reaches an open
		// stream; for SigMF that is also when the meta file is written.
		handle.Writer?.Dispose();
		handle.File?.Dispose();
		handle.Writer = null!;
		handle.File = null!;
		_open.Remove(handle);
		// Added in the same gated step that removes it from _open, so DroppedSamples counts it
		// exactly once.
		_droppedClosed += handle.DroppedSamples;
		using (_reservedGate.EnterScope())
			_reserved.Remove(handle.RelativePath);
		(handle.Kind == RecordingKind.ChannelIq ? _iqRings : _rings).Add(handle.Ring);

		if (discard)
		{
			// For IQ, the meta file written by the writer's Dispose just above is deleted too.
			File.Delete(Path.Combine(_folder, handle.RelativePath));
			if (handle.Kind == RecordingKind.ChannelIq)
				File.Delete(Path.ChangeExtension(Path.Combine(_folder, handle.RelativePath),
					".sigmf-meta"));
		}
		else if (Limit is { } limit)
		{
			// Only kept recordings trigger the check; the event runs on whichever thread closed
			// the recording.
			Checked?.Invoke(FolderLimit.Enforce(_folder, limit));
		}
	}

	/// <summary>
	/// The catalogue a recording was filed from, worked back out of where it was made to
	/// go: <c>yyyy-MM-dd/&lt;band&gt;/&lt;frequency MHz and name&gt;/&lt;date&gt; &lt;time&gt; &lt;frequency&gt;[ &lt;inference&gt;].opus</c>,
	/// the last only where one is named. What <see cref="Reserve"/> arranges is what is read here, so a
	/// path the recorder did not write fails the match.
	///
	/// Null where the path does not have that shape: a recording moved out of the folder or
	/// renamed.
	/// </summary>
	public static RecordingInfo? InfoFromPath(string path)
	{
		ArgumentException.ThrowIfNullOrWhiteSpace(path);

		// Either separator, absolute or relative: only the last four segments are read.
		var segments = path.Replace('\\', '/').Split('/', StringSplitOptions.RemoveEmptyEntries);
		if (segments.Length < 4)
			return null;

		var day = segments[^4];
		var band = segments[^3];
		var frequency = segments[^2];
		var file = Path.GetFileNameWithoutExtension(segments[^1]);

		// A name starting with the date carries the time of day (HH-mm-ss) right after it;
		// any other name has the time taken from its first eight characters.
		var time = file.StartsWith(day + " ", StringComparison.Ordinal) && file.Length >= day.Length + 9
			? file.Substring(day.Length + 1, 8)
			: file.Length > 8 ? file[..8] : file;
		// A date or time that does not parse means the path is not one the recorder made.
		if (!DateTime.TryParseExact(day + " " + time, "yyyy-MM-dd HH-mm-ss",
			CultureInfo.InvariantCulture, DateTimeStyles.None, out var when))
		{
			return null;
		}

		// Four decimal places of megahertz: 145512345 Hz was filed as 145.5123 and comes back as
		// 145512300 Hz.
		var unit = frequency.IndexOf(" MHz", StringComparison.Ordinal);
		if (unit < 0 || !decimal.TryParse(frequency[..unit], NumberStyles.Float,
			CultureInfo.InvariantCulture, out var megahertz))
		{
			return null;
		}

		var name = frequency[(unit + " MHz".Length)..].Trim();
		// The path holds no offset, so the local zone's offset at that time is assumed. Name and
		// band come back as Safe left them, "_" for an empty band, and modulation and protocol are
		// not recovered.
		return new RecordingInfo(new DateTimeOffset(when, TimeZoneInfo.Local.GetUtcOffset(when)),
			(long)(megahertz * 1_000_000), name.Length > 0 ? name : null, band);
	}

	/// <summary>
	/// What a name or a band may not contain: the catalogue's own text goes in a file
	/// name, and a `/` in one would turn one name into two directories.
	/// </summary>
	private static string Safe(string text)
	{
		// "A/B." becomes "A_B"; a text of only dots or spaces becomes "_", so no path segment is
		// ever empty.
		var safe = new char[text.Length];
		for (var i = 0; i < text.Length; i++)
			safe[i] = char.IsControl(text[i]) || Array.IndexOf(Unsafe, text[i]) >= 0 ? '_' : text[i];

		// Ending in a '.' or a space is what Windows strips, which would make the
		// directory a different one from the one reserved.
		var trimmed = new string(safe).TrimEnd('.', ' ');
		return trimmed.Length > 0 ? trimmed : "_";
	}

	private static readonly char[] Unsafe = ['<', '>', ':', '"', '/', '\\', '|', '?', '*'];
}

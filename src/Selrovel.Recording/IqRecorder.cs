using System.Collections.Concurrent;
using Selrovel.Dsp;

namespace Selrovel.Recording;

/// <summary>What an IQ recording is and where it starts: the time, and the two frequencies the file cannot otherwise tell anybody.</summary>
public sealed record IqRecordingInfo(DateTimeOffset StartedAt, long CenterFrequencyHz, int SampleRateHz);

/// <summary>
/// One open IQ recording: a ring of samples between the producer and the recorder's I/O thread.
/// </summary>
/// <remarks>
/// The ring has a fixed size for the life of the recording. When the producer gets ahead of
/// the file writes by more than the ring holds, new samples are dropped and counted in
/// <see cref="DroppedSamples" />.
/// </remarks>
public sealed class IqRecordingHandle
{
  public const int BytesPerSample = 4;

  internal IqRecordingHandle(
    IqRecorder owner, ComplexF[] ring, string relativePath, IqRecordingInfo info)
  {
    Owner = owner;
    _ring = ring;
    RelativePath = relativePath;
    Info = info;
  }

  public IqRecorder Owner { get; }
  public string RelativePath { get; }
  public IqRecordingInfo Info { get; }

  /// <summary>Samples skipped because the file could not be written as fast as they arrived.</summary>
  public long DroppedSamples => Interlocked.Read(ref _dropped);

  /// <summary>Samples accepted into the ring; dropped samples are not counted.</summary>
  public long SamplesWritten => Volatile.Read(ref _written);

  internal FileStream? File { get; set; }
  internal long DataBytes { get; set; }

  internal void Write(ReadOnlySpan<ComplexF> samples)
  {
    // Only this method changes _written, so a plain read is enough here. Write must not run
    // concurrently for the same handle.
    long written = _written;
    long read = Volatile.Read(ref _read);
    // Free space is the ring length minus the unread samples. For example, with a 65536-sample
    // ring, written 70000 and read 10000, only 5536 samples fit. An 8192-sample block is then
    // dropped whole, never split.
    if(samples.Length > _ring.Length - (written - read))
    {
      Interlocked.Add(ref _dropped, samples.Length);
      return;
    }

    int start = (int)(written % _ring.Length);
    int first = Math.Min(samples.Length, _ring.Length - start);
    samples[..first].CopyTo(_ring.AsSpan(start));
    // This copies the part that wraps to the front of the ring. It is empty when the block did not
    // reach the end.
    samples[first..].CopyTo(_ring);
    // The count is published only after the copy, so Drain never reads samples that have not
    // arrived yet.
    Volatile.Write(ref _written, written + samples.Length);
  }

  internal void Drain(Span<byte> buffer)
  {
    // Only Drain advances _read, and Drain always runs under _gate.
    long read = _read;
    long written = Volatile.Read(ref _written);
    while(read < written)
    {
      int start = (int)(read % _ring.Length);
      // A chunk is bounded by the unread samples, by the end of the ring, and by the buffer. A 256
      // KiB buffer holds 65536 samples.
      int chunk = (int)Math.Min(Math.Min(written - read, _ring.Length - start), buffer.Length / BytesPerSample);
      for(int i = 0; i < chunk; i++)
      {
        // Full scale is ± one, the same convention as the voice: a sample at exactly one is +32767.
        System.Buffers.Binary.BinaryPrimitives.WriteInt16LittleEndian(buffer[(BytesPerSample * i)..], ToShort(_ring[start + i].Re));
        System.Buffers.Binary.BinaryPrimitives.WriteInt16LittleEndian(buffer[((BytesPerSample * i) + 2)..], ToShort(_ring[start + i].Im));
      }

      File!.Write(buffer[..(BytesPerSample * chunk)]);
      DataBytes += BytesPerSample * chunk;
      read += chunk;
    }

    // _read is published only after the file write. Until then Write treats those slots as full
    // and will not overwrite them.
    Volatile.Write(ref _read, read);
  }

  /// <summary>
  /// Values beyond ±1 are clamped. -1 becomes -32767, and only values below -1 reach -32768.
  /// </summary>
  private static short ToShort(float value) => (short)Math.Clamp(MathF.Round(value * short.MaxValue), short.MinValue, short.MaxValue);

  private readonly ComplexF[] _ring;
  private long _written;
  private long _read;
  private long _dropped;
}

/// <summary>
/// Writes the radio's complex stream, I and Q, to 16-bit stereo PCM WAVE files.
/// </summary>
/// <remarks>
/// <para>
/// Each file is named after its start time, center frequency and sample rate, in a folder per
/// day. The WAVE header is written when the recording is closed, once the data size is known.
/// </para>
/// <para>
/// Samples are handed to a ring per recording; a background thread drains the rings into their
/// files, so no disk write happens on the caller's thread.
/// </para>
/// </remarks>
public sealed class IqRecorder : IDisposable
{
  /// <summary>
  /// Creates a recorder writing into <paramref name="folder" />.
  /// </summary>
  /// <remarks>
  /// With <paramref name="runThread" /> one background thread drains every open recording; it
  /// wakes when signalled and at least every 50 milliseconds. Without it, <see cref="Flush" />
  /// does the draining.
  /// </remarks>
  public IqRecorder(string folder, bool runThread = true)
  {
    ArgumentException.ThrowIfNullOrWhiteSpace(folder);
    _folder = folder;
    if(runThread)
    {
      _thread = new Thread(Run) { IsBackground = true, Name = "Selrovel IQ recorder", Priority = ThreadPriority.BelowNormal };
      _thread.Start();
    }
  }

  public string Folder => _folder;

  /// <summary>A file write failed; that recording alone is lost, the rest carry on.</summary>
  public event Action<Exception>? Failed;

  /// <summary>
  /// Opens a recording; its file is created on the recorder's thread.
  /// </summary>
  public IqRecordingHandle Start(IqRecordingInfo info)
  {
    ArgumentNullException.ThrowIfNull(info);
    ObjectDisposedException.ThrowIf(_disposed, this);
    // The day folder and time use StartedAt's own offset, not UTC.
    string day = info.StartedAt.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);
    string stem = string.Create(System.Globalization.CultureInfo.InvariantCulture,
                                $"{info.StartedAt:HH-mm-ss}_{info.CenterFrequencyHz}Hz_{info.SampleRateHz}sps");
    string relativePath = Path.Combine(day, stem + "_IQ.wav");
    // Never overwrite an earlier recording started in the same second.
    for(int copy = 2; !Reserve(relativePath); copy++)
    {
      relativePath = Path.Combine(day, $"{stem}-{copy}_IQ.wav");
    }

    var handle = new IqRecordingHandle(
      this,
      // A second at the recording's rate, and never less than 64 Ki samples.
      new ComplexF[Math.Max(64 * 1024, info.SampleRateHz)],
      relativePath,
      info);
    // Samples written before the file exists wait in the ring, because only open recordings are
    // drained.
    _commands.Enqueue((handle, Stop: false));
    _wake.Set();
    return handle;
  }

  public void Write(IqRecordingHandle handle, ReadOnlySpan<ComplexF> samples)
  {
    ArgumentNullException.ThrowIfNull(handle);
    if(_disposed)
    {
      return; // Writes after disposal are dropped, never an exception.
    }

    // Write never signals _wake, so the thread drains these samples on its 50 ms timeout.
    handle.Write(samples);
  }

  public void Stop(IqRecordingHandle handle)
  {
    ArgumentNullException.ThrowIfNull(handle);
    if(_disposed)
    {
      return;
    }

    _commands.Enqueue((handle, Stop: true));
    _wake.Set();
  }

  /// <summary>Drains every ring into its file now.</summary>
  public void Flush()
  {
    using Lock.Scope _ = _gate.EnterScope();
    Process();
  }

  public void Dispose()
  {
    if(_disposed)
    {
      return;
    }

    _disposed = true;
    _stopping = true;
    _wake.Set();
    // The thread is joined before this method takes _gate, so the final pass cannot race with it.
    _thread?.Join();
    using(Lock.Scope _ = _gate.EnterScope())
    {
      // This picks up Start and Stop commands queued before _disposed was set.
      Process(); // Whatever was accepted before disposal is still recorded.
      foreach(IqRecordingHandle handle in _open.ToArray())
      {
        Try(handle, () => Close(handle));
      }
    }

    // _wake is released only after the thread has exited and no later Start or Stop can reach it.
    _wake.Dispose();
  }

  private void Run()
  {
    while(!_stopping)
    {
      _wake.WaitOne(TimeSpan.FromMilliseconds(50));
      using Lock.Scope _ = _gate.EnterScope();
      Process();
    }
  }

  private void Process()
  {
    while(_commands.TryDequeue(out (IqRecordingHandle Handle, bool Stop) command))
    {
      (IqRecordingHandle handle, bool stop) = command;
      if(!stop)
      {
        Try(handle, () =>
        {
          string path = Path.Combine(_folder, handle.RelativePath);
          Directory.CreateDirectory(Path.GetDirectoryName(path)!);
          // CreateNew fails if the file exists. That IOException goes through Try and is reported
          // by Failed.
          handle.File = new FileStream(path, System.IO.FileMode.CreateNew, System.IO.FileAccess.ReadWrite, FileShare.Read);
          // These zero bytes reserve room for the header that Close writes at position 0.
          handle.File.Write(new byte[HeaderBytes]);
          _open.Add(handle);
        });
        // Once created (or failed), the file itself keeps the name from being reused.
        _reserved.TryRemove(handle.RelativePath, out _);
      }
      else if(_open.Contains(handle))
      {
        Try(handle, () =>
        {
          // Write what is still in the ring before the header goes in.
          handle.Drain(_buffer);
          Close(handle);
        });
      }
    }

    // The loop runs over a copy because Try removes faulted recordings from _open.
    foreach(IqRecordingHandle handle in _open.ToArray())
    {
      Try(handle, () => handle.Drain(_buffer));
    }
  }

  private bool Reserve(string relativePath)
  {
    if(!_reserved.TryAdd(relativePath, 0))
    {
      return false;
    }

    if(!File.Exists(Path.Combine(_folder, relativePath)))
    {
      return true;
    }

    _reserved.TryRemove(relativePath, out _);
    return false;
  }

  private void Try(IqRecordingHandle handle, Action work)
  {
    try
    {
      work();
    }
    catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
    {
      // Best effort inside the catch: a handle already faulted must not throw its own
      // IOException out of this frame and defeat the whole point of catching the first one.
      try
      {
        handle.File?.Dispose();
      }
      catch (Exception faulted) when (faulted is IOException or UnauthorizedAccessException)
      {
      }

      handle.File = null;
      _open.Remove(handle);
      // Failed is raised inside _gate, on the recorder thread or on the thread calling Flush or
      // Dispose.
      Failed?.Invoke(ex);
    }
  }

  private void Close(IqRecordingHandle handle)
  {
    FileStream file = handle.File!;
    Span<byte> header = stackalloc byte[HeaderBytes];
    "RIFF"u8.CopyTo(header);
    // The RIFF size is the data size plus 36. Both sizes are capped at uint.MaxValue, so files
    // over 4 GiB keep all their data, but their header understates it.
    System.Buffers.Binary.BinaryPrimitives.WriteUInt32LittleEndian(header[4..], (uint)Math.Min(uint.MaxValue, handle.DataBytes + HeaderBytes - 8));
    "WAVEfmt "u8.CopyTo(header[8..]);
    System.Buffers.Binary.BinaryPrimitives.WriteUInt32LittleEndian(header[16..], 16);
    System.Buffers.Binary.BinaryPrimitives.WriteUInt16LittleEndian(header[20..], 1);                       // Integer PCM.
    System.Buffers.Binary.BinaryPrimitives.WriteUInt16LittleEndian(header[22..], 2);                      // I and Q.
    System.Buffers.Binary.BinaryPrimitives.WriteUInt32LittleEndian(header[24..], (uint)handle.Info.SampleRateHz);
    // The byte rate is the sample rate times 4. For example, 48000 sps gives 192000.
    System.Buffers.Binary.BinaryPrimitives.WriteUInt32LittleEndian(header[28..], (uint)(handle.Info.SampleRateHz * IqRecordingHandle.BytesPerSample));
    System.Buffers.Binary.BinaryPrimitives.WriteUInt16LittleEndian(header[32..], IqRecordingHandle.BytesPerSample);
    System.Buffers.Binary.BinaryPrimitives.WriteUInt16LittleEndian(header[34..], 16);
    "data"u8.CopyTo(header[36..]);
    System.Buffers.Binary.BinaryPrimitives.WriteUInt32LittleEndian(header[40..], (uint)Math.Min(uint.MaxValue, handle.DataBytes));
    file.Position = 0;
    file.Write(header);
    file.Dispose();
    handle.File = null;
    _open.Remove(handle);
  }

  private const int HeaderBytes = 44;

  private readonly string _folder;
  private readonly ConcurrentQueue<(IqRecordingHandle Handle, bool Stop)> _commands = new();
  private readonly List<IqRecordingHandle> _open = new();
  private readonly ConcurrentDictionary<string, byte> _reserved = new();
  private readonly Lock _gate = new();
  private readonly AutoResetEvent _wake = new(false);
  private readonly Thread? _thread;
  private readonly byte[] _buffer = new byte[256 * 1024];
  private volatile bool _stopping;
  private bool _disposed;
}

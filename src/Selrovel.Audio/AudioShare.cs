using System.Buffers.Binary;
using System.Net;
using System.Net.Sockets;

namespace Selrovel.Audio;

/// <summary>Shares mixed audio with local programs as interleaved little-endian 16-bit PCM over TCP,
/// on loopback at port <see cref="Port"/>. Connect as many as you like, and each gets the whole mix.
/// Records nothing: every sample is sent to whoever is connected. Nothing is kept when nobody is.
/// A program that falls behind loses frames rather than holding up the rest.</summary>
public sealed class AudioShare : IMixTap, IDisposable
{
    /// <summary>
    /// Bound to loopback only, so no program off this machine can connect.
    /// </summary>
    private readonly TcpListener _listener;
    private readonly Thread _accepting;
    private readonly int _queueBytes;
    private readonly int _bytesPerFrame;
    private readonly float _fullScale;
    private long _dropped;
    private volatile bool _stopping;

    private readonly Lock _gate = new();
    private Program[] _programs = [];   // Everyone connected, replaced rather than edited.
    private byte[] _pcm = [];           // The last mix, in little-endian, sent on from there.

    public AudioShare(int port, int sampleRate = 48_000, double queueSeconds = 1, int channels = 2,
        float fullScale = short.MaxValue)
    {
        ArgumentOutOfRangeException.ThrowIfLessThan(channels, 1);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(fullScale);

        _bytesPerFrame = 2 * channels;
        _fullScale = fullScale;
        // Ring size per program in whole frames, never below one frame: at 48000 Hz, one second
        // and two channels that is 48000 * 4 = 192000 bytes.
        _queueBytes = Math.Max(_bytesPerFrame, (int)(sampleRate * queueSeconds) * _bytesPerFrame);

        _listener = new TcpListener(IPAddress.Loopback, port);
        try { _listener.Start(); }
        catch (SocketException ex) when (ex.SocketErrorCode is SocketError.AddressAlreadyInUse
            or SocketError.AccessDenied)
        { throw new IOException($"Port {port} is in use by another program: choose another.", ex); }

        Address = ((IPEndPoint)_listener.LocalEndpoint).Address;
        Port = ((IPEndPoint)_listener.LocalEndpoint).Port;
        _accepting = new Thread(Accept) { IsBackground = true, Name = "Selrovel audio share" };
        _accepting.Start();
    }

    /// <summary>Where programs connect: loopback, never past this machine.</summary>
    public IPAddress Address { get; }
    /// <summary>What to give the program: connect to this port.</summary>
    public int Port { get; }
    /// <summary>
    /// A snapshot: the array is replaced whole under the gate, so reading it needs no lock.
    /// </summary>
    public int Programs => Volatile.Read(ref _programs).Length;
    /// <summary>Frames given up on because a program fell too far behind.</summary>
    public long DroppedFrames => Interlocked.Read(ref _dropped);

    /// <summary>
    /// Called from the audio callback: it only converts and copies into each ring, and never waits
    /// on a socket.
    /// </summary>
    public void OnMixed(ReadOnlySpan<float> interleaved)
    {
        Program[] programs = Volatile.Read(ref _programs);
        if (programs.Length == 0) return;                           // Nobody is listening: nobody hears.

        // Two bytes per sample, so 1024 interleaved floats become 2048 bytes.
        int bytes = interleaved.Length * 2;
        // The buffer only grows, and is reused between calls; only the mix thread touches it.
        if (_pcm.Length < bytes) _pcm = new byte[bytes];
        Span<byte> pcm = _pcm.AsSpan(0, bytes);
        // Each float is scaled by the full scale and clamped, so 1.0 at the default becomes 32767
        // and anything past it stays at the limit rather than wrapping.
        for (int i = 0; i < interleaved.Length; i++)
            BinaryPrimitives.WriteInt16LittleEndian(
                pcm[(2 * i)..], (short)Math.Clamp(MathF.Round(interleaved[i] * _fullScale),
                    short.MinValue, short.MaxValue));

        foreach (Program program in programs)
        {
            int refused = program.Queue(pcm);
            // Refused bytes are always whole frames, since Queue only takes whole frames.
            if (refused > 0) Interlocked.Add(ref _dropped, refused / _bytesPerFrame);
        }
    }

    public void Dispose()
    {
        // A second Dispose does nothing; the flag is not atomic, so two callers at once could both
        // pass.
        if (_stopping) return;
        _stopping = true;
        _listener.Stop();           // Releases Accept from its wait; AcceptClient would block forever.
        // Joined before the programs are taken, so no program can be added after the list is
        // emptied.
        _accepting.Join();

        Program[] old;
        // Emptied under the gate so Forget, finding nothing, will not dispose a program a second
        // time.
        lock (_gate) { old = _programs; _programs = []; }
        foreach (Program program in old) program.Dispose();
    }

    private void Accept()
    {
        while (!_stopping)
        {
            TcpClient client;
            try { client = _listener.AcceptTcpClient(); }
            catch (Exception ex) when (ex is SocketException or ObjectDisposedException or InvalidOperationException)
            { break; }                                              // Stopped, or the listener is gone.

            client.NoDelay = true;      // Audio is sent when it is there; Nagle's wait is not for us.
            Program program = new(client, _queueBytes, _bytesPerFrame, Forget);
            // A new array each time, so OnMixed can go on with the one it already read.
            lock (_gate) _programs = [.. _programs, program];
        }
    }

    /// <summary>Drops a program that can no longer be written to.</summary>
    private void Forget(Program gone)
    {
        lock (_gate)
        {
            // Dispose may have emptied the list already and disposed this program itself.
            if (!_programs.Contains(gone)) return;              // Disposed on the way out: nothing to forget.
            _programs = [.. _programs.Where(program => program != gone)];
        }
        // Outside the gate: Dispose joins the sending thread, which must not be kept waiting on
        // the lock.
        gone.Dispose();
    }

    /// <summary>One program listening: bytes go round a ring and out to it on a thread of its own, so a
    /// program that slows down costs the rest nothing and loses only what does not fit in its ring.</summary>
    private sealed class Program : IDisposable
    {
        private readonly TcpClient _client;
        private readonly byte[] _ring;
        private readonly int _bytesPerFrame;
        private readonly Thread _sending;
        private readonly AutoResetEvent _queued = new(false);
        private readonly Action<Program> _gone;
        /// <summary>
        /// Written only by Queue and read only by Send, so the ring needs no lock: one writer, one
        /// reader.
        /// </summary>
        private long _written;          // Bytes ever given to the ring: only here.
        private long _sent;              // Bytes ever given to the program: only there.
        private volatile bool _closing;
        private int _disposed;

        public Program(TcpClient client, int queueBytes, int bytesPerFrame, Action<Program> gone)
        {
            _client = client;
            _ring = new byte[queueBytes];
            _bytesPerFrame = bytesPerFrame;
            _gone = gone;
            _sending = new Thread(Send) { IsBackground = true, Name = "Selrovel audio share, one program" };
            _sending.Start();
        }

        /// <summary>Adds what there is to send, whole frames only, returns the bytes there was no room
        /// for.</summary>
        public int Queue(ReadOnlySpan<byte> pcm)
        {
            long written = _written;
            // Free space is the ring length less what is written and not yet sent; it never goes
            // negative, since Send never passes _written.
            int room = (int)(_ring.Length - (written - Volatile.Read(ref _sent)));
            // With 4-byte frames and 10 bytes of room, only 8 are taken.
            int bytes = Math.Min(pcm.Length, room) / _bytesPerFrame * _bytesPerFrame;   // Never half a frame.
            int at = (int)(written % _ring.Length);
            int first = Math.Min(bytes, _ring.Length - at);
            pcm[..first].CopyTo(_ring.AsSpan(at));
            // The wrapped part goes to the ring's start; it is empty when nothing wraps.
            pcm.Slice(first, bytes - first).CopyTo(_ring);
            // Published only after the copy, so Send never reads bytes not yet written.
            Volatile.Write(ref _written, written + bytes);          // After the bytes it tells you about.
            // The program may have been disposed meanwhile; then nothing is waiting to be woken.
            try { _queued.Set(); }
            catch (ObjectDisposedException) { }
            return pcm.Length - bytes;
        }

        public void Dispose()
        {
            if (Interlocked.Exchange(ref _disposed, 1) != 0) return;
            _closing = true;
            _client.Dispose();      // Frees the thread blocked writing to a program that isn't reading.
            _queued.Set();          // Frees it blocked waiting for something to do.
            // Send can reach Dispose itself through _gone; joining its own thread would never
            // return.
            if (Thread.CurrentThread != _sending) _sending.Join();
            _queued.Dispose();      // Only once the thread can no longer be waiting on it.
        }

        /// <summary>Takes what arrives and writes it to the program, and is the one that finds the
        /// program is no longer there: it was the one sending, and nothing else will find out.</summary>
        private void Send()
        {
            try
            {
                NetworkStream stream = _client.GetStream();
                while (!_closing)
                {
                    long sent = _sent;
                    long queued = Volatile.Read(ref _written) - sent;
                    // Queue sets the event after publishing, so a wake is never lost between this
                    // check and the wait.
                    if (queued == 0) { _queued.WaitOne(); continue; }

                    int at = (int)(sent % _ring.Length);
                    // Only up to the ring's end; the wrapped rest goes on the next pass.
                    int bytes = (int)Math.Min(queued, _ring.Length - at);
                    stream.Write(_ring, at, bytes);
                    // Published only once written out, so Queue cannot overwrite bytes still being
                    // sent.
                    Volatile.Write(ref _sent, sent + bytes);
                }
            }
            catch (Exception ex) when (ex is IOException or SocketException or ObjectDisposedException)
            { }                                                     // The program has gone: nothing to say to it.

            // Only when the program went by itself; run on the pool so Forget can dispose and join
            // this thread.
            if (!_closing) ThreadPool.QueueUserWorkItem(_ => _gone(this));
        }
    }
}

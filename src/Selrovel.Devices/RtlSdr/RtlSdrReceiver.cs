using Selrovel.Dsp;

namespace Selrovel.Devices.RtlSdr;

/// <summary>
/// An RTL-SDR dongle that is not yet used, and the one in use.
/// </summary>
/// <remarks>
/// Identified not by a number a dongle that has been unplugged may not have again, but by the
/// dongle's serial number where it has one, so choosing one later is still what was chosen. Starting
/// it starts the dongle's own rtl_tcp on a free port and connects to it; where that rtl_tcp ends because
/// its dongle is in use, the next dongle with the same identity is tried.
/// </remarks>
/// <param name="identity">
/// In the form RtlSdrDongles and Find accept: a serial number the dongle is known by, or its number
/// where it is not.
/// </param>
/// <param name="program">The "rtl_tcp" to use, for building this dongle's own.</param>
public sealed class RtlSdrReceiver(RtlTcpProgram program, string identity, int port, TimeProvider? time = null, RtlTcpOptions? options = null, Func<int, bool>? reservedElsewhere = null) : IReceiver, IDisposable
{
    /// <summary>
    /// The kind of receiver this is.
    /// </summary>
    public const string Kind = "rtlusb";

    private readonly RtlTcpProgram _program = program ?? throw new ArgumentNullException(nameof(program));

    /// <summary>The dongle's identity, in the form RtlSdrDongles takes.</summary>
    private readonly string _identity = NotBlank(identity);

    /// <summary>Where this one talks to its rtl_tcp.</summary>
    private readonly int _port = port;

    /// <summary>The clock this one measures how long a start has been under way with.</summary>
    private readonly TimeProvider _time = time ?? TimeProvider.System;

    /// <summary>Talking to this one's rtl_tcp.</summary>
    private readonly RtlTcpReceiver _connection = new("127.0.0.1", port, options);

    /// <summary>This one's rtl_tcp, where one has been started and not yet stopped.</summary>
    private IRunningProgram? _server;

    /// <summary>Whether this one has been stopped for good.</summary>
    private bool _disposed;

    /// <summary>How long a start gives its rtl_tcp to answer.</summary>
    private static readonly TimeSpan StartPatience = TimeSpan.FromSeconds(10);

    /// <summary>How long this one's rtl_tcp is waited on to end between one try at connecting and the next.</summary>
    private static readonly TimeSpan LookAgainAfter = TimeSpan.FromMilliseconds(100);

    /// <summary>
    /// Whether the dongle with a given index is used elsewhere: where an identity is a serial number, those
    /// dongles are tried last.
    /// </summary>
    private readonly Func<int, bool>? _reservedElsewhere = reservedElsewhere;

    /// <summary>What this receiver is.</summary>
    public ReceiverInfo Info { get; } = new(Kind, "RTL-SDR", identity);

    /// <summary>The port this one's rtl_tcp talks on.</summary>
    public int Port => _port;

    /// <summary>See RtlTcpReceiver.</summary>
    public ReceiverCapabilities Capabilities => _connection.Capabilities;

    /// <summary>See RtlTcpReceiver.</summary>
    public bool IsStreaming => _connection.IsStreaming;

    /// <summary>See RtlTcpReceiver.</summary>
    public long CenterFrequencyHz => _connection.CenterFrequencyHz;

    /// <summary>See RtlTcpReceiver.</summary>
    public int SampleRateHz => _connection.SampleRateHz;

    /// <summary>See RtlTcpReceiver.</summary>
    public long SamplesRead => _connection.SamplesRead;

    /// <summary>See RtlTcpReceiver.</summary>
    public int TunerType => _connection.TunerType;

    /// <summary>
    /// Starts this dongle's own rtl_tcp if none is running, and connects to it once it is listening.
    /// </summary>
    /// <exception cref="ObjectDisposedException">Where this has already been stopped for good.</exception>
    /// <exception cref="InvalidOperationException">Where this is already streaming.</exception>
    /// <exception cref="ReceiverException">
    /// The rtl_tcp could not be started, ended before this one's connection was established, or did not
    /// answer within StartPatience.
    /// </exception>
    public void Start()
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        if (IsStreaming)
        {
            throw new InvalidOperationException("The receiver is already streaming.");
        }

        // The other dongles of this identity, tried in turn where the one started is in use; null where
        // an rtl_tcp was already running.
        Queue<RtlSdrDongle>? tryFirst = null;
        // After Stop, the rtl_tcp is still running, so Start only reconnects. tryFirst then stays
        // null, and an in-use end is not retried on another dongle.
        if (_server is null || _server.HasExited)
        {
            tryFirst = StartServer();
        }

        // The patience is counted from after the rtl_tcp has been started.
        long started = _time.GetTimestamp();
        while (true)
        {
            try
            {
                // Each IOException from connecting is retried until rtl_tcp ends or the patience
                // runs out.
                _connection.Start();
                break;
            }
            catch (IOException cause)
            {
                // Not null: the server was either just started or found running above. The wait
                // for it to end also paces the tries, at about 10 per second while it keeps
                // running.
                if (_server!.WaitForExit(LookAgainAfter))
                {
                    if (tryFirst is { Count: > 0 })
                    {
                        // Only an rtl_tcp that ended because its dongle was in use moves on to the
                        // next dongle. Any other end throws.
                        if (RtlTcpProgram.ProblemOf(_server.Output) == ReceiverProblem.InUse)
                        {
                            // The ended rtl_tcp is released before the next one is started on the
                            // same port.
                            EndServer();
                            StartServer(tryFirst.Dequeue());
                            // Each dongle tried gets a full StartPatience, so two busy dongles can
                            // take up to about 20 seconds before the last one answers.
                            started = _time.GetTimestamp();
                            continue;
                        }
                    }

                    // Ended reads the output before ending the server.
                    throw Ended(cause);
                }

                // Reached only while rtl_tcp keeps running without accepting, so roughly 100 tries
                // fit in the 10 seconds.
                if (_time.GetElapsedTime(started) >= StartPatience)
                {
                    // The last two non-empty lines, joined. Output "a", "", "b", "c" gives "b /
                    // c".
                    string said = string.Join(" / ", (_server?.Output ?? Array.Empty<string>()).Where(line => line.Length > 0).TakeLast(2));
                    // With the server ended and cleared, the next Start starts a fresh rtl_tcp.
                    EndServer();
                    throw new ReceiverException(ReceiverProblem.Other, $"rtl_tcp for the RTL-SDR dongle {_identity} did not answer on port {_port}. It said: {said}", cause) { Said = said };
                }
            }
        }
    }

    /// <summary>Stops reading samples, but leaves its rtl_tcp running.</summary>
    public void Stop() => _connection.Stop();

    /// <summary>See RtlTcpReceiver.Tune.</summary>
    public void Tune(long centerFrequencyHz) => _connection.Tune(centerFrequencyHz);

    /// <summary>See RtlTcpReceiver.SetSampleRate.</summary>
    public void SetSampleRate(int sampleRateHz) => _connection.SetSampleRate(sampleRateHz);

    /// <summary>See RtlTcpReceiver.Read.</summary>
    /// <exception cref="ReceiverException">
    /// The samples stopped while its rtl_tcp was still running: most often because the dongle went.
    /// </exception>
    public int Read(Span<ComplexF> destination)
    {
        try
        {
            // The filter lets an IOException through unchanged where the rtl_tcp has ended or none
            // is running.
            return _connection.Read(destination);
        }
        catch (IOException cause) when (_server is { HasExited: false })
        {
            // The rtl_tcp is still running, so nothing ended it telling us to: this dongle is gone.
            EndServer();
            throw new ReceiverException(ReceiverProblem.Unplugged, $"The RTL-SDR dongle {_identity} stopped sending samples: it may have been unplugged, or its USB connection failed.", cause);
        }
    }

    /// <summary>See RtlTcpReceiver.</summary>
    public double GetSetting(string id) => _connection.GetSetting(id);

    /// <summary>See RtlTcpReceiver.</summary>
    public void SetSetting(string id, double value) => _connection.SetSetting(id, value);

    /// <summary>Closes this one's connection and stops its rtl_tcp.</summary>
    public void Dispose()
    {
        // The connection is closed before its rtl_tcp is stopped. A second Dispose finds no
        // server, so EndServer does nothing.
        _connection.Dispose();
        EndServer();
        _disposed = true;
    }

    /// <summary>The identity given, where it is not null, empty or blank.</summary>
    private static string NotBlank(string identity)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(identity);
        return identity;
    }

    /// <summary>
    /// Starts this dongle's own rtl_tcp on the first dongle with its identity, and returns the others to try.
    /// </summary>
    /// <exception cref="ReceiverException">rtl_tcp is not installed, no dongle with this identity is plugged in, or another program holds this one's port.</exception>
    private Queue<RtlSdrDongle> StartServer()
    {
        // Any earlier, ended rtl_tcp is released before a new one is started on the same port.
        EndServer();

        // ListDongles giving null is taken to mean rtl_tcp is not installed.
        IReadOnlyList<RtlSdrDongle> dongles = RtlSdrDongles.FindAll(
            _program.ListDongles() ?? throw new ReceiverException(ReceiverProblem.LibraryMissing, "rtl_tcp is not installed on this computer (on a Mac: brew install librtlsdr)."), _identity);
        if (dongles.Count == 0)
        {
            throw new ReceiverException(ReceiverProblem.NotFound, $"The RTL-SDR dongle {_identity} is not plugged in.");
        }

        // Dongles used elsewhere are tried last.
        IEnumerable<RtlSdrDongle> notUsing = !_identity.StartsWith('#') && _reservedElsewhere is not null
            ? dongles.Where(dongle => !_reservedElsewhere(dongle.Index)).Concat(dongles.Where(dongle => _reservedElsewhere(dongle.Index)))
            : dongles;
        // Only serial identities are reordered, since a "#n" identity names one index. With index
        // 0 reserved elsewhere and 1 not, the order is 1, then 0. Within each group, the listed
        // order is kept.
        Queue<RtlSdrDongle> tryFirst = new(notUsing);

        // Another program on this port would take this one's connection instead of refusing it.
        if (!IsFree(_port))
        {
            // The port is checked only after the dongle lists, so not-installed and not-plugged-in
            // are reported first.
            throw new ReceiverException(ReceiverProblem.PortTaken, $"Port {_port}, chosen for the rtl_tcp of the RTL-SDR dongle {_identity}, is used by another program.");
        }

        // Cannot be empty: at least one dongle was found above.
        StartServer(tryFirst.Dequeue());
        // The dongles not yet tried. For a single dongle this is empty, so an in-use end then
        // throws.
        return tryFirst;
    }

    /// <summary>Starts this dongle's own rtl_tcp on the given dongle, in its port.</summary>
    private void StartServer(RtlSdrDongle dongle) => _server = _program.StartServer(dongle.Index, _port)
        ?? throw new ReceiverException(ReceiverProblem.LibraryMissing, "rtl_tcp is not installed on this computer (on a Mac: brew install librtlsdr).");

    /// <summary>The error given where this dongle's rtl_tcp ends part way through, carrying what it last said.</summary>
    private ReceiverException Ended(Exception error)
    {
        // Read before EndServer clears _server.
        IReadOnlyList<string> output = _server?.Output ?? Array.Empty<string>();
        EndServer();

        string said = string.Join(" / ", output.Where(line => line.Length > 0).TakeLast(2));
        // The problem is read from the output, otherwise Other. Said is null where rtl_tcp printed
        // nothing but blank lines.
        return new(RtlTcpProgram.ProblemOf(output) ?? ReceiverProblem.Other, $"rtl_tcp for the RTL-SDR dongle {_identity} ended: {said}"
            , error) { Said = said.Length > 0 ? said : null };
    }

    /// <summary>Stops this dongle's rtl_tcp, if one has been started, releasing its port.</summary>
    private void EndServer()
    {
        // Cleared after disposal, so Start and Read treat the port as having no rtl_tcp.
        _server?.Dispose();
        _server = null;
    }

    /// <summary>Whether a listener can be started at the given port.</summary>
    private static bool IsFree(int port)
    {
        // Tried on loopback, the address the connection uses.
        System.Net.Sockets.TcpListener listener = new(System.Net.IPAddress.Loopback, port);
        try
        {
            listener.Start();
            return true;
        }
        catch (System.Net.Sockets.SocketException)
        {
            return false;
        }
        finally
        {
            // Stopped whether or not Start succeeded, so the port is released for rtl_tcp to bind.
            listener.Stop();
        }
    }
}

using System.Net;
using System.Net.Sockets;
using System.Text;

namespace Selrovel.Audio;

/// <summary>Shares lines of text with local programs, one line per key, each sent as it changes.
/// A program newly connected is told every line still standing.</summary>
public sealed class LineShare : IDisposable
{
    private readonly TcpListener _listener;
    private readonly Thread _accepting;
    private volatile bool _stopping;

    private readonly Lock _gate = new();
    /// <summary>
    /// A list, not a dictionary, so a new program is sent lines in the order they were first set.
    /// </summary>
    private readonly List<(string Key, string Line)> _lines = [];   // Every line standing, in the order given.
    private readonly List<TcpClient> _programs = [];

    public LineShare(int port)
    {
        _listener = new TcpListener(IPAddress.Loopback, port);
        try { _listener.Start(); }
        catch (SocketException ex) when (ex.SocketErrorCode is SocketError.AddressAlreadyInUse
            or SocketError.AccessDenied)
        { throw new IOException($"Port {port} is in use by another program: choose another.", ex); }

        Address = ((IPEndPoint)_listener.LocalEndpoint).Address;
        Port = ((IPEndPoint)_listener.LocalEndpoint).Port;
        _accepting = new Thread(Accept) { IsBackground = true, Name = "Selrovel line share" };
        _accepting.Start();
    }

    /// <summary>Where programs connect: loopback, never past this machine.</summary>
    public IPAddress Address { get; }
    /// <summary>What to give the program: connect to this port.</summary>
    public int Port { get; }
    public int Programs { get { lock (_gate) return _programs.Count; } }

    /// <summary>Sets the line for this key. A changed line goes to every program listening now, and
    /// stands for every one that connects later until this key says something else or is removed.</summary>
    public void Set(string key, string line)
    {
        ArgumentNullException.ThrowIfNull(key);
        ArgumentNullException.ThrowIfNull(line);

        // Sending under the lock keeps every program seeing lines in the same order, but a slow
        // program holds up Set and Accept.
        lock (_gate)
        {
            // Keys are compared with ordinal string equality.
            int found = _lines.FindIndex(kept => kept.Key == key);
            if (found >= 0 && _lines[found].Line == line) return;       // Nothing new to say.
            if (found >= 0) _lines[found] = (key, line);
            else _lines.Add((key, line));
            SendToAll(line);
        }
    }

    /// <summary>This key has nothing left to say: its line no longer stands for programs connecting later.</summary>
    public void Remove(string key)
    {
        // Programs already connected are told nothing; only later ones stop getting the line.
        lock (_gate) _lines.RemoveAll(kept => kept.Key == key);
    }

    public void Dispose()
    {
        if (_stopping) return;
        _stopping = true;
        _listener.Stop();
        _accepting.Join();

        lock (_gate)
        {
            // Accept has been joined, so nothing is added during this.
            foreach (TcpClient program in _programs) program.Dispose();
            _programs.Clear();
        }
    }

    private void Accept()
    {
        while (!_stopping)
        {
            TcpClient client;
            try { client = _listener.AcceptTcpClient(); }
            catch (Exception ex) when (ex is SocketException or ObjectDisposedException or InvalidOperationException)
            { break; }

            client.NoDelay = true;      // Lines are sent as they come: no waiting on Nagle.
            lock (_gate)
            {
                // Greeting under the lock, so no Set can slip in between the greeting and the add
                // and be missed.
                if (_lines.Count > 0 &&
                    !TrySend(client, string.Concat(_lines.Select(kept => kept.Line + "\n"))))
                { client.Dispose(); continue; }                         // Gone whilst being greeted.
                _programs.Add(client);
            }
        }
    }

    /// <summary>Sends the line to every program; those that can no longer be written to are dropped.</summary>
    private void SendToAll(string line)
    {
        byte[] bytes = Encoding.UTF8.GetBytes(line + "\n");
        // Backwards, so RemoveAt does not shift the ones still to be visited.
        for (int i = _programs.Count - 1; i >= 0; i--)
            if (!TrySend(_programs[i], bytes)) { _programs[i].Dispose(); _programs.RemoveAt(i); }
    }

    private static bool TrySend(TcpClient program, string text) => TrySend(program, Encoding.UTF8.GetBytes(text));
    private static bool TrySend(TcpClient program, byte[] bytes)
    {
        try
        {
            program.GetStream().Write(bytes);
            // Polling "readable" means something to read or the far end has closed: with nothing to
            // read, it can only mean it is over.
            return !program.Client.Poll(0, SelectMode.SelectRead) || program.Client.Available != 0;
        }
        catch (Exception ex) when (ex is IOException or SocketException or ObjectDisposedException
            or InvalidOperationException) { return false; }
    }
}

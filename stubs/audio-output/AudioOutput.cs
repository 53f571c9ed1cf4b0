// Stand-in for the sound card: this machine has no sound device, so AudioOutput plays to nothing. It pulls its
// source at the source's rate, in blocks of the latency, on a thread of its own, as a device's callback would.
using System.Diagnostics;

namespace Selrovel.Audio;

/// <summary>An output device as <see cref="AudioOutput.GetDevices"/> lists it.</summary>
public sealed record AudioDevice(string Name);

/// <summary>Plays an <see cref="IAudioSource"/> to nothing, at the source's rate.</summary>
public sealed class AudioOutput : IAudioOutput
{
    private static readonly AudioDevice[] Devices = [new("Stand-in output (no sound)")];

    private readonly IAudioSource _source;
    private readonly int _blockFrames;
    private readonly ManualResetEventSlim _stopping = new(false);
    private Thread? _thread;
    private long _framesPlayed;
    private int _underruns;

    public AudioOutput(IAudioSource source, AudioOutputOptions options)
    {
        ArgumentNullException.ThrowIfNull(source);
        ArgumentNullException.ThrowIfNull(options);

        if (options.DeviceIndex is int index && (index < 0 || index >= Devices.Length))
            throw new AudioDeviceException($"There is no output device {index}.");

        _source = source;
        _blockFrames = Math.Max(1, (int)Math.Round(source.SampleRate * options.LatencySeconds));
    }

    /// <summary>The one device there is, whatever the backend.</summary>
    public static IReadOnlyList<AudioDevice> GetDevices(AudioBackend backend) => Devices;

    public long FramesPlayed => Interlocked.Read(ref _framesPlayed);

    public int Underruns => Volatile.Read(ref _underruns);

    /// <summary>Never raised: a device that is not there cannot be unplugged.</summary>
    public event Action Lost { add { } remove { } }

    public void Start()
    {
        if (_thread is not null) return;
        _thread = new Thread(Play) { IsBackground = true, Name = "Selrovel audio output" };
        _thread.Start();
    }

    public void Stop()
    {
        _stopping.Set();
        if (_thread is not null && _thread != Thread.CurrentThread) _thread.Join();
    }

    public void Dispose() => Stop();

    private void Play()
    {
        var block = new float[2 * _blockFrames];
        double rate = _source.SampleRate;
        var clock = Stopwatch.StartNew();
        // The time at which the frames handed over so far have all been played.
        double end = 0;
        while (true)
        {
            // A block is asked for once the one before it has begun to play, as a double buffer would.
            double wait = end - _blockFrames / rate - clock.Elapsed.TotalSeconds;
            if (_stopping.Wait(TimeSpan.FromSeconds(Math.Max(0, wait)))) return;

            // Asked for after everything had played: the device ran out and played silence meanwhile.
            double now = clock.Elapsed.TotalSeconds;
            if (end > 0 && now > end) Interlocked.Increment(ref _underruns);
            end = Math.Max(end, now) + _blockFrames / rate;

            _source.Read(block);
            Interlocked.Add(ref _framesPlayed, _blockFrames);
        }
    }
}

// Stand-in for rtl_tcp, the RTL-SDR dongle's TCP server: one made-up dongle (serial 00000001) whose I/Q is
// computed (noise, and carriers at 100.2 MHz and 145.5 MHz), served over rtl_tcp's protocol on loopback only.
// It takes rtl_tcp's own options (-a, -p, -d, -f, -s, -g, -P, -b, -n, -D, -T) and prints what rtl_tcp prints.
using System.Buffers.Binary;
using System.Diagnostics;
using System.Globalization;
using System.Net;
using System.Net.Sockets;

const string Serial = "00000001";

string device = "0";
int port = 1234;
Tuning tuning = new();
for (int at = 0; at < args.Length; at++)
{
    string Value() => at + 1 < args.Length ? args[++at] : string.Empty;
    switch (args[at])
    {
        case "-p": port = int.Parse(Value(), CultureInfo.InvariantCulture); break;
        case "-d": device = Value(); break;
        case "-f": tuning.FrequencyHz = uint.Parse(Value(), CultureInfo.InvariantCulture); break;
        case "-s": tuning.RateHz = uint.Parse(Value(), CultureInfo.InvariantCulture); break;
        case "-g": tuning.GainTenths = (int)(double.Parse(Value(), CultureInfo.InvariantCulture) * 10); tuning.Manual = tuning.GainTenths != 0; break;
        // The listening address is always loopback; the rest change nothing a listener could see.
        case "-a" or "-P" or "-b" or "-n" or "-D": Value(); break;
    }
}

Console.Error.WriteLine("Found 1 device(s):");
Console.Error.WriteLine($"  0:  Realtek, RTL2838UHIDIR, SN: {Serial}");
Console.Error.WriteLine();
if (device != "0" && device != Serial)
{
    Console.Error.WriteLine("No matching devices found.");
    return 1;
}

Console.Error.WriteLine("Using device 0: Generic RTL2832U OEM");
Console.Error.WriteLine("Found Rafael Micro R820T tuner");
Console.Error.WriteLine($"Tuned to {tuning.FrequencyHz} Hz.");

TcpListener listener = new(IPAddress.Loopback, port);
try
{
    listener.Start();
}
catch (SocketException error)
{
    Console.Error.WriteLine($"bind error: {error.Message}");
    return 1;
}

while (true)
{
    Console.Error.WriteLine("listening...");
    using TcpClient client = listener.AcceptTcpClient();
    client.NoDelay = true;
    Console.Error.WriteLine("client accepted!");
    Serve(client.GetStream(), tuning);
}

// Greets the client, then streams until it goes, taking its commands on the way.
static void Serve(NetworkStream stream, Tuning tuning)
{
    byte[] greeting = [(byte)'R', (byte)'T', (byte)'L', (byte)'0', 0, 0, 0, 5, 0, 0, 0, 29];
    Thread commands = new(() => Listen(stream, tuning)) { IsBackground = true };
    try
    {
        stream.Write(greeting);
        commands.Start();
        Stream(stream, tuning);
    }
    catch (IOException)
    {
        Console.Error.WriteLine("worker socket bye");
    }
}

// Applies each five-byte command: a command byte, then a big-endian 32-bit value.
static void Listen(NetworkStream stream, Tuning tuning)
{
    byte[] command = new byte[5];
    try
    {
        while (true)
        {
            stream.ReadExactly(command);
            uint value = BinaryPrimitives.ReadUInt32BigEndian(command.AsSpan(1));
            switch (command[0])
            {
                case 0x01: tuning.FrequencyHz = value; break;
                case 0x02: tuning.RateHz = value; break;
                case 0x03: tuning.Manual = value == 1; break;
                case 0x04: tuning.GainTenths = (int)value; break;
                // Frequency correction, AGC, direct sampling, offset tuning and the bias tee change
                // nothing in what this dongle sends.
            }
        }
    }
    catch (Exception error) when (error is IOException or ObjectDisposedException)
    {
    }
}

// Sends unsigned 8-bit I/Q at the rate set, computed: Gaussian noise, and each carrier inside the band at its
// offset from the tuned frequency.
static void Stream(NetworkStream stream, Tuning tuning)
{
    (double Hz, float Amplitude)[] carriers = [(100_200_000, 0.3f), (145_500_000, 0.2f)];
    double[] phases = new double[carriers.Length];
    float[] noise = new float[1 << 14];
    Random random = new(1);
    for (int index = 0; index < noise.Length; index++)
    {
        // Box-Muller, a standard deviation of 0.03 of full scale.
        noise[index] = (float)(0.03 * Math.Sqrt(-2 * Math.Log(1 - random.NextDouble())) * Math.Cos(2 * Math.PI * random.NextDouble()));
    }

    byte[] bytes = new byte[2 * 16384];
    Stopwatch clock = Stopwatch.StartNew();
    double last = 0, owed = 0;
    while (true)
    {
        double now = clock.Elapsed.TotalSeconds;
        uint rate = tuning.RateHz;
        // At most half a second is made up after a stall.
        owed = Math.Min(owed + ((now - last) * rate), rate / 2.0);
        last = now;
        int count = (int)Math.Min(owed, bytes.Length / 2);
        if (count < rate / 500)
        {
            Thread.Sleep(2);
            continue;
        }

        owed -= count;
        float gain = tuning.Manual ? MathF.Pow(10, (tuning.GainTenths - 297) / 200f) : 1;
        int draw = random.Next(noise.Length);
        for (int sample = 0; sample < count; sample++)
        {
            float i = noise[(draw + (2 * sample)) % noise.Length], q = noise[(draw + (2 * sample) + 1) % noise.Length];
            for (int carrier = 0; carrier < carriers.Length; carrier++)
            {
                double offset = carriers[carrier].Hz - tuning.FrequencyHz;
                if (Math.Abs(offset) < rate / 2.0)
                {
                    (double sin, double cos) = Math.SinCos(phases[carrier]);
                    i += carriers[carrier].Amplitude * (float)cos;
                    q += carriers[carrier].Amplitude * (float)sin;
                    phases[carrier] = (phases[carrier] + (2 * Math.PI * offset / rate)) % (2 * Math.PI);
                }
            }

            bytes[2 * sample] = (byte)Math.Clamp(MathF.Round(127.5f + (127.5f * gain * i)), 0, 255);
            bytes[(2 * sample) + 1] = (byte)Math.Clamp(MathF.Round(127.5f + (127.5f * gain * q)), 0, 255);
        }

        stream.Write(bytes, 0, 2 * count);
    }
}

/// <summary>What the client has set, shared between the thread taking its commands and the one streaming.</summary>
sealed class Tuning
{
    public volatile uint FrequencyHz = 100_000_000;
    public volatile uint RateHz = 2_048_000;
    public volatile bool Manual;
    public volatile int GainTenths;
}

/*
 * Drives a Fobos SDR through IFobosNative as an IReceiver. The constructor finds the board by its
 * position in the device list, opens it and seeds every setting with its default; nothing is sent
 * to the board until Start, which pushes rate, frequency and both gains before starting sync
 * streaming. Read then fetches one block of interleaved float I/Q into _block and hands it out
 * over as many calls as needed, tracked by _next and _blockSamples. Tune and SetSetting store
 * their values and, while streaming, also send them at once; SetSampleRate works only while
 * stopped.
 */
using System.Globalization;
using Selrovel.Dsp;

namespace Selrovel.Devices.Fobos;

/// <summary>
/// A Fobos SDR, over <c>libfobos</c>, which hands us floating-point samples. Every step either is
/// done, or throws.
/// </summary>
public sealed class FobosReceiver : IReceiver
{
	/// <summary>The sample rates the board offers.</summary>
	public static readonly int[] SampleRates = [8_000_000, 10_000_000, 12_500_000, 16_000_000, 20_000_000, 25_000_000, 40_000_000, 50_000_000];

	/// <summary>The id of the LNA gain setting, offered as an advanced one.</summary>
	public const string LnaGainId = "lnaGain";

	/// <summary>How long the tuner needs after a retune.</summary>
	private static readonly TimeSpan TunerSettleTime = TimeSpan.FromMilliseconds(1);

	/// <summary>The gains, in dB.</summary>
	private static readonly double[] GainSteps = [.. Enumerable.Range(0, 32).Select(step => (double) step)];

	/// <summary>Samples per <c>ReadSync</c> — libfobos needs the count in advance.</summary>
	private const uint BlockSamples = 65536;

	private const int BlocksHeld = 4;

	private readonly IFobosNative _native;
	private readonly nint _device;
	private readonly Dictionary<string, double> _settings = new(StringComparer.Ordinal);
	private readonly ReceiverCapabilities _capabilities;
	private readonly float[] _block = new float[2 * BlockSamples];
	private int _blockSamples;
	private int _next;
	private bool _streaming;
	private bool _disposed;

	/// <exception cref="ReceiverException">libfobos is not installed, or no Fobos is plugged in, or it is in use.</exception>
	public FobosReceiver(IFobosNative native, string? serial = null)
	{
		ArgumentNullException.ThrowIfNull(native);
		_native = native;

		if (!native.IsAvailable)
			throw new ReceiverException(ReceiverProblem.LibraryMissing,
				"libfobos is not installed, so a Fobos SDR cannot be used. Get it from RigExpert (the Fobos SDR's page) and try again.");

		IReadOnlyList<string> devices = native.ListDevices();
		// The serial's position in the listed devices is the index Open takes; IndexOf gives -1
		// for an unknown serial, and a null serial picks index 0.
		int index = serial is null ? 0 : devices.ToList().IndexOf(serial);
		// The count check covers the null-serial case, where index 0 would otherwise point into an
		// empty list.
		if (devices.Count == 0 || index < 0)
			throw new ReceiverException(ReceiverProblem.NotFound,
				serial is null ? "No Fobos SDR is plugged in." : $"The Fobos SDR {serial} is not plugged in.");

		int open = native.Open((uint) index, out _device);
		if (open is not 0)
			throw new ReceiverException(open == -9 ? ReceiverProblem.InUse : open == -1 ? ReceiverProblem.NotFound : ReceiverProblem.Other,
				open == -9 ? "The Fobos SDR is in use by another program. Close that program and try again."
				: open == -1 ? "The Fobos SDR is not plugged in."
				: $"The Fobos SDR could not be opened ({ErrorName(open)}).");

		Info = new ReceiverInfo("fobos", "Fobos SDR", native.Serial(_device) ?? serial ?? devices[index]);
		SampleRateHz = 10_000_000;
		_capabilities = new ReceiverCapabilities(
			TuningRange: new FrequencyRange(50_000_000, 6_900_000_000),
			SampleRatesHz: SampleRates)
		{
			Settings = [ReceiverSetting.Steps("gain", GainSteps, 16) with { StepsDb = GainSteps },
				ReceiverSetting.Steps(LnaGainId, [0, 1, 2, 3], 2) with { IsAdvanced = true }],
		};
		foreach (ReceiverSetting setting in _capabilities.Settings)
			_settings[setting.Id] = setting.Default;
	}

	public ReceiverInfo Info { get; }

	/// <summary>
	/// Recomputed on each access from the current rate: at 10 MHz, 262144 / 10000000 s is 26.2144
	/// ms, plus 1 ms of tuner settle gives 27.2144 ms; at 50 MHz it is 6.24288 ms.
	/// </summary>
	public ReceiverCapabilities Capabilities => _capabilities with { RetuneSettleTime = TimeSpan.FromSeconds(262_144.0 / SampleRateHz) + TunerSettleTime };

	public bool IsStreaming => _streaming;

	public long CenterFrequencyHz { get; private set; } = 100_000_000;

	public int SampleRateHz { get; private set; }

	public long SamplesRead { get; private set; }

	public long SamplesSkipped { get; private set; }

	/// <summary>Every Fobos plugged in right now — for the picker, without opening any of them.</summary>
	public static IReadOnlyList<string> List(IFobosNative native)
	{
		ArgumentNullException.ThrowIfNull(native);
		return native.IsAvailable ? native.ListDevices() : [];
	}

	/// <exception cref="ReceiverException">The board could not be tuned, or set up.</exception>
	public void Start()
	{
		ObjectDisposedException.ThrowIf(_disposed, this);
		if (_streaming)
			throw new InvalidOperationException("The receiver is already streaming.");

		// Each Check throws on a negative status before _streaming is set, so a failure part way
		// through leaves the receiver stopped.
		Check(_native.SetSampleRate(_device, SampleRateHz), "set its sample rate");
		Check(_native.SetFrequency(_device, CenterFrequencyHz), "tune");
		Apply("gain");
		Apply(LnaGainId);
		Check(_native.StartSync(_device, BlockSamples), "start streaming");
		// Both cursors at 0 count as an empty block, so the first Read fetches fresh samples.
		_blockSamples = 0;
		_next = 0;
		_streaming = true;
	}

	public void Stop()
	{
		if (!_streaming)
			return;
		_native.StopSync(_device);
		_streaming = false;
	}

	/// <exception cref="ReceiverException">The board could not be tuned.</exception>
	public void Tune(long centerFrequencyHz)
	{
		ObjectDisposedException.ThrowIf(_disposed, this);
		if (!_capabilities.TuningRange.Contains(centerFrequencyHz))
			throw new ArgumentOutOfRangeException(nameof(centerFrequencyHz), centerFrequencyHz, $"Frequency must be within {_capabilities.TuningRange.MinHz}–{_capabilities.TuningRange.MaxHz} Hz.");

		CenterFrequencyHz = centerFrequencyHz;
		// While stopped, the frequency is only stored and reaches the board at the next Start.
		if (_streaming)
		{
			Check(_native.SetFrequency(_device, centerFrequencyHz), "tune");
			// Samples left in the current block came from the old frequency and are dropped: with
			// 65536 in the block and _next at 1000, 64536 are added to SamplesSkipped, and the
			// next Read fetches a new block.
			SamplesSkipped += _blockSamples - _next;
			_next = _blockSamples;
		}
	}

	public void SetSampleRate(int sampleRateHz)
	{
		ObjectDisposedException.ThrowIf(_disposed, this);
		if (_streaming)
			throw new InvalidOperationException("The sample rate can only be changed while the receiver is stopped.");
		if (!_capabilities.SampleRatesHz.Contains(sampleRateHz))
			throw new ArgumentOutOfRangeException(nameof(sampleRateHz), sampleRateHz, "Not a sample rate this receiver offers.");
		SampleRateHz = sampleRateHz;
	}

	public double GetSetting(string id)
	{
		ObjectDisposedException.ThrowIf(_disposed, this);
		return _settings.TryGetValue(id, out double value) ? value : throw new ArgumentException($"This receiver has no setting '{id}'.", nameof(id));
	}

	/// <exception cref="ReceiverException">The board could not take the setting.</exception>
	public void SetSetting(string id, double value)
	{
		ObjectDisposedException.ThrowIf(_disposed, this);
		ReceiverSetting setting = _capabilities.Settings.FirstOrDefault(candidate => candidate.Id == id)
			?? throw new ArgumentException($"This receiver has no setting '{id}'.", nameof(id));
		if (!setting.IsValid(value))
			throw new ArgumentOutOfRangeException(nameof(value), value, $"Not a value that '{id}' allows.");

		// The value is stored before it is applied, so if the board rejects it, the stored value
		// stays and is sent again at the next Start.
		_settings[id] = value;
		if (_streaming)
			Apply(id);
	}

	/// <exception cref="ReceiverException">The board stopped sending samples — it was unplugged.</exception>
	public int Read(Span<ComplexF> destination)
	{
		ObjectDisposedException.ThrowIf(_disposed, this);
		if (!_streaming)
			throw new InvalidOperationException("The receiver is not streaming.");
		if (destination.IsEmpty)
			return 0;

		// A new block is read only once the current one is used up, so a Read returns at most what
		// is left of one block and can return fewer samples than the destination holds.
		if (_next == _blockSamples)
		{
			int read = _native.ReadSync(_device, _block, out uint block);
			// -9, -2 and -1 are reported as the board being unplugged; any other nonzero status is
			// reported as a plain read failure.
			if (read is not 0)
				throw new ReceiverException(read == -9 || read is -2 or -1 ? ReceiverProblem.Unplugged : ReceiverProblem.Other,
					read == -9 || read is -2 or -1
						? $"The Fobos SDR stopped sending samples: it may have been unplugged, or its USB connection failed ({ErrorName(read)})."
						: $"The Fobos SDR could not be read ({ErrorName(read)}).");
			_blockSamples = (int) block;
			_next = 0;
		}

		int count = Math.Min(destination.Length, _blockSamples - _next);
		for (int sample = 0; sample < count; sample++)
		{
			// Sample k sits at floats 2k and 2k+1: with _next at 10, the first sample copied comes
			// from indices 20 and 21.
			int baseIndex = 2 * (_next + sample);
			destination[sample] = new ComplexF(_block[baseIndex], _block[baseIndex + 1]);
		}

		_next += count;
		SamplesRead += count;
		return count;
	}

	public void Dispose()
	{
		if (_disposed)
			return;
		Stop();
		_native.Close(_device);
		_disposed = true;
	}

	/// <summary>Push one setting down to the board.</summary>
	private void Apply(string id)
	{
		double value = _settings[id];
		switch (id)
		{
			case "gain": Check(_native.SetVgaGain(_device, (uint) value), "set its gain"); break;
			case LnaGainId: Check(_native.SetLnaGain(_device, (uint) value), "set its front amplifier"); break;
		}
	}

	private static void Check(int status, string what)
	{
		// Only negative statuses are failures; -1 is reported as unplugged, and everything else by
		// its name.
		if (status >= 0)
			return;
		throw new ReceiverException(status == -1 ? ReceiverProblem.Unplugged : ReceiverProblem.Other,
			$"The Fobos SDR could not {what} ({ErrorName(status)}).");
	}

	private static string ErrorName(int status) => status switch
	{
		-1 => "FOBOS_ERR_NO_DEV",
		-2 => "FOBOS_ERR_NOT_OPEN",
		-3 => "FOBOS_ERR_NO_MEM",
		-4 => "FOBOS_ERR_CONTROL",
		-5 => "FOBOS_ERR_ASYNC_IN_SYNC",
		-6 => "FOBOS_ERR_SYNC_IN_ASYNC",
		-7 => "FOBOS_ERR_SYNC_NOT_STARTED",
		-8 => "FOBOS_ERR_UNSUPPORTED",
		-9 => "FOBOS_ERR_LIBUSB",
		_ => string.Create(CultureInfo.InvariantCulture, $"FOBOS_ERR {status}"),
	};
}

using System.Globalization;
using Selrovel.Dsp;

namespace Selrovel.Devices.BladeRf;

/// <summary>
/// A bladeRF (the 2.0 micro, or the first board), over libbladeRF's synchronous interface: each
/// <see cref="Read"/> serves what is left of the last block and fetches the next when that is used
/// up, as <see cref="Fobos.FobosReceiver"/> does. Every step either is done, or throws.
/// </summary>
public sealed class BladeRfReceiver : IReceiver
{
	/// <summary>The sample rates offered.</summary>
	public static readonly int[] SampleRates = [2_000_000, 4_000_000, 8_000_000, 10_000_000, 16_000_000, 20_000_000];

	/// <summary>SC16 Q11: 2048 counts are full scale.</summary>
	private const float SampleScale = 1f / 2048f;

	/// <summary>Samples per <c>bladerf_sync_rx</c>.</summary>
	private const int BlockSamples = 16_384;

	/// <summary>The stream's buffers, their size in samples, the transfers in flight, and how long a read waits.</summary>
	private const uint Buffers = 16, BufferSamples = 8192, Transfers = 8, TimeoutMs = 3500;

	/// <summary><c>bladerf_gain_mode</c>: the board's own AGC, or manual.</summary>
	private const int GainDefault = 0, GainManual = 1;

	private static readonly TimeSpan TunerSettleTime = TimeSpan.FromMilliseconds(1);

	private readonly IBladeRfNative _native;
	private readonly nint _device;
	private readonly Dictionary<string, double> _settings = new(StringComparer.Ordinal);
	private readonly ReceiverCapabilities _capabilities;
	private readonly short[] _block = new short[2 * BlockSamples];
	private int _blockSamples;
	private int _next;
	private bool _streaming;
	private bool _disposed;

	/// <param name="serial">The board's serial; null takes the first one found.</param>
	/// <exception cref="ReceiverException">libbladeRF is not installed, or no bladeRF is plugged in, or it is in use, or its FPGA is not loaded.</exception>
	public BladeRfReceiver(IBladeRfNative native, string? serial = null)
	{
		ArgumentNullException.ThrowIfNull(native);
		_native = native;

		if (!native.IsAvailable)
			throw new ReceiverException(ReceiverProblem.LibraryMissing,
				"libbladeRF is not installed, so a bladeRF cannot be used. Install it (on a Mac: brew install libbladerf) and try again.");

		int open = native.Open(serial, out _device);
		if (open != 0)
		{
			// libbladeRF answers "no device" also for a board listed but held by another program.
			IReadOnlyList<string> listed = native.ListDevices();
			bool held = open == NoDevice && (serial is null ? listed.Count > 0 : listed.Contains(serial, StringComparer.OrdinalIgnoreCase));
			throw held ? new ReceiverException(ReceiverProblem.InUse, "The bladeRF is in use by another program. Close that program and try again.")
				: open == NoDevice ? new ReceiverException(ReceiverProblem.NotFound, serial is null ? "No bladeRF is plugged in." : $"The bladeRF {serial} is not plugged in.")
				: new ReceiverException(ReceiverProblem.Other, $"The bladeRF could not be opened ({ErrorName(open)}).");
		}

		try
		{
			if (native.IsFpgaConfigured(_device) != 1)
				throw new ReceiverException(ReceiverProblem.NeedsSetup,
					"The bladeRF's FPGA is not loaded. Install its FPGA image (bladeRF-cli --load-fpga, or flash it for autoloading) and try again.");
			Check(native.GetFrequencyRange(_device, out long minHz, out long maxHz), "read its tuning range");
			Check(native.GetGainRange(_device, out int minDb, out int maxDb), "read its gain range");
			double[] gains = [.. Enumerable.Range(minDb, maxDb - minDb + 1).Select(gain => (double)gain)];
			Info = new ReceiverInfo("bladerf", native.BoardName(_device) == "bladerf2" ? "bladeRF 2.0 micro" : "bladeRF", native.Serial(_device) ?? serial ?? string.Empty);
			SampleRateHz = 10_000_000;
			_capabilities = new ReceiverCapabilities(new FrequencyRange(minHz, maxHz), SampleRates)
			{
				Settings =
				[
					ReceiverSetting.Steps("gain", gains, Math.Clamp(30, minDb, maxDb), "dB") with { StepsDb = gains, DisabledBy = "tunerAgc" },
					ReceiverSetting.Switch("tunerAgc", false),
					ReceiverSetting.Switch("biasTee", false) with { NeedsConfirmation = true, IsAdvanced = true },
				],
			};
		}
		catch
		{
			native.Close(_device);
			throw;
		}

		foreach (ReceiverSetting setting in _capabilities.Settings)
			_settings[setting.Id] = setting.Default;
	}

	public ReceiverInfo Info { get; }

	/// <summary>The settle time: the stream's buffers at the current rate, plus the tuner's own.</summary>
	public ReceiverCapabilities Capabilities => _capabilities with { RetuneSettleTime = TimeSpan.FromSeconds(Buffers * BufferSamples / (double)SampleRateHz) + TunerSettleTime };

	public bool IsStreaming => _streaming;

	public long CenterFrequencyHz { get; private set; } = 100_000_000;

	public int SampleRateHz { get; private set; }

	public long SamplesRead { get; private set; }

	public long SamplesSkipped { get; private set; }

	/// <summary>Every bladeRF plugged in, by serial, without opening any of them.</summary>
	public static IReadOnlyList<string> List(IBladeRfNative native)
	{
		ArgumentNullException.ThrowIfNull(native);
		return native.IsAvailable ? native.ListDevices() : [];
	}

	/// <exception cref="ReceiverException">The board could not be set up, or would not stream.</exception>
	public void Start()
	{
		ObjectDisposedException.ThrowIf(_disposed, this);
		if (_streaming)
			throw new InvalidOperationException("The receiver is already streaming.");

		Check(_native.SetSampleRate(_device, (uint) SampleRateHz), "set its sample rate");
		Check(_native.SetBandwidth(_device, (uint) SampleRateHz), "set its filter");
		Check(_native.SetFrequency(_device, (ulong) CenterFrequencyHz), "tune");
		Apply("tunerAgc");
		Apply("biasTee");
		Check(_native.SyncConfig(_device, Buffers, BufferSamples, Transfers, TimeoutMs), "set up streaming");
		Check(_native.EnableModule(_device, true), "start streaming");
		_blockSamples = 0;
		_next = 0;
		_streaming = true;
	}

	public void Stop()
	{
		if (!_streaming)
			return;
		_native.EnableModule(_device, false);
		_streaming = false;
	}

	/// <exception cref="ReceiverException">The board could not be tuned.</exception>
	public void Tune(long centerFrequencyHz)
	{
		ObjectDisposedException.ThrowIf(_disposed, this);
		if (!_capabilities.TuningRange.Contains(centerFrequencyHz))
			throw new ArgumentOutOfRangeException(nameof(centerFrequencyHz), centerFrequencyHz, $"Frequency must be within {_capabilities.TuningRange.MinHz}–{_capabilities.TuningRange.MaxHz} Hz.");

		CenterFrequencyHz = centerFrequencyHz;
		if (_streaming)
		{
			Check(_native.SetFrequency(_device, (ulong) centerFrequencyHz), "tune");
			// What is left of the block was taken at the old frequency.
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
		_settings[id] = value;
		if (_streaming)
			Apply(id);
	}

	/// <exception cref="ReceiverException">The board stopped sending samples: it was unplugged.</exception>
	public int Read(Span<ComplexF> destination)
	{
		ObjectDisposedException.ThrowIf(_disposed, this);
		if (!_streaming)
			throw new InvalidOperationException("The receiver is not streaming.");
		if (destination.IsEmpty)
			return 0;

		if (_next == _blockSamples)
		{
			int read = _native.SyncRx(_device, _block, TimeoutMs);
			if (read != 0)
			{
				bool gone = read is NoDevice or Io or Timeout;
				_streaming = !gone;
				throw new ReceiverException(gone ? ReceiverProblem.Unplugged : ReceiverProblem.Other,
					gone ? $"The bladeRF stopped sending samples: it may have been unplugged, or its USB connection failed ({ErrorName(read)})."
						: $"The bladeRF could not be read ({ErrorName(read)}).");
			}
			_blockSamples = BlockSamples;
			_next = 0;
		}

		int count = Math.Min(destination.Length, _blockSamples - _next);
		for (int sample = 0; sample < count; sample++)
		{
			int at = 2 * (_next + sample);
			destination[sample] = new ComplexF(_block[at] * SampleScale, _block[at + 1] * SampleScale);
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

	/// <summary>Pushes one setting down to the board.</summary>
	private void Apply(string id)
	{
		double value = _settings[id];
		switch (id)
		{
			case "tunerAgc":
				Check(_native.SetGainMode(_device, value != 0 ? GainDefault : GainManual), "switch its automatic gain");
				// With the AGC off the gain chosen is set.
				if (value == 0)
					Apply("gain");
				break;
			case "gain":
				if (_settings["tunerAgc"] == 0)
					Check(_native.SetGain(_device, (int) value), "set its gain");
				break;
			case "biasTee":
				Check(_native.SetBiasTee(_device, value != 0), "switch the power to the antenna");
				break;
		}
	}

	private static void Check(int status, string what)
	{
		if (status >= 0)
			return;
		throw new ReceiverException(status == NoDevice ? ReceiverProblem.Unplugged : ReceiverProblem.Other,
			$"The bladeRF could not {what} ({ErrorName(status)}).");
	}

	/// <summary>libbladeRF's statuses that tell a board gone.</summary>
	private const int Io = -5, Timeout = -6, NoDevice = -7;

	private static string ErrorName(int status) => status switch
	{
		-1 => "BLADERF_ERR_UNEXPECTED",
		-2 => "BLADERF_ERR_RANGE",
		-3 => "BLADERF_ERR_INVAL",
		-4 => "BLADERF_ERR_MEM",
		Io => "BLADERF_ERR_IO",
		Timeout => "BLADERF_ERR_TIMEOUT",
		NoDevice => "BLADERF_ERR_NODEV",
		-8 => "BLADERF_ERR_UNSUPPORTED",
		-17 => "BLADERF_ERR_PERMISSION",
		_ => string.Create(CultureInfo.InvariantCulture, $"BLADERF_ERR {status}"),
	};
}

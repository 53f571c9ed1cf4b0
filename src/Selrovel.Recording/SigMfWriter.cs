using System.Buffers.Binary;
using System.Globalization;
using System.Text.Json;

namespace Selrovel.Recording;

/// <summary>
/// Writes channel IQ as a SigMF dataset: 16-bit signed interleaved IQ, plus a
/// `.sigmf-meta` description filled from <see cref="RecordingInfo"/>. The metadata is
/// written on <see cref="Dispose"/>; the file becomes valid SigMF only then, so
/// truncated files (power loss, a kill) are recognisable by their missing meta file.
/// https://sigmf.org.
/// </summary>
public sealed class SigMfWriter : IRecordingWriter
{
	/// <summary>
	/// The SigMF specification version, written as core:version in the meta file.
	/// </summary>
	public const string Version = "1.2.0";

	private readonly Stream _data;
	private readonly string _metaPath;
	private readonly RecordingInfo _info;
	private readonly int _sampleRate;
	private long _samples;
	private bool _finished;
	/// <summary>
	/// Reused between calls and grown, never shrunk, to two bytes per incoming float.
	/// </summary>
	private byte[] _bytes = new byte[8192];

	public SigMfWriter(Stream data, string metaPath, RecordingInfo info, int sampleRate)
	{
		ArgumentNullException.ThrowIfNull(data);
		ArgumentException.ThrowIfNullOrWhiteSpace(metaPath);
		ArgumentNullException.ThrowIfNull(info);
		ArgumentOutOfRangeException.ThrowIfNegativeOrZero(sampleRate);

		_data = data;
		_metaPath = metaPath;
		_info = info;
		_sampleRate = sampleRate;
	}

	public void Write(ReadOnlySpan<float> audio)
	{
		ObjectDisposedException.ThrowIf(_finished, this);

		if (_bytes.Length < 2 * audio.Length)
			_bytes = new byte[2 * audio.Length];

		for (var i = 0; i < audio.Length; i++)
		{
			var v = MathF.Round(audio[i] * 32767f);
			BinaryPrimitives.WriteInt16LittleEndian(_bytes.AsSpan(2 * i),
				(short)Math.Clamp(v, short.MinValue, short.MaxValue));
		}

		_data.Write(_bytes.AsSpan(0, 2 * audio.Length));
		// Counts complex samples, one per I/Q pair, which is what core:sample_count means: 4096
		// floats make 2048 samples.
		_samples += audio.Length / 2;
	}

	public void Dispose()
	{
		if (_finished)
			return;
		// Set first, so a second Dispose returns at once and any later Write throws.
		_finished = true;

		// The data stream is only flushed, not closed; whoever opened it closes it after this.
		_data.Flush();

		// Created only after the flush, so a meta file never exists before its data has been
		// flushed.
		using var file = new FileStream(_metaPath, FileMode.Create, FileAccess.Write, FileShare.Read);
		using var json = new Utf8JsonWriter(file, new JsonWriterOptions { Indented = true });

		json.WriteStartObject();

		json.WriteStartObject("global");
		json.WriteString("core:datatype", "ci16_le");
		json.WriteString("core:version", Version);
		json.WriteNumber("core:sample_rate", _sampleRate);
		json.WriteString("core:recorder", "SelrovelSDR");
		json.WriteString("core:description", Description());
		json.WriteEndObject();

		// One capture: the channel is fixed for the whole file. A retune inside a
		// transmission (fine VFO, ASC) is one continuous source, so it stays one capture.
		json.WriteStartArray("captures");
		json.WriteStartObject();
		json.WriteNumber("core:sample_start", 0);
		json.WriteNumber("core:frequency", _info.FrequencyHz);
		// core:datetime is always UTC with milliseconds, whatever offset StartedAt carries.
		json.WriteString("core:datetime", _info.StartedAt.ToUniversalTime()
			.ToString("yyyy-MM-dd'T'HH:mm:ss.fff'Z'", CultureInfo.InvariantCulture));
		json.WriteEndObject();
		json.WriteEndArray();

		// The decode, where there is one, as an annotation over the whole file.
		json.WriteStartArray("annotations");
		if (_info.Protocol is { Length: > 0 } protocol)
		{
			json.WriteStartObject();
			json.WriteNumber("core:sample_start", 0);
			json.WriteNumber("core:sample_count", _samples);
			if (_info.BandwidthHz > 0)
			{
				// Halved as doubles so an odd bandwidth keeps its half hertz: 145500000 Hz at
				// 12500 Hz gives edges 145493750 and 145506250.
				json.WriteNumber("core:freq_lower_edge", _info.FrequencyHz - _info.BandwidthHz / 2.0);
				json.WriteNumber("core:freq_upper_edge", _info.FrequencyHz + _info.BandwidthHz / 2.0);
			}
			json.WriteString("core:label", protocol);
			json.WriteString("core:generator", "SelrovelSDR");
			json.WriteEndObject();
		}
		json.WriteEndArray();

		json.WriteEndObject();
	}

	private string Description()
	{
		var parts = new List<string>();
		// 145500000 Hz named "Rpt", band "2m", "NFM" at 12500 Hz gives "145.5000 MHz Rpt; 2m; NFM
		// 12500 Hz".
		parts.Add(string.Create(CultureInfo.InvariantCulture, $"{_info.FrequencyHz / 1000000m:0.0000} MHz") +
			(string.IsNullOrWhiteSpace(_info.Name) ? string.Empty : " " + _info.Name.Trim()));
		if (!string.IsNullOrWhiteSpace(_info.Band))
			parts.Add(_info.Band);
		if (!string.IsNullOrWhiteSpace(_info.Modulation))
			parts.Add(_info.BandwidthHz > 0
				? string.Create(CultureInfo.InvariantCulture, $"{_info.Modulation} {_info.BandwidthHz} Hz")
				: _info.Modulation);
		if (!string.IsNullOrWhiteSpace(_info.Protocol))
			parts.Add(_info.Protocol);
		return string.Join("; ", parts);
	}
}

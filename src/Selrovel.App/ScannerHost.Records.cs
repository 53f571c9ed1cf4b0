/*
 * Defines private data shapes that ScannerHost uses internally, plus a progress sink for a
 * download. Heard describes one received transmission with its signal, digital-call and
 * transcription fields, LaneView summarizes one receiver lane's scanning state and VFOs, and
 * RtlTcpDownloadProgress writes download progress into the host's shared field and then
 * republishes state.
 */
using System.Text.Json;
using System.Threading.Channels;
using Selrovel.Audio;
using Selrovel.Data;
using Selrovel.Devices;
using Selrovel.Dsp;
using Selrovel.Engine;
using Selrovel.Recording;
using Selrovel.Simulation;
using Selrovel.Licensing;
using Selrovel.Transcription;
using Selrovel.Ui.State;
using Selrovel.Voice;
using Microsoft.Extensions.Hosting;

namespace Selrovel.App;

public sealed partial class ScannerHost : Selrovel.Ui.State.IScannerControl, IHostedService, IDisposable
{
    private sealed partial record ConversationEntry
    {
        public string Text { get; init; }
        public SaidText Words { get; init; }
    }

    private sealed class RtlTcpDownloadProgress(ScannerHost host) : IProgress<double>
    {
        public void Report(double value)
        {
            // Comparing both values rounded to two places drops reports that would not change the
            // stored fraction: for example, 0.421 after 0.418 both round to 0.42, so the report
            // returns early and PublishState is not called again.
            if (Math.Round(value, 2) == Math.Round(host._rtlTcpDownloadProgress, 2))
                return;
            host._rtlTcpDownloadProgress = (float)value;
            host.PublishState();
        }
    }

    private sealed record Heard(
        long FrequencyHz, string RangeName, string Modulation, double PeakSnrDb, double? CtcssHz,
        DateTimeOffset At, TimeSpan Duration, int Count, int ReceiverIndex)
    {
        public int? DcsCode { get; init; }
        public string Protocol { get; init; }

        // Digital call detail and any words the voice path heard.
        public DigitalCallView? Call { get; init; }
        public string System { get; init; }
        public string Talkgroup { get; init; }
        public string Radio { get; init; }
        public bool? Encrypted { get; init; }
        public bool HadVoice { get; init; }
        public string RecordingPath { get; init; }
        public string Text { get; init; }
        /// <summary>
        /// Starts as an empty list rather than null when no parts are given.
        /// </summary>
        public IReadOnlyList<SaidPart> Parts { get; init; } = [];
    }

    private sealed partial record LaneView(bool IsScanning, bool HasFailed, double SweepsPerSecond, IReadOnlyList<VfoView> Vfos)
    {
        public int TuningsNow { get; init; }
        public string? ProblemSaid { get; init; }
        /// <summary>
        /// A lane counts as enabled unless its creator sets this to false.
        /// </summary>
        public bool IsEnabled { get; init; } = true;
        public int ScreenCount { get; init; }
        public int ChannelCount { get; init; }
        public string Kind { get; init; } = string.Empty;
    }
}

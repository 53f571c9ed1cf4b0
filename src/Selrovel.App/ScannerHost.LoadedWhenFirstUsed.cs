using Selrovel.Transcription;
using Selrovel.Ui.State;
using Microsoft.Extensions.Hosting;

namespace Selrovel.App;

public sealed partial class ScannerHost : IScannerControl, IHostedService, IDisposable
{
    /// <summary>A transcriber whose model is loaded the first time something is transcribed. Once
    /// the model turns out to be unavailable it is never tried again: every later stretch comes
    /// back empty, and the browser is told why.</summary>
    private sealed class LoadedWhenFirstUsed : ITranscriber, IDisposable
    {
        private readonly Func<ITranscriber> _load;
        private readonly ScannerHost _host;
        private ITranscriber? _loaded;
        private bool _unusable;

        public LoadedWhenFirstUsed(Func<ITranscriber> load, ScannerHost host)
        {
            _load = load;
            _host = host;
        }

        public string Transcribe(ReadOnlySpan<float> audio16kHz, string language)
        {
            if (_unusable) return string.Empty;
            try
            {
                // The model loads on the first call and is reused afterwards. If loading throws,
                // nothing is stored, and the catch below marks the transcriber unusable.
                _loaded ??= _load();
                return _loaded.Transcribe(audio16kHz, language);
            }
            catch (TranscriptionUnavailableException)
            {
                // Once this is set, every later call returns empty straight away and never retries
                // the load.
                _unusable = true;
                _host._transcriptionProblem = "Transcription_Error_Unavailable";
                _host.PublishState();
                return string.Empty;
            }
        }

        public void Dispose() => (_loaded as IDisposable)?.Dispose();
    }

    /// <summary>Carries an update's download progress into the scan state, redrawing the browser
    /// only when the whole percentage moves.</summary>
    private sealed class UpdateProgress : IProgress<double>
    {
        private readonly ScannerHost _host;

        public UpdateProgress(ScannerHost host)
        {
            _host = host;
        }

        public void Report(double value)
        {
            // The check and the write both run inside Conduct, which keeps the comparison with the
            // stored progress together with its update.
            _host.Conduct(() =>
            {
                // Progress arrives as a fraction from 0 to 1, so 0.423 and 0.428 both floor to 42
                // and cause no redraw, while 0.431 floors to 43 and does. The stored value only
                // moves when the whole percentage changes.
                if (Math.Floor(value * 100d) != Math.Floor(_host._updateProgress * 100d))
                {
                    _host._updateProgress = value;
                    _host.PublishState();
                }
            });
        }
    }
}

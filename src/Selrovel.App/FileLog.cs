using System.Globalization;
using Microsoft.Extensions.Logging;

namespace Selrovel.App;

/// <summary>
/// The program's log: one file a day in the logs folder, a line per entry with its level in
/// brackets (<c>[Error]</c>, <c>[Warning]</c>, …) and an exception's text on the lines after. It
/// also reads the day back for problem reports.
/// </summary>
public sealed class FileLog(string folder, TimeProvider? time = null) : ILoggerProvider
{
    private readonly TimeProvider _time = time ?? TimeProvider.System;
    private readonly Lock _gate = new();
    private StreamWriter? _writer;
    private DateOnly _day;
    // Today's errors, counted from the file once a day and then as they are written, since the
    // page asks on every redraw.
    private int _errors;
    private DateOnly? _errorsDay;

    public ILogger CreateLogger(string categoryName) => new Writer(this, categoryName);

    /// <summary>The last <paramref name="count"/> lines of today's log, oldest first.</summary>
    public IReadOnlyList<string> LogLines(int count)
    {
        using (_gate.EnterScope())
        {
            var lines = new Queue<string>();
            foreach (var line in TodaysLines())
            {
                lines.Enqueue(line);
                if (lines.Count > count)
                    lines.Dequeue();
            }
            return [.. lines];
        }
    }

    /// <summary>How many errors today's log holds.</summary>
    public int ErrorsToday()
    {
        using (_gate.EnterScope())
        {
            CountErrors();
            return _errors;
        }
    }

    public void Dispose()
    {
        using (_gate.EnterScope())
        {
            _writer?.Dispose();
            _writer = null;
        }
    }

    private DateOnly Today => DateOnly.FromDateTime(_time.GetLocalNow().DateTime);

    private string PathOf(DateOnly day) =>
        Path.Combine(folder, $"selrovel-{day.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)}.log");

    /// <summary>Today's lines as written so far; none when there is no file yet. Called with the gate taken.</summary>
    private IEnumerable<string> TodaysLines()
    {
        _writer?.Flush();
        var path = PathOf(Today);
        if (!File.Exists(path))
            yield break;
        using var reader = new StreamReader(new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete));
        while (reader.ReadLine() is { } line)
            yield return line;
    }

    /// <summary>Counts the errors in today's file when the day has not been counted yet. Called with the gate taken.</summary>
    private void CountErrors()
    {
        if (_errorsDay == Today)
            return;
        _errorsDay = Today;
        _errors = TodaysLines().Count(line =>
            line.Contains("[Error]", StringComparison.Ordinal) || line.Contains("[Critical]", StringComparison.Ordinal));
    }

    private void Write(LogLevel level, string category, string message, Exception? exception)
    {
        var now = _time.GetLocalNow();
        var text = $"{now.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture)} [{level}] {category}: {message}";
        if (exception is not null)
            text += Environment.NewLine + exception;
        using (_gate.EnterScope())
        {
            try
            {
                // A new day starts a new file.
                if (_writer is null || _day != Today)
                {
                    _writer?.Dispose();
                    Directory.CreateDirectory(folder);
                    _day = Today;
                    _writer = new StreamWriter(new FileStream(PathOf(_day), FileMode.Append, FileAccess.Write, FileShare.ReadWrite | FileShare.Delete))
                        { AutoFlush = true };
                }
                CountErrors();
                _writer.WriteLine(text);
                if (level >= LogLevel.Error)
                    _errors++;
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
                // A log that cannot be written is not a reason to stop the program.
                _writer = null;
            }
        }
    }

    private sealed class Writer(FileLog log, string category) : ILogger
    {
        public IDisposable? BeginScope<TState>(TState state) where TState : notnull => null;

        public bool IsEnabled(LogLevel logLevel) => logLevel is not LogLevel.None;

        public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception? exception,
            Func<TState, Exception?, string> formatter)
        {
            if (IsEnabled(logLevel))
                log.Write(logLevel, category, formatter(state, exception), exception);
        }
    }
}

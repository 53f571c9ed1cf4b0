using System.Collections.Concurrent;
using System.Collections.Frozen;
using Microsoft.Data.Sqlite;
using Selrovel.Data;
using Selrovel.Engine;

namespace Selrovel.App;

/// <summary>
/// The scanner's memory, opened once when the program starts and read and written
/// for the rest of its life. Here that memory is a SQLite file rather than a
/// handful of lines on disk, but every access still happens one at a time: a
/// change is put in line and written with the rest, and a read first writes what
/// is waiting, so answering the page can never interrupt writing to the file
/// somewhere else at the same time.
///
/// A counting signal tells the thread there is something waiting, and each time
/// it wakes it writes everything in line, in the order it came in.
/// The handle closes only after the thread is done, when the host has stopped
/// everything that could still be waiting on it.
///
/// When no memory file is open the memory takes nothing and answers nothing,
/// which is how the engine's tests run without one.
/// </summary>
internal sealed class ScannerMemory : IDisposable
{
    /// <summary>
    /// Null when no memory file is open; every public method then returns at once, reads give
    /// default or an empty list, and writes are dropped.
    /// </summary>
    private readonly ChannelStore? store;

    // The thread is built on demand: asking the flag below does not start it,
    // the host does, so the two cannot happen in the wrong order.
    private readonly Lock gate = new();
    private CancellationTokenSource? stopping;
    private Task? worker;

    /// <summary>
    /// Changes run in the order they were queued, and all of them run before any waiting numbers
    /// are written.
    /// </summary>
    private readonly ConcurrentQueue<Action<ChannelStore>> work = new();

    /// <summary>
    /// Only the last value per key is kept, so ten Remember calls for one key before the thread
    /// wakes become a single SetNumber.
    /// </summary>
    private readonly ConcurrentDictionary<string, double> numbers =
        new(StringComparer.Ordinal);

    /// <summary>
    /// Starts at zero and counts one per Remember or Do, so the thread may wake more often than
    /// needed; a wake with nothing waiting writes nothing.
    /// </summary>
    private readonly SemaphoreSlim signal = new(0);

    public ScannerMemory(ChannelStore? store)
    {
        this.store = store;
    }

    /// <summary>
    /// Whether the writing thread has been started, which is how the host's
    /// tests tell running from not: the thread is built on demand, so a
    /// test that only asks about scanning ranges does not grow one.
    /// </summary>
    public bool IsRunning => worker != null;

    /// <summary>
    /// A number remembered under a key, or nothing, which is what a handle with
    /// no file, and a first session, both give back.
    /// </summary>
    public double? GetNumber(string key)
        => Read(store => store.GetNumber(key));

    public string? GetText(string key)
        => Read(store => store.GetSetting(key));

    public IReadOnlyList<ScanRange> GetRanges()
        => Read(store => store.GetRanges()) ?? [];

    public IReadOnlyList<FrequencySpan> GetExclusions()
        => Read(store => store.GetExclusions()) ?? [];

    public IReadOnlyList<ActivityEntry> GetActivity(int limit, DateTimeOffset since,
        DateTimeOffset? before = null, bool talkOnly = false)
        => Read(store => store.GetActivity(limit, since, before, talkOnly)) ?? [];

    public IReadOnlyList<long> GetLocks()
        => Read(store => store.GetLocks()) ?? [];

    public IReadOnlyList<long> GetMutes()
        => Read(store => store.GetMutes()) ?? [];

    public IReadOnlyList<StoredChannel> GetChannels()
        => Read(store => store.GetChannels()) ?? [];

    /// <summary>Keep a number, to be written by the thread the next time it is free.</summary>
    public void Remember(string key, double value)
    {
        if (store == null)
        {
            return;
        }
        // The number is stored before the signal is released, so the wake that follows always
        // finds it.
        numbers[key] = value;
        signal.Release();
    }

    /// <summary>Hand the memory a piece of work for the thread to do.</summary>
    public void Do(Action<ChannelStore> change)
    {
        if (store == null)
        {
            return;
        }
        work.Enqueue(change);
        signal.Release();
    }

    /// <summary>
    /// Write what is waiting, now, on the calling thread. The host calls this once
    /// more after its own thread has stopped, so what arrived in the meantime is
    /// still written before the file closes.
    /// </summary>
    public void Flush()
    {
        if (store == null)
        {
            return;
        }
        // The same lock as Read, so a page read and the thread never touch the store at the same
        // time.
        lock (gate)
        {
            WriteWaiting(store);
        }
    }

    /// <summary>
    /// Run one read of the memory under the same lock that writes it, after anything
    /// already in line, so the page is never shown an answer older than one that
    /// has already been accepted.
    /// </summary>
    private T? Read<T>(Func<ChannelStore, T> read)
    {
        if (store == null)
        {
            return default;
        }
        lock (gate)
        {
            // Queued changes are written before the read, so a read after Do or Remember sees that
            // change.
            WriteWaiting(store);
            return read(store);
        }
    }

    private void WriteWaiting(ChannelStore store)
    {
        while (work.TryDequeue(out var change))
        {
            change(store);
        }
        // A key set again after TryRemove stays in the dictionary and is written on the next pass.
        foreach (var key in numbers.Keys)
        {
            if (numbers.TryRemove(key, out var value))
            {
                store.SetNumber(key, value);
            }
        }
    }

    /// <summary>Start the writing thread, if there is a memory to write.</summary>
    public void StartWorker()
    {
        // Calling this twice starts only one thread, and nothing starts without a store.
        if (store == null || worker != null)
        {
            return;
        }
        stopping = new CancellationTokenSource();
        var token = stopping.Token;
        worker = Task.Run(async () =>
        {
            try
            {
                while (true)
                {
                    // Cancelling the token ends the wait with OperationCanceledException, which
                    // the catch below treats as a normal stop.
                    await signal.WaitAsync(token).ConfigureAwait(false);
                    // A write the database refuses is dropped, so the thread keeps writing what follows.
                    try
                    {
                        Flush();
                    }
                    catch (SqliteException)
                    {
                    }
                }
            }
            catch (OperationCanceledException)
            {
            }
        });
    }

    /// <summary>End the thread and write what is still kept, before the file closes.</summary>
    public async Task StopWorkerAsync()
    {
        // Fields are cleared only after the thread has finished, so IsRunning stays true until it
        // has really stopped.
        if (worker is { } thread && stopping is { } end)
        {
            await end.CancelAsync().ConfigureAwait(false);
            await thread.ConfigureAwait(false);
            end.Dispose();
            worker = null;
            stopping = null;
        }
        // Runs even when no thread was ever started, so work queued without a worker still reaches
        // the file.
        Flush();
    }

    public void Dispose()
    {
        StopWorkerAsync().GetAwaiter().GetResult();
        // Disposed after the stop, because the thread may still be waiting on it until it is
        // cancelled.
        signal.Dispose();
    }
}

namespace Selrovel.Devices.RtlSdr;

/// <summary>
/// The most recent lines written here, shared between the thread copying a program's output into it and
/// whatever reads it: a kept line is taken into it whole, so a read snapshot is of lines, never of a
/// line something is still part way through writing.
/// </summary>
public sealed class RecentLines(int capacity)
{
    /// <summary>
    /// Capacity must be positive. With 0, the first Add would dequeue from an empty queue.
    /// </summary>
    private readonly int _capacity = capacity > 0 ? capacity : throw new ArgumentOutOfRangeException(nameof(capacity), capacity, "The capacity must be positive.");

    private readonly Queue<string> _lines = new();

    /// <summary>Takes this line in, dropping the oldest where the capacity is full.</summary>
    public void Add(string line)
    {
        lock (_lines)
        {
            // Count never exceeds capacity, so one dequeue is enough. With capacity 3 holding a,
            // b, c, adding d leaves b, c, d.
            if (_lines.Count == _capacity)
            {
                _lines.Dequeue();
            }
            _lines.Enqueue(line);
        }
    }

    /// <summary>
    /// The lines kept, oldest first, each as it was when Add was given it.
    /// </summary>
    public IReadOnlyList<string> Snapshot()
    {
        lock (_lines)
        {
            // The copy is taken under the lock, so later Adds never change a snapshot already
            // returned.
            return [.. _lines];
        }
    }
}

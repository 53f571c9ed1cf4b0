using Selrovel.Engine;

namespace Selrovel.Data;

partial class ChannelStore
{
    /// <summary>Records a lockout; locking the same frequency twice keeps a single entry.</summary>
    public void AddLock(long frequencyHz) =>
        Execute("INSERT OR IGNORE INTO locked_frequency (frequency_hz) VALUES ($f)", ("$f", frequencyHz));

    /// <summary>Forgets a lockout; false when nothing was locked on the frequency.</summary>
    public bool RemoveLock(long frequencyHz) =>
        Execute("DELETE FROM locked_frequency WHERE frequency_hz = $f", ("$f", frequencyHz)) > 0;

    /// <summary>Every locked-out frequency in Hz, ascending.</summary>
    public IReadOnlyList<long> GetLocks() =>
        ReadColumn("SELECT frequency_hz FROM locked_frequency ORDER BY frequency_hz", r => r.GetInt64(0));

    /// <summary>Records a mute; muting the same frequency twice keeps a single entry.</summary>
    public void AddMute(long frequencyHz) =>
        Execute("INSERT OR IGNORE INTO muted_frequency (frequency_hz) VALUES ($f)", ("$f", frequencyHz));

    /// <summary>Forgets a mute; false when nothing was muted on the frequency.</summary>
    public bool RemoveMute(long frequencyHz) =>
        Execute("DELETE FROM muted_frequency WHERE frequency_hz = $f", ("$f", frequencyHz)) > 0;

    /// <summary>Every muted frequency in Hz, ascending.</summary>
    public IReadOnlyList<long> GetMutes() =>
        ReadColumn("SELECT frequency_hz FROM muted_frequency ORDER BY frequency_hz", r => r.GetInt64(0));
}

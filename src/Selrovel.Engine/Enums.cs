namespace Selrovel.Engine;

/// <summary>How a channel is demodulated.</summary>
public enum Modulation
{
    /// <summary>Narrow FM.</summary>
    Nfm,

    /// <summary>AM.</summary>
    Am,

    /// <summary>Broadcast FM.</summary>
    Wfm,

    /// <summary>Upper sideband.</summary>
    Usb,

    /// <summary>Lower sideband.</summary>
    Lsb,

    /// <summary>Morse.</summary>
    Cw
}

/// <summary>
/// What brought one transmission to a close - or, for
/// <see cref="MovedOn"/>, that the chain was retuned onto another channel rather
/// than handed one. Reported with every hearing, so the caller can decide what to
/// do with a new channel - which ones to leave be.
/// </summary>
public enum ReleaseReason
{
    /// <summary>The squelch closed and stayed closed.</summary>
    SignalLost,

    /// <summary>Auto-skip released the hold, to leave the carrier for the next sweep.</summary>
    AutoSkipped,

    /// <summary>The user locked onto this channel - nothing releases it.</summary>
    Locked,

    /// <summary>The engine was stopped.</summary>
    Stopped,

    /// <summary>A carrier known not to be a conversation - one that's been sitting in
    /// the same place and transmitting nothing that can be heard moving, time after
    /// time - released at once. Reported once, where <see cref="AutoSkipped"/> repeats
    /// every pass.</summary>
    SteadyCarrier,

    /// <summary>A carrier that's been heard before and said nothing, or nothing that was
    /// understood, one turn after another - released at once.</summary>
    NothingSaid,

    /// <summary>A carrier whose Morse has been decoded and gave nothing that could be read,
    /// one turn after another - released at once. The like of <see cref="NothingSaid"/>
    /// for Morse.</summary>
    NothingSent,

    /// <summary>The chain was retuned onto another channel.</summary>
    MovedOn
}

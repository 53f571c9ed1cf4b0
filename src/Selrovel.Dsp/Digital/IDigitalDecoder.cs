using System;

namespace Selrovel.Dsp.Digital;

/// <summary>A digital mode the engine can carry.</summary>
public enum DigitalProtocol
{
    /// <summary>Digital Mobile Radio, ETSI TS 102 361.</summary>
    Dmr = 0,

    /// <summary>APCO Project 25.</summary>
    P25 = 1,

    /// <summary>NXDN.</summary>
    Nxdn = 2,

    /// <summary>Digital Private Mobile Radio.</summary>
    Dpmr = 3,

    /// <summary>M17.</summary>
    M17 = 4,

    /// <summary>D-STAR.</summary>
    DStar = 5,

    /// <summary>TETRA.</summary>
    Tetra = 6,
}

/// <summary>Receives voice frames out of the digital layers.</summary>
public interface IVoiceFrameSink
{
    /// <param name="protocol">The voice codec.</param>
    /// <param name="slot">The TDMA slot, 1 or 2; always 1 in single-slot modes.</param>
    /// <param name="bits">The frame as the decoder's docs define its bit order.</param>
    void OnVoiceFrame(DigitalProtocol protocol, int slot, ReadOnlySpan<byte> bits);
}

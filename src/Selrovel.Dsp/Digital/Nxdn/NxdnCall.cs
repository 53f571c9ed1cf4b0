namespace Selrovel.Dsp.Digital.Nxdn;

/// <summary>
/// A transmission as its messages describe it, from when one is first read
/// until it ends.
/// </summary>
/// <remarks>
/// The <see cref="Ran"/> is the one the last good SACCH carried, and
/// <see cref="Group"/> whether the destination is a talkgroup, else an
/// address. <see cref="Cipher"/> and <see cref="KeyId"/> are what the voice
/// call message named, and <see cref="Ended"/> whether a release was read.
/// </remarks>
public readonly record struct NxdnCall(int Ran, bool Group, int Destination, int Source, int Cipher, int KeyId, bool Ended);

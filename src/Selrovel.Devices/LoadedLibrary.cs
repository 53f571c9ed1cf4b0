/*
 * Bundles three strings into one immutable value.
 */
namespace Selrovel.Devices;

/// <summary>
/// Two instances are equal when Name, Path and Version all match.
/// </summary>
public sealed record LoadedLibrary(string Name, string Path, string Version);

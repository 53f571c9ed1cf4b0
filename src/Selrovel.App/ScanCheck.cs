/*
 * Immutable record pairing a string Id with an integer Frames count, compared by value.
 */
namespace Selrovel.App;

public sealed record ScanCheck(string Id, int Frames);

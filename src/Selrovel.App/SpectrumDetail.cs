/*
 * Immutable record holding an Id, a double BinHz and an integer Points count, compared by value.
 */
namespace Selrovel.App;

public sealed record SpectrumDetail(string Id, double BinHz, int Points);

using System;
using System.Collections.Generic;
using System.Linq;

namespace Selrovel.Ui.State;

/// <summary>
/// A region as the UI lists it: its id and its sources. Two regions are equal when
/// their ids match and their sources match item by item.
/// </summary>
public sealed record RegionView(string Id, IReadOnlyList<string> Sources)
{
    /// <summary>
    /// Sources is compared by content, so rebuilt lists with the same items still match.
    /// </summary>
    public bool Equals(RegionView other) =>
        other is not null && Id == other.Id && Sources.SequenceEqual(other.Sources);

    /// <summary>
    /// Only Id is hashed, which every pair of equal regions shares.
    /// </summary>
    public override int GetHashCode() => Id.GetHashCode(StringComparison.Ordinal);
}

/// <summary>
/// A transcription model as the settings card sees it: its id, its size, and whether it
/// is already on this machine.
/// </summary>
public sealed record TranscriptionModelView(string Id, long Bytes, bool IsDownloaded);

/// <summary>
/// The transcription part of the settings dialog, already reduced to what it draws: which
/// models exist, which one the machine is set to, how far along a download is, what went
/// wrong, and how many it has left out.
/// </summary>
public sealed record TranscriptionView(
    bool IsOn,
    string ModelId,
    string Language,
    IReadOnlyList<TranscriptionModelView> Models,
    string DownloadingId = null,
    double Progress = 0,
    string Problem = null,
    int LeftOut = 0)
{
    /// <summary>
    /// Models is compared item by item because the list's own equality is by reference.
    /// TranscriptionModelView is a record, so each item compares by value. Progress.Equals, unlike
    /// ==, treats NaN as equal to NaN.
    /// </summary>
    public bool Equals(TranscriptionView other) =>
        other is not null
        && IsOn == other.IsOn
        && ModelId == other.ModelId
        && Language == other.Language
        && Models.SequenceEqual(other.Models)
        && DownloadingId == other.DownloadingId
        && Progress.Equals(other.Progress)
        && Problem == other.Problem
        && LeftOut == other.LeftOut;

    /// <summary>
    /// Models stays out of the hash because a list hashes by reference, which would split equal
    /// views.
    /// </summary>
    public override int GetHashCode() =>
        HashCode.Combine(IsOn, ModelId, Language, DownloadingId, Progress, Problem, LeftOut);

    /// <summary>True when the chosen model is already on this machine.</summary>
    public bool IsModelReady =>
        Models.Any(model => model.Id == ModelId && model.IsDownloaded);
}

/// <summary>
/// A day of the recording history, counted: which day, and how many recordings that day holds.
/// </summary>
public sealed record RecordingDayView(string Day, int Count);

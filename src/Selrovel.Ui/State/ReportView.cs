namespace Selrovel.Ui.State;

/// <summary>
/// What the report panel shows — the same shape for all three report surfaces, the way the sidecar
/// serves them. Null on the model means the panel is dismissed.
/// </summary>
public sealed record ReportView(
    ProblemReportKind Kind,
    string Id,
    string Path,
    string Text,
    ReportStatus Status,
    bool CanSend)
{
    /// <summary>
    /// What the user was told went wrong — the one sentence, off the assessment (the display) or the
    /// decision (a receiver-switch turned down). <c>null</c> when nothing stood out to name, or when old
    /// server or a listing kind doesn't carry it.
    /// </summary>
    public string? Problem { get; init; }

    /// <summary>What the server said when it refused — the <c>detail</c> field — or <c>null</c>.</summary>
    public string? ServerSaid { get; init; }

    /// <summary>The id the server stored it under, once sent.</summary>
    public string? SentId { get; init; }

    /// <summary>The receiver a mispairing report is about — <c>null</c> everywhere else.</summary>
    public int? ReceiverIndex { get; init; }
}

namespace TerminalTags.Services.Updates;

/// <summary>
/// The outcome of an interactive update check: its status, the text shown to the user, the
/// version it concerns (when known) and, for a failure, the stage that failed.
/// </summary>
public sealed record UpdateCheckResult(
    UpdateCheckStatus Status,
    string Message,
    string? Version = null,
    UpdateFailureStage? FailureStage = null);

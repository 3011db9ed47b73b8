namespace TerminalTags.Services.Updates;

/// <summary>The step of an update check that failed.</summary>
public enum UpdateFailureStage
{
    Lookup,
    PendingState,
    Download,
    Apply,
}

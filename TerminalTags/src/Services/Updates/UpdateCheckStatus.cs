namespace TerminalTags.Services.Updates;

/// <summary>
/// NotInstalled is the first value, so a default UpdateCheckStatus reads as NotInstalled.
/// </summary>
public enum UpdateCheckStatus
{
    NotInstalled,
    UpToDate,
    AlreadyPending,
    UpdateStaged,
    Failed,
}

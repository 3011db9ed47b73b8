namespace TerminalTags.Diagnostics;

/// <summary>App-side figures sent in a diagnostic report's <c>extra</c> block.</summary>
public sealed record DiagnosticAppStats(
    int TagCount,
    int AttachedTagCount,
    bool X11Available,
    bool BackendActive,
    string SessionType);

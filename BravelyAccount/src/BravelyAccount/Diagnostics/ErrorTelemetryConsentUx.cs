namespace BravelyAccount.Diagnostics;

/// <summary>
/// Copy for the dismiss-to-disable note. Which surface hosts it
/// is the consumer's UI decision; the copy is fixed here so apps don't drift.
/// </summary>
public static class ErrorTelemetryConsentUx
{
    public const string NoteTitle = "Before you turn this off";
    public const string KeepLabel = "Keep sending reports";
    public const string EuOptInEnableLabel = "Enable";
    public const string EuOptInNotNowLabel = "Not now";
    public const string TurnOffLabel = "Turn off anyway";

    /// <summary>
    /// In this raw string literal the closing quotes' indentation is stripped, so the body is one
    /// line with no leading spaces.
    /// </summary>
    public static string NoteBody(string appName) => $"""
        These reports are fully anonymous and help us make {appName} better for everyone — at no cost to you.
        """;

    /// <summary>
    /// appName is inserted verbatim in both title and body.
    /// </summary>
    public static string EuOptInTitle(string appName) => $"Help improve {appName} with anonymous error reports?";

    public static string EuOptInBody(string appName) =>
        $"We never collect personal information, {appName} contents, or your identity — " +
        $"only error types, app version, and OS version. You can turn this off at any time in Settings.";
}

using System.Text.Json.Serialization;

namespace BravelyAccount.Diagnostics;

/// <summary>One upload of the error firehose: error types only, with app and OS version - no messages.</summary>
internal sealed record ErrorBatch(
    [property: JsonPropertyName("install_id")] string InstallId,
    [property: JsonPropertyName("app_version")] string? AppVersion,
    [property: JsonPropertyName("os_version")] string OsVersion,
    [property: JsonPropertyName("errors")] IReadOnlyList<ErrorBatchEntry> Errors);

internal sealed record ErrorBatchEntry(
    [property: JsonPropertyName("ts")] string Ts,
    [property: JsonPropertyName("level")] string Level,
    [property: JsonPropertyName("category")] string Category,
    [property: JsonPropertyName("exception_type")] string ExceptionType);

/*
 * JSON shapes for install tokens. A summary carries usage counts and dates but no code. A created
 * token carries the code and its expiry.
 */
using System.Text.Json.Serialization;

namespace BravelyAccount;

public sealed record BravelyInstallTokenSummary
{
    [JsonPropertyName("id")]
    public required string Id { get; init; }

    [JsonPropertyName("label")]
    public string? Label { get; init; }

    [JsonPropertyName("created_at")]
    public DateTimeOffset? CreatedAt { get; init; }

    [JsonPropertyName("expires_at")]
    public DateTimeOffset? ExpiresAt { get; init; }

    [JsonPropertyName("uses")]
    public int Uses { get; init; }

    /// <summary>
    /// Null when the answer sets no use limit.
    /// </summary>
    [JsonPropertyName("max_uses")]
    public int? MaxUses { get; init; }
}

/// <summary>A new install token; Code is shown once and never listed again.</summary>
public sealed record BravelyCreatedInstallToken(string Code, DateTimeOffset ExpiresAt);

/*
 * Shapes the account entitlements answer for System.Text.Json, with one record per account holding
 * the active keys and a list per app. A missing list reads as an empty array rather than null. A
 * missing account id, app slug or lookup key fails deserialization.
 */
using System.Text.Json.Serialization;

namespace BravelyAccount;

/// <summary>The account-wide entitlements across every app (GET /api/account/entitlements).</summary>
public sealed record AccountEntitlements
{
    [JsonPropertyName("bravely_account_id")]
    public required string BravelyAccountId { get; init; }

    [JsonPropertyName("active_entitlements")]
    public IReadOnlyList<string> ActiveEntitlements { get; init; } = Array.Empty<string>();

    [JsonPropertyName("apps")]
    public IReadOnlyList<AppEntitlement> Apps { get; init; } = Array.Empty<AppEntitlement>();
}

public sealed record AppEntitlement
{
    [JsonPropertyName("app_slug")]
    public required string AppSlug { get; init; }

    [JsonPropertyName("lookup_key")]
    public required string LookupKey { get; init; }

    /// <summary>
    /// Null when the answer gives no expiry.
    /// </summary>
    [JsonPropertyName("expires_at")]
    public DateTimeOffset? ExpiresAt { get; init; }

    [JsonPropertyName("source")]
    public string? Source { get; init; }
}

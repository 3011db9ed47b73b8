/*
 * Details of one active entitlement: only LookupKey is required and JSON-named, while expiry,
 * renewal, product and store may be null.
 */
using System.Text.Json.Serialization;

namespace BravelyAccount;

public sealed record ActiveEntitlementDetail
{
    [JsonPropertyName("lookup_key")]
    public required string LookupKey { get; init; }

    public DateTimeOffset? ExpiresAt { get; init; }
    public bool ExpiresAtKnown { get; init; }
    public bool? WillRenew { get; init; }
    public string? ProductId { get; init; }
    public string? Store { get; init; }
}

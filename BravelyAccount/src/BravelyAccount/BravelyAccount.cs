/*
 * Account identity record mapped to snake_case JSON; BravelyAccountId and Email must be set on
 * creation, while FetchedAt is optional.
 */
using System;
using System.Text.Json.Serialization;

namespace BravelyAccount;

public sealed record BravelyAccount
{
    [JsonPropertyName("bravely_account_id")]
    public required string BravelyAccountId { get; init; }

    [JsonPropertyName("email")]
    public required string Email { get; init; }

    [JsonPropertyName("fetched_at")]
    public DateTimeOffset FetchedAt { get; init; }
}

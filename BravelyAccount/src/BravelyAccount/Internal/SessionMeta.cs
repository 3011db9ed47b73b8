using System.Text.Json.Serialization;

namespace BravelyAccount.Internal;

/// <summary>Stored beside the session token: when the access token and the whole session end.</summary>
internal sealed record SessionMeta
{
    [JsonPropertyName("expires_at")]
    public DateTimeOffset? ExpiresAt { get; init; }

    [JsonPropertyName("absolute_expires_at")]
    public DateTimeOffset? AbsoluteExpiresAt { get; init; }
}

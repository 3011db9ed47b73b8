/*
 * Onboarding pass state read from snake_case JSON, active only while flagged and unexpired.
 */
using System.Text.Json.Serialization;

namespace BravelyAccount;

public sealed record OnboardingPassState
{
    [JsonPropertyName("active")]
    public bool Active { get; init; }

    [JsonPropertyName("issued_at")]
    public DateTimeOffset? IssuedAt { get; init; }

    [JsonPropertyName("expires_at")]
    public DateTimeOffset ExpiresAt { get; init; }

    /// <summary>
    /// Strict comparison: a pass whose ExpiresAt equals now counts as inactive.
    /// </summary>
    public bool IsActiveAt(DateTimeOffset now) => Active && ExpiresAt > now;
}

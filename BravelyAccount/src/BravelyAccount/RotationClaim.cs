/*
 * Internal JSON record of a rotation claim: token, owner, process id, start value and time; absent
 * strings stay empty, not null.
 */
using System.Text.Json.Serialization;

namespace BravelyAccount;

internal sealed record RotationClaim
{
    [JsonPropertyName("token")]
    public string Token { get; init; } = string.Empty;

    [JsonPropertyName("owner")]
    public string Owner { get; init; } = string.Empty;

    [JsonPropertyName("pid")]
    public int Pid { get; init; }

    [JsonPropertyName("started")]
    public long Started { get; init; }

    [JsonPropertyName("at")]
    public DateTimeOffset At { get; init; }
}

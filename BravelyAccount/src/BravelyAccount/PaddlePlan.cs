using System.Text.Json.Serialization;

namespace BravelyAccount;

/// <summary>The plan a checkout is opened for: a store id the server's catalogue knows.</summary>
public sealed record PaddlePlan
{
    [JsonPropertyName("plan")]
    public required string Plan { get; init; }
}

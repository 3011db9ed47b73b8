using System.Text.Json.Serialization;

namespace BravelyAccount.Diagnostics;

/// <summary>
/// Result of a region lookup: a country code (or <c>null</c>) and whether
/// that country is in the EU region.
/// </summary>
public sealed record GeoResult(
    [property: JsonPropertyName("country")] string? Country,
    [property: JsonPropertyName("eu")] bool Eu);

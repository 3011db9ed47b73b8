/*
 * JSON shapes for consuming a trial claim: the outgoing claim token and the returned status.
 */
using System.Text.Json.Serialization;

namespace BravelyAccount.Internal;

internal sealed record ClaimConsumeRequest(
    [property: JsonPropertyName("claim_token")] string ClaimToken);

/// <summary>
/// The reply pairs the status with a TaldaToId.
/// </summary>
internal sealed record ClaimConsumeWire(
    [property: JsonPropertyName("status")] string Status,
    [property: JsonPropertyName("taldato_id")] string TaldaToId);

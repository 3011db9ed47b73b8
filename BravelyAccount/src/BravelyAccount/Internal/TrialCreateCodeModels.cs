/*
 * JSON records for a trial code creation reply: the success form with code and expiry, and a
 * separate error body.
 */
using System;
using System.Text.Json.Serialization;

namespace BravelyAccount.Internal;

internal sealed record CreateCodeResponse(
    [property: JsonPropertyName("ok")] bool Ok,
    [property: JsonPropertyName("code")] string Code,
    [property: JsonPropertyName("expires_at")] DateTimeOffset ExpiresAt);

/// <summary>
/// Carries the error key and message text.
/// </summary>
internal sealed record ErrorBody(
    [property: JsonPropertyName("error")] string Error,
    [property: JsonPropertyName("message")] string Message);

/*
 * JSON record for a trial grant reply, carrying the success flag, identifiers, entitlement and
 * optional expiry, error and status.
 */
using System;
using System.Text.Json.Serialization;

namespace BravelyAccount.Internal;

/// <summary>
/// ExpiresAt, Error and Status are nullable, so their keys may be absent and read as null.
/// </summary>
internal sealed record TrialGrantWire(
    [property: JsonPropertyName("ok")] bool Ok,
    [property: JsonPropertyName("taldato_id")] string TaldaToId,
    [property: JsonPropertyName("app_slug")] string AppSlug,
    [property: JsonPropertyName("entitlement")] string Entitlement,
    [property: JsonPropertyName("expires_at")] DateTimeOffset? ExpiresAt,
    [property: JsonPropertyName("error")] string? Error,
    [property: JsonPropertyName("status")] string? Status);

/*
 * AuthClient writes and reads these records through its source-generated JSON context, and each
 * JSON field name is fixed by a JsonPropertyName attribute.
 */
using System.Text.Json.Serialization;

namespace BravelyAccount.Internal;

// Request and response bodies of the identity API (AuthClient). Optional fields are left out
// when null.

/// <summary>Session issued by the code exchange and by refresh ("BAS": Bravely app session).</summary>
internal sealed record BasResponse
{
    /// <summary>
    /// Token, BravelyAccountId and Email are required. A reply missing any of them fails to parse,
    /// and AuthClient reports that as malformed_body.
    /// </summary>
    [JsonPropertyName("token")]
    public required string Token { get; init; }

    [JsonPropertyName("refresh_token")]
    public string? RefreshToken { get; init; }

    /// <summary>
    /// ExpiresAt is not required: when the field is absent it keeps DateTimeOffset's default value
    /// instead of failing.
    /// </summary>
    [JsonPropertyName("expires_at")]
    public DateTimeOffset ExpiresAt { get; init; }

    /// <summary>
    /// AbsoluteExpiresAt stays null when the server sends no absolute limit.
    /// </summary>
    [JsonPropertyName("absolute_expires_at")]
    public DateTimeOffset? AbsoluteExpiresAt { get; init; }

    [JsonPropertyName("bravely_account_id")]
    public required string BravelyAccountId { get; init; }

    [JsonPropertyName("email")]
    public required string Email { get; init; }

    /// <summary>
    /// When the field is absent, the list defaults to empty rather than null.
    /// </summary>
    [JsonPropertyName("active_entitlements")]
    public IReadOnlyList<Entitlement> ActiveEntitlements { get; init; } = Array.Empty<Entitlement>();
}

/// <summary>
/// Only InstallId is dropped when null; the other fields are always written, even when they hold
/// empty strings.
/// </summary>
internal sealed record ExchangeRequest(
    [property: JsonPropertyName("code")] string Code,
    [property: JsonPropertyName("code_verifier")] string CodeVerifier,
    [property: JsonPropertyName("redirect_uri")] string RedirectUri,
    [property: JsonPropertyName("client_id")] string ClientId,
    [property: JsonPropertyName("app_slug")] string AppSlug,
    [property: JsonPropertyName("install_id"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? InstallId);

internal sealed record RefreshRequest(
    [property: JsonPropertyName("refresh_token")] string RefreshToken,
    [property: JsonPropertyName("app_slug")] string AppSlug);

/// <summary>
/// Plan is the string taken from PaddlePlan.Plan in CreateCheckoutSessionAsync.
/// </summary>
internal sealed record CheckoutRequest(
    [property: JsonPropertyName("app_slug")] string AppSlug,
    [property: JsonPropertyName("plan")] string Plan);

internal sealed record CheckoutSessionResponse(
    [property: JsonPropertyName("checkout_url")] string CheckoutUrl);

internal sealed record SubscriptionPortalRequest(
    [property: JsonPropertyName("app_slug")] string AppSlug);

internal sealed record SubscriptionPortalResponse(
    [property: JsonPropertyName("url")] string Url);

internal sealed record AppDataTokenRequest(
    [property: JsonPropertyName("app_slug")] string AppSlug);

internal sealed record AppDataTokenResponse(
    [property: JsonPropertyName("token")] string Token);

internal sealed record StartTrialRequest(
    [property: JsonPropertyName("app_slug")] string AppSlug,
    [property: JsonPropertyName("idempotency_key")] string IdempotencyKey,
    [property: JsonPropertyName("platform")] string Platform);

/// <summary>Install-token creation; CreateCodeResponse carries the new code.</summary>
internal sealed record CreateCodeRequest(
    [property: JsonPropertyName("expires_in_minutes"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] int? ExpiresInMinutes,
    [property: JsonPropertyName("max_uses"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] int? MaxUses,
    [property: JsonPropertyName("label"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? Label);

/*
 * Declares the JSON request and response shapes for the trial, onboarding-pass and self-claim
 * endpoints, serialized with System.Text.Json. Each property's wire name is fixed by
 * JsonPropertyName, so renaming a C# member does not change the JSON it reads or writes. Nullable
 * request fields marked WhenWritingNull are left out of the body entirely rather than sent as
 * null. The two response records only map the JSON keys onto nested types that are defined
 * elsewhere.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace BravelyAccount.Internal;

// Offline-trial wire models (`/api/trial/*`). These fields use snake_case
// names on the wire.

internal sealed record StartTrialV2Request(
    [property: JsonPropertyName("app_slug")] string AppSlug,
    [property: JsonPropertyName("kind")] [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? Kind,
    [property: JsonPropertyName("idempotency_key")] string IdempotencyKey,
    [property: JsonPropertyName("platform")] string Platform,
    // Optional fields: omitted when null.
    [property: JsonPropertyName("install_id")] [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? InstallId,
    [property: JsonPropertyName("offer_setup")] [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? OfferSetup = null,
    [property: JsonPropertyName("offer_exp")] [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? OfferExp = null,
    [property: JsonPropertyName("offer_arm")] [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? OfferArm = null);

/// <summary>
/// Unlike the start request, platform is optional here, and there is no kind or install_id. Because
/// every optional field defaults to null, new ExtendTrialRequest("app", "key") serializes to just
/// {"app_slug":"app","idempotency_key":"key"}.
/// </summary>
internal sealed record ExtendTrialRequest(
    [property: JsonPropertyName("app_slug")] string AppSlug,
    [property: JsonPropertyName("idempotency_key")] string IdempotencyKey,
    // Optional, omitted unless caller supplies it.
    [property: JsonPropertyName("platform")] [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? Platform = null,
    [property: JsonPropertyName("offer_setup")] [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? OfferSetup = null,
    [property: JsonPropertyName("offer_exp")] [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? OfferExp = null,
    [property: JsonPropertyName("offer_arm")] [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? OfferArm = null);

/// <summary>Raw, unmerged result of `POST /api/trial/start` / `extend` (v2
/// success body).</summary>
internal sealed record TrialEnvelopeWire(
    [property: JsonPropertyName("trial")] TrialStatus Trial,
    [property: JsonPropertyName("active_entitlements")] IReadOnlyList<string> ActiveEntitlements,
    [property: JsonPropertyName("entitlement")] string? Entitlement,
    [property: JsonPropertyName("error")] string Error,
    [property: JsonPropertyName("status")] string Status);

/// <summary>
/// app_slug and platform carry no ignore condition, so they are serialized even when null; only
/// install_id is dropped when null. InstallId has no default value, so every caller must pass it
/// explicitly, even when passing null.
/// </summary>
internal sealed record OnboardingPassRequest(
    [property: JsonPropertyName("app_slug")] string AppSlug,
    [property: JsonPropertyName("platform")] string Platform,
    [property: JsonPropertyName("install_id")] [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? InstallId);

/// <summary>The onboarding pass response
/// body: `{pass: OnboardingPassState}` directly (no wrapper).</summary>
internal sealed record OnboardingPassWire(
    [property: JsonPropertyName("pass")] OnboardingPassState Pass);

/// <summary>`POST /api/entitlements/self-claim` body. install_id is omitted
/// when null.</summary>
internal sealed record SelfClaimRequest(
    [property: JsonPropertyName("offer_key")] string OfferKey,
    [property: JsonPropertyName("platform")] string Platform,
    [property: JsonPropertyName("install_id")] [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? InstallId);

using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace BravelyAccount;

/// <summary>Current entitlement state for the authenticated account and app slug.</summary>
public sealed record EntitlementSnapshot
{
    /// <summary>
    /// Because the property is required, System.Text.Json rejects a payload without "taldato_id"
    /// instead of leaving it null.
    /// </summary>
    [JsonPropertyName("taldato_id")]
    public required string TaldaToId { get; init; }

    [JsonPropertyName("app_slug")]
    public required string AppSlug { get; init; }

    /// <summary>
    /// If "active_entitlements" is absent, this stays an empty list, not null.
    /// </summary>
    [JsonPropertyName("active_entitlements")]
    public IReadOnlyList<string> ActiveEntitlements { get; init; } = Array.Empty<string>();

    [JsonPropertyName("active")]
    public bool Active { get; init; }

    [JsonPropertyName("override")]
    public EntitlementOverride? Override { get; init; }

    [JsonPropertyName("trial")]
    public TrialStatus? Trial { get; init; }

    [JsonPropertyName("subscription")]
    public SubscriptionStatus? Subscription { get; init; }

    /// <summary>
    /// If "fetched_at" is absent, this keeps the default DateTimeOffset value.
    /// </summary>
    [JsonPropertyName("fetched_at")]
    public DateTimeOffset FetchedAt { get; init; }

    /// <summary>
    /// Null when the payload gives no cache lifetime; zero is kept as a distinct value.
    /// </summary>
    [JsonPropertyName("cache_ttl_seconds")]
    public int? CacheTtlSeconds { get; init; }

    [JsonPropertyName("onboarding_pass")]
    public OnboardingPassState? OnboardingPass { get; init; }

    /// <summary>
    /// Per-key expiry, renewal and store; null when absent or not an array.
    /// </summary>
    [JsonPropertyName("active_entitlement_details")]
    [JsonConverter(typeof(Internal.ActiveEntitlementDetailListConverter))]
    public IReadOnlyList<ActiveEntitlementDetail>? ActiveEntitlementDetails { get; init; }

    /// <summary>
    /// Where the app's entitlement comes from (a store, "trial:no_cc_24h", "onboarding_pass", ...).
    /// </summary>
    [JsonPropertyName("entitlement_source")]
    public string? EntitlementSource { get; init; }
}

/// <summary>Admin override included in an entitlement snapshot.</summary>
public sealed record EntitlementOverride
{
    [JsonPropertyName("active")]
    public bool Active { get; init; }

    [JsonPropertyName("reason")]
    public string? Reason { get; init; }

    [JsonPropertyName("expires_at")]
    public DateTimeOffset? ExpiresAt { get; init; }
}

/// <summary>Trial state included in an entitlement snapshot.</summary>
public sealed record TrialStatus
{
    [JsonPropertyName("active")]
    public bool Active { get; init; }

    [JsonPropertyName("expires_at")]
    public DateTimeOffset? ExpiresAt { get; init; }

    /// <summary>
    /// The trial's wire kind, e.g. "no_cc_24h", "store_intro" or "legacy"; null when unknown.
    /// </summary>
    [JsonPropertyName("kind")]
    public string? Kind { get; init; }

    [JsonIgnore]
    public BravelyTrialKind KindValue =>
        string.Equals(Kind, "no_cc_24h", StringComparison.Ordinal) ? BravelyTrialKind.NoCard24h : BravelyTrialKind.None;

    [JsonPropertyName("started_at")]
    public DateTimeOffset? StartedAt { get; init; }

    [JsonPropertyName("extended_at")]
    public DateTimeOffset? ExtendedAt { get; init; }

    [JsonPropertyName("extension_available")]
    public bool ExtensionAvailable { get; init; }
}

/// <summary>Result of granting the starter trial through TaldaTo.</summary>
public sealed record TrialGrantResult
{
    /// <summary>
    /// The private constructor limits creation to the two factories, so Granted always agrees with
    /// its fields: Entitlement is set only when granted, Status only when not.
    /// </summary>
    private TrialGrantResult()
    {
    }

    public bool Granted { get; private init; }
    public string? Entitlement { get; private init; }
    public DateTimeOffset? ExpiresAt { get; private init; }
    public string? Status { get; private init; }

    public static TrialGrantResult NewlyGranted(string entitlement, DateTimeOffset? expiresAt) => new()
    {
        Granted = true,
        Entitlement = entitlement,
        ExpiresAt = expiresAt,
    };

    public static TrialGrantResult AlreadyGranted(string status, DateTimeOffset? expiresAt) => new()
    {
        Granted = false,
        Status = status,
        ExpiresAt = expiresAt,
    };
}

/// <summary>Result of consuming a Bravely connect-page claim from a loopback callback.</summary>
public sealed record ClaimConsumeResult
{
    /// <summary>
    /// The private constructor limits creation to the factories: when Bound is true, Status and
    /// TaldaToId are set; when false, only NotBoundReason is.
    /// </summary>
    private ClaimConsumeResult()
    {
    }

    /// <summary>Whether the caller has an active Bravely binding for this app slug.</summary>
    public bool Bound { get; private init; }

    /// <summary>Backend-reported status. Set when bound; null otherwise.</summary>
    public string? Status { get; private init; }

    /// <summary>Taldato id associated with the consume key. Populated when bound.</summary>
    public string? TaldaToId { get; private init; }

    /// <summary>Failure reason when not bound.</summary>
    public string? NotBoundReason { get; private init; }

    /// <summary>
    /// The baId argument is stored as TaldaToId.
    /// </summary>
    public static ClaimConsumeResult BoundResult(string status, string baId) => new()
    {
        Bound = true,
        Status = status,
        TaldaToId = baId,
    };

    public static ClaimConsumeResult NotBound(string reason) => new()
    {
        Bound = false,
        NotBoundReason = reason,
    };
}

/// <summary>Subscription payment status summarized into the shared entitlement snapshot.</summary>
public sealed record SubscriptionStatus
{
    [JsonPropertyName("active")]
    public bool Active { get; init; }

    [JsonPropertyName("platform")]
    public string? Platform { get; init; }

    [JsonPropertyName("expires_at")]
    public DateTimeOffset? ExpiresAt { get; init; }
}

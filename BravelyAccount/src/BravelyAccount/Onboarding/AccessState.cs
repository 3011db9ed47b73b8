/*
 * Turns an entitlements picture into one access state for an app. Derive ranks the inputs in a
 * fixed order (stale cache, bundle, paid purchase, remembered purchase, card-free trial,
 * onboarding pass) and returns the first state that matches. The DeriveFromEntitlementsResponse
 * overloads parse a response into AccessStateInputs and then call Derive. Values come only from
 * the static fields and factories, because the constructor is private.
 */
using System.Text.Json;

namespace BravelyAccount.Onboarding;

public readonly record struct AccessState
{
    public static readonly AccessState Unknown = new(AccessStateKind.Unknown);
    public static readonly AccessState Unentitled = new(AccessStateKind.Unentitled);
    public static readonly AccessState ReconnectRequired = new(AccessStateKind.ReconnectRequired);

    private AccessState(AccessStateKind kind, string? source = null,
        BravelyTrialKind trialKind = BravelyTrialKind.None, DateTimeOffset? expiresAt = null,
        bool extensionAvailable = false)
    {
        Kind = kind;
        Source = source;
        TrialKind = trialKind;
        ExpiresAt = expiresAt;
        ExtensionAvailable = extensionAvailable;
    }

    public AccessStateKind Kind { get; }
    public string? Source { get; }
    public BravelyTrialKind TrialKind { get; }
    public DateTimeOffset? ExpiresAt { get; }
    public bool ExtensionAvailable { get; }

    /// <summary>
    /// Only Entitled, TrialActive and OnboardingPass grant use, and ReconnectRequired and Unknown
    /// are neither usable nor in need of an offer.
    /// </summary>
    public bool IsUsable => Kind is AccessStateKind.Entitled or AccessStateKind.TrialActive
        or AccessStateKind.OnboardingPass;
    public bool NeedsOffer => Kind is AccessStateKind.TrialExpired or AccessStateKind.Unentitled;
    public static AccessState Entitled(string? source = null) => new(AccessStateKind.Entitled, source);
    public static AccessState TrialActive(BravelyTrialKind kind, DateTimeOffset? expiresAt, bool extensionAvailable) => new(AccessStateKind.TrialActive, null, kind, expiresAt, extensionAvailable);
    /// <summary>
    /// Defaults to the card-free kind, the only kind Derive reports as expired, and never carries
    /// an expiry.
    /// </summary>
    public static AccessState TrialExpired(bool extensionAvailable, BravelyTrialKind kind = BravelyTrialKind.NoCard24h) => new(AccessStateKind.TrialExpired, null, kind, null, extensionAvailable);
    public static AccessState OnboardingPass(DateTimeOffset? expiresAt) => new(AccessStateKind.OnboardingPass, null, BravelyTrialKind.None, expiresAt);

    /// <summary>
    /// Unknown and any kind not listed map to "unknown".
    /// </summary>
    public string WireValue => Kind switch
    {
        AccessStateKind.Entitled => "entitled",
        AccessStateKind.TrialActive => "trial_active",
        AccessStateKind.TrialExpired => "trial_expired",
        AccessStateKind.OnboardingPass => "onboarding_pass",
        AccessStateKind.Unentitled => "unentitled",
        AccessStateKind.ReconnectRequired => "reconnect_required",
        _ => "unknown",
    };

    /// <summary>
    /// Never negative: an expiry at now plus 90 minutes gives 90 minutes, and a past or missing
    /// expiry gives zero.
    /// </summary>
    public TimeSpan Remaining(DateTimeOffset now) => ExpiresAt is { } expiry && expiry > now ? expiry - now : TimeSpan.Zero;

    public static AccessState Derive(in AccessStateInputs inputs)
    {
        var now = inputs.Now;
        // A cached answer counts only inside the offline window. One cached 3 days ago under a
        // 1-day window, or with a negative age, gives ReconnectRequired before any entitlement is
        // checked, while one with no age passes.
        if (inputs.ServedFromCache && inputs.CacheAge is { } age && (age < TimeSpan.Zero || age > inputs.OfflineCacheWindow)) return ReconnectRequired;
        if (inputs.HasBundleEntitlement) return Entitled(inputs.EntitlementSource ?? "bundle");
        var trial = inputs.Trial;
        // Only a card-free trial can yield TrialActive or TrialExpired below. A trial is active
        // only when marked Active and expiring after now, and it is expired only if it has an
        // expiry at all.
        var noCardTrial = trial?.KindValue == BravelyTrialKind.NoCard24h;
        var activeTrial = trial is { ExpiresAt: { } trialExpiry } && trialExpiry > now && trial.Active;
        var expiredTrial = noCardTrial && trial!.ExpiresAt is not null && !activeTrial;
        // Only keep a truly expired card-free trial when no current paid proof is available.
        var expiredTrialOutranked = ExpiredTrialIsOutrankedByAPurchase(in inputs);
        // A paid, non-trial app entitlement wins early unless a lapsed card-free trial stands
        // unbeaten. A resolved, cached answer carrying the paid marker still beats an expired
        // trial and gives Entitled here.
        if (inputs.HasAppEntitlement && !inputs.AppEntitlementFromTrial && inputs.HasPaidEntitlementMarker && (!expiredTrial || expiredTrialOutranked))
            return Entitled(inputs.EntitlementSource ?? "app");
        var pass = inputs.OnboardingPass;
        var activePass = pass is { ExpiresAt: { } passExpiry } && passExpiry > now && pass.Active;
        // A pass fold is the one app entitlement that is not a purchase.
        // Only a remembered purchase outlives a closed pass.
        if (!activePass && inputs.HasAppEntitlement && IsPassFold(in inputs)
            && inputs.LastResolvedState is { Kind: AccessStateKind.Entitled })
            return Entitled("remembered_purchase");
        // From here the order is a live card-free trial, then a live pass, then a lapsed trial
        // with no purchase above it, then a plain app entitlement, and finally Unentitled or
        // Unknown.
        if (noCardTrial && activeTrial) return TrialActive(BravelyTrialKind.NoCard24h, trial!.ExpiresAt, trial.ExtensionAvailable);
        if (activePass) return OnboardingPass(inputs.OnboardingPass!.ExpiresAt);
        // A purchase outranks an expired trial.
        if (expiredTrial && !expiredTrialOutranked) return TrialExpired(trial!.ExtensionAvailable);
        // A remaining app entitlement counts as a purchase only if it came neither from a pass nor
        // from a trial.
        if (inputs.HasAppEntitlement && !IsPassFold(in inputs) && !inputs.AppEntitlementFromTrial) return Entitled(inputs.EntitlementSource ?? "app");
        if (expiredTrial) return TrialExpired(trial!.ExtensionAvailable);
        // Unentitled when the inputs say the answer was resolved, otherwise Unknown.
        return inputs.Resolved ? Unentitled : Unknown;
    }

    /// <summary>
    /// The answer must be resolved, and the entitlement must come neither from a pass nor from a
    /// trial. It must also either come from a fresh (not cached) response or carry the paid marker.
    /// </summary>
    private static bool ExpiredTrialIsOutrankedByAPurchase(in AccessStateInputs inputs) =>
        inputs is { HasAppEntitlement: true, ServedFromCache: false }
            or { HasAppEntitlement: true, HasPaidEntitlementMarker: true }
        && !IsPassFold(in inputs) && inputs.Resolved && !inputs.AppEntitlementFromTrial;

    private static bool IsPassFold(in AccessStateInputs inputs) =>
        string.Equals(inputs.EntitlementSource, "onboarding_pass", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Both overloads take the body, as text or as an already parsed JsonElement, through the same
    /// Derive ranking.
    /// </summary>
    public static AccessState DeriveFromEntitlementsResponse(string body, string appSlug, DateTimeOffset now, bool servedFromCache = false, TimeSpan? cacheAge = null, bool sawTrialsMirror = false)
    {
        var inputs = AccessStateInputs.FromEntitlementsResponse(body, appSlug, now, servedFromCache, cacheAge, sawTrialsMirror);
        return Derive(in inputs);
    }
    public static AccessState DeriveFromEntitlementsResponse(JsonElement body, string appSlug, DateTimeOffset now, bool servedFromCache = false, TimeSpan? cacheAge = null, bool sawTrialsMirror = false)
    {
        var inputs = AccessStateInputs.FromEntitlementsResponse(body, appSlug, now, servedFromCache, cacheAge, sawTrialsMirror);
        return Derive(in inputs);
    }
}

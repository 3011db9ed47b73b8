using System.Text.Json;
using BravelyAccount.Internal;

namespace BravelyAccount.Onboarding;

/// <summary>
/// Everything the classifier reads, gathered into one snapshot. The resolver
/// snapshots the <see cref="BravelyAccountManager"/> under its lock, then
/// resolves against this, once per pass, never against a moving target.
///
/// This is the seam that makes the matrix testable without a process,
/// filesystem, clock drift, or network: each truth table row is a literal
/// struct, and the 72h fail-open boundary is a literal
/// <see cref="CacheAge"/> (rule 6).
/// </summary>
public readonly record struct AccessStateInputs
{
    /// <summary>
    /// The most recently cached terminal state. The same inputs can resolve
    /// differently after a trial ends than before one has happened.
    /// </summary>
    public AccessState? LastResolvedState { get; init; }

    /// <summary>
    /// The clock every time-based rule in this pass reads, fixed once so two checks in one
    /// resolution cannot disagree about the current time.
    /// </summary>
    public DateTimeOffset Now { get; init; }

    /// <summary>The bundle entitlement.</summary>
    public bool HasBundleEntitlement { get; init; }

    /// <summary>&lt;app_slug&gt;_pro entitlement, in any source.</summary>
    public bool HasAppEntitlement { get; init; }

    /// <summary>Was the &lt;app_slug&gt;_pro entitlement trial-sourced in the trials mirror?</summary>
    public bool AppEntitlementFromTrial { get; init; }

    /// <summary>
    /// Null when the response carried no trial object or carried an explicit JSON null; the parser
    /// treats both the same.
    /// </summary>
    public TrialStatus? Trial { get; init; }

    /// <summary>
    /// Null under the same rule as Trial: an absent key and an explicit null both leave it unset.
    /// </summary>
    public OnboardingPassState? OnboardingPass { get; init; }

    /// <summary>
    /// The service answered at least once for this app. False means there has
    /// never been an answer, in which case everything else here is a
    /// fabricated default, so the resolver must not trust any of it.
    /// </summary>
    public bool Resolved { get; init; }

    /// <summary>
    /// Resolution is answering from a cache rather than the network. Together
    /// with <see cref="CacheAge"/> this is what, in the desktop, promotes a
    /// service-authored Soft trial into EntitlementLapsed past the 72h window,
    /// and into HardExpired past twice it (AS-8 observation b).
    /// </summary>
    public bool ServedFromCache { get; init; }

    /// <summary>How long ago the answer being used stopped being fresh.</summary>
    public TimeSpan? CacheAge { get; init; }

    /// <summary>
    /// Where the entitlement came from, for support and the verify UI. Not a
    /// decision input: every source is subject to the same expiry check.
    /// </summary>
    public string? EntitlementSource { get; init; }

    /// <summary>
    /// Store Paid or Lifetime on a lookup key for this app, including one
    /// outside the visible window. The final recovery row trusts this over
    /// everything else, because only a purchase is a purchase.
    /// </summary>
    public bool HasPaidEntitlementMarker { get; init; }

    /// <summary>
    /// Create sets this to 72 hours, so every input built from a response starts with the same
    /// offline window unless a caller overrides it with a with-expression.
    /// </summary>
    public TimeSpan OfflineCacheWindow { get; init; }

    /// <summary>The grace window inputs that do not depend on the wire.</summary>
    public static AccessStateInputs Create(DateTimeOffset now) => new()
    {
        Now = now,
        Resolved = true,
        OfflineCacheWindow = TimeSpan.FromHours(72),
    };

    /// <summary>
    /// Derive the decision inputs from a verified service response, applying
    /// the same client-side expiry filter on every path so a lapsed or Free
    /// row never confers (rule 18).
    /// </summary>
    public static AccessStateInputs FromEntitlementsResponse(
        string body,
        string appSlug,
        DateTimeOffset now,
        bool servedFromCache = false,
        TimeSpan? cacheAge = null,
        bool sawTrialsMirror = false)
    {
        // The document is disposed when this method returns, so the element overload must finish
        // all reading from it before handing back its result.
        using var document = JsonDocument.Parse(body);
        return FromEntitlementsResponse(
            document.RootElement, appSlug, now, servedFromCache, cacheAge, sawTrialsMirror);
    }

    /// <summary>
    /// Throws JsonException rather than returning a default when the body is not an object, carries
    /// an "error" key, or lacks an array of keys, so an error response can never resolve as a user
    /// without entitlements.
    /// </summary>
    public static AccessStateInputs FromEntitlementsResponse(
        JsonElement body,
        string appSlug,
        DateTimeOffset now,
        bool servedFromCache = false,
        TimeSpan? cacheAge = null,
        bool sawTrialsMirror = false)
    {
        // A blank slug would later build the lookup key "_pro", which could match the wrong row,
        // so it is rejected before any parsing.
        ArgumentException.ThrowIfNullOrWhiteSpace(appSlug);
        if (body.ValueKind != JsonValueKind.Object ||
            body.TryGetProperty("error", out _) ||
            !body.TryGetProperty("active_entitlements", out var wireEntitlements) ||
            wireEntitlements.ValueKind != JsonValueKind.Array)
            throw new JsonException("Expected an app entitlement response.");

        // A missing or null app_slug is accepted. Only a present slug that differs from ours,
        // compared without case, rejects the response, so "Foo" and "foo" count as the same app.
        if (body.TryGetProperty("app_slug", out var wireAppSlug) &&
            wireAppSlug.ValueKind != JsonValueKind.Null)
        {
            if (wireAppSlug.ValueKind != JsonValueKind.String)
                throw new JsonException("Expected an app slug.");
            if (!string.Equals(wireAppSlug.GetString(), appSlug, StringComparison.OrdinalIgnoreCase))
                throw new JsonException("Entitlement response belongs to another app.");
        }

        // TaldaToId is left empty because this path decides only from the body, and the snapshot
        // exists only to be projected.
        var snapshot = new EntitlementSnapshot
        {
            AppSlug = appSlug,
            TaldaToId = string.Empty,
            ActiveEntitlements = wireEntitlements
                .EnumerateArray()
                .Select(key =>
                {
                    // A single non-string key fails the whole response rather than being skipped,
                    // so a malformed list cannot silently drop an entitlement.
                    if (key.ValueKind != JsonValueKind.String)
                        throw new JsonException("Expected entitlement lookup keys.");
                    return key.GetString()!;
                })
                .ToArray(),
            ActiveEntitlementDetails = ActiveEntitlementDetailListConverter.FromElement(
                body.TryGetProperty("active_entitlement_details", out var details) ? details : default),
            Trial = Read<TrialStatus>(body, "trial"),
            OnboardingPass = Read<OnboardingPassState>(body, "onboarding_pass"),
            Subscription = Read<SubscriptionStatus>(body, "subscription"),
            Override = Read<EntitlementOverride>(body, "override"),
            EntitlementSource = Text(body, "entitlement_source")
        };
        // The projection applies the expiry filter against the same now, so a lapsed or Free row
        // is gone before any lookup below.
        var projection = EntitlementWire.Project(snapshot, now);

        // lastResolvedState is always null here: a fresh response carries no cached terminal
        // state.
        return FromEntitlements(
            entitlements: projection.Entitlements,
            appSlug: appSlug,
            now: now,
            trial: snapshot.Trial,
            pass: snapshot.OnboardingPass,
            hasPaidMarker: projection.HasPaidMarker,
            // Either the projection saw a trial-sourced row in the lapsed
            // mirror, or the caller says an offline cache carried one in (the
            // cache keeps only unexpired rows, so it cannot see its own proof).
            sawTrialsMirror: projection.SawTrialsMirror || sawTrialsMirror,
            resolved: true,
            servedFromCache: servedFromCache,
            cacheAge: cacheAge,
            lastResolvedState: null);
    }

    /// <summary>
    /// An absent key and an explicit JSON null both give null. A value of the wrong shape throws
    /// from the serializer instead.
    /// </summary>
    private static T? Read<T>(JsonElement body, string key) where T : class
    {
        if (!body.TryGetProperty(key, out var value) || value.ValueKind == JsonValueKind.Null)
            return null;
        return JsonSerializer.Deserialize<T>(value);
    }

    /// <summary>
    /// A non-string value, such as a number, gives null rather than throwing, since the source is
    /// informational only.
    /// </summary>
    private static string? Text(JsonElement body, string key)
    {
        if (!body.TryGetProperty(key, out var value) || value.ValueKind != JsonValueKind.String)
            return null;
        return value.GetString();
    }

    internal static AccessStateInputs FromEntitlements(
        IReadOnlyList<Entitlement> entitlements,
        string appSlug,
        DateTimeOffset now,
        TrialStatus? trial,
        OnboardingPassState? pass,
        bool hasPaidMarker,
        bool sawTrialsMirror,
        bool resolved,
        bool servedFromCache,
        TimeSpan? cacheAge,
        AccessState? lastResolvedState)
    {
        // When several rows match, the first active one wins. Matching ignores case, so slug "foo"
        // finds "FOO_PRO".
        Entitlement? appEntitlement = entitlements.FirstOrDefault(e =>
            e.Active &&
            string.Equals(
                e.LookupKey,
                appSlug + "_pro",
                StringComparison.OrdinalIgnoreCase));

        // The bundle key is the same for every app, unlike the per-app key above.
        Entitlement? bundleEntitlement = entitlements.FirstOrDefault(e =>
            e.Active &&
            string.Equals(e.LookupKey, "bravely_premium", StringComparison.OrdinalIgnoreCase));

        // Building on Create keeps Resolved and the 72h window in one place. The with-expression
        // then replaces Resolved with the caller's value.
        return Create(now) with
        {
            LastResolvedState = lastResolvedState,
            HasBundleEntitlement = bundleEntitlement is not null,
            HasAppEntitlement = appEntitlement is not null,
            // The API-observation fallback cannot see the source, so the
            // trials mirror is what marks a trial-issued app entitlement.
            AppEntitlementFromTrial = appEntitlement is not null &&
                                      (BravelyAccountManager.IsTrialSourced(appEntitlement.Store) ||
                                       sawTrialsMirror),
            Trial = trial,
            OnboardingPass = pass,
            Resolved = resolved,
            ServedFromCache = servedFromCache,
            CacheAge = cacheAge,
            EntitlementSource = bundleEntitlement?.Store ?? appEntitlement?.Store,
            HasPaidEntitlementMarker = hasPaidMarker
        };
    }
}

/*
 * Supports identity requests with wire records for revoking and listing install tokens, a
 * projection of an entitlement snapshot, request-class helpers and a per-device memory of store
 * subscriptions. Project reads the snapshot, the last resolved access state and the previous app
 * entitlement. It returns each active key with a chosen store and expiry, plus a paid marker and a
 * trial-mirror flag. IntroEligibilityHistory answers "unknown" for an account until LoadAsync or
 * ObserveAsync has put that account in its in-memory cache. ObserveAsync calls run one at a time
 * behind a single-slot semaphore.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using System.Net.Http.Json;

namespace BravelyAccount.Internal;

/// <summary>
/// Both fields are left out of the JSON when null, so the request carries only what the caller set.
/// </summary>
internal sealed record RevokeInstallTokenRequest(
    [property: JsonPropertyName("id"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? Id,
    [property: JsonPropertyName("all"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] bool? All);

/// <summary>
/// Both fields are nullable, so a response that lacks either one still deserializes.
/// </summary>
internal sealed record RevokeInstallTokenResponse(
    [property: JsonPropertyName("ok")] bool? Ok,
    [property: JsonPropertyName("revoked")] int? Revoked);

internal sealed record InstallTokenListWire(
    [property: JsonPropertyName("tokens")] IReadOnlyList<BravelyInstallTokenSummary> Tokens);

internal sealed record EntitlementWire(
    IReadOnlyList<Entitlement> Entitlements,
    bool HasPaidMarker,
    bool SawTrialsMirror)
{
    /// <summary>
    /// Builds one Entitlement per active key through the local EntitlementProjection. The flags
    /// computed below are shared by every key's store and expiry choice.
    /// </summary>
    internal static EntitlementWire Project(
        EntitlementSnapshot snapshot,
        DateTimeOffset now,
        Onboarding.AccessState? lastResolvedState = null,
        Entitlement? previousApp = null)
    {
        var subscription = snapshot.Subscription;
        var trial = snapshot.Trial;
        var pass = snapshot.OnboardingPass;

        var owned = snapshot.Override?.Active ?? false;
        var paidSubscription = subscription?.Active == true && BravelyAccountManager.IsPaidStore(subscription.Platform);
        var bundleOwned = snapshot.ActiveEntitlements.Contains("bravely_premium", StringComparer.OrdinalIgnoreCase);

        // The onboarding pass is used only when no subscription is active and the pass itself
        // reports active.
        var passFold = subscription?.Active != true && pass is not null && pass.Active;
        // Keeps a purchase that was already granted once the pass has lapsed. For example, a pass
        // expiring at 10:00, checked at 10:05 after an Entitled state with a previous app
        // entitlement, counts as remembered and reuses that entitlement's expiry.
        var rememberPurchase = passFold &&
                               pass!.ExpiresAt <= now &&
                               lastResolvedState?.Kind == Onboarding.AccessStateKind.Entitled &&
                               previousApp is not null;

        // The trial mirror only applies when neither an override nor the
        // bundle already grants access.
        var mirror = !owned && !bundleOwned &&
                     BravelyAccountManager.IsTrialMirror(subscription?.Active, subscription?.Platform, subscription?.ExpiresAt, trial);

        var entitlements = snapshot.ActiveEntitlements
            .Select(EntitlementProjection)
            .ToList();
        // Matches the key built from the app slug and "_pro", ignoring case, so slug "notes"
        // matches "NOTES_PRO". This key only makes the result paid when the entitlement source is
        // paid-sourced.
        var sawAppProKey = snapshot.ActiveEntitlements.Any(key =>
            string.Equals(key, snapshot.AppSlug + "_pro", StringComparison.OrdinalIgnoreCase));
        var hasSdkPaidMarker = paidSubscription
            || owned
            || bundleOwned
            || rememberPurchase
            || (sawAppProKey && BravelyAccountManager.IsPaidSourced(snapshot.EntitlementSource));

        return new EntitlementWire(
            Entitlements: entitlements,
            HasPaidMarker: hasSdkPaidMarker,
            SawTrialsMirror: mirror);

        Entitlement EntitlementProjection(string k)
        {
            var detail = FindDetail(snapshot.ActiveEntitlementDetails, k);
            // The first match wins. A bundle gives the paid store or "bundle". Then come the
            // override, the paid store, the remembered purchase and the entitlement source, where
            // the override, remembered purchase and source apply only to the app's pro key. After
            // those come the 24-hour no-card trial, the onboarding pass, any active subscription
            // platform, and otherwise null.
            var platform = bundleOwned
                ? paidSubscription ? subscription!.Platform : "bundle"
                : owned && k.Equals(snapshot.AppSlug + "_pro", StringComparison.OrdinalIgnoreCase) ? "override"
                : paidSubscription ? subscription!.Platform
                : rememberPurchase && k.Equals(snapshot.AppSlug + "_pro", StringComparison.OrdinalIgnoreCase) ? "remembered_purchase"
                : snapshot.EntitlementSource is { } source && k.Equals(snapshot.AppSlug + "_pro", StringComparison.OrdinalIgnoreCase) ? source
                : trial?.KindValue == BravelyTrialKind.NoCard24h && (mirror || subscription?.Active != true && trial.Active) ? "trial:no_cc_24h"
                : passFold ? "onboarding_pass"
                : subscription?.Active == true ? subscription.Platform
                : null;
            // Follows the same order as the store choice. A bundle without a paid subscription has
            // no expiry, and a pass-based key uses the pass expiry.
            var expiresAt = bundleOwned
                ? paidSubscription ? subscription!.ExpiresAt : null
                : owned && k.Equals(snapshot.AppSlug + "_pro", StringComparison.OrdinalIgnoreCase) ? snapshot.Override?.ExpiresAt
                : rememberPurchase && k.Equals(snapshot.AppSlug + "_pro", StringComparison.OrdinalIgnoreCase) ? previousApp!.ExpiresAt
                : passFold ? pass!.ExpiresAt
                : subscription?.ExpiresAt;
            // Server detail takes priority when present. Its expiry is used whenever
            // ExpiresAtKnown is true, even if that expiry is null. Its store is used only when
            // paid-sourced, and WillRenew is false without detail.
            return new Entitlement
            {
                LookupKey = k,
                ExpiresAt = detail is { ExpiresAtKnown: true } ? detail.ExpiresAt : expiresAt,
                Store = detail?.Store is { } store && BravelyAccountManager.IsPaidSourced(store)
                    ? store
                    : platform,
                WillRenew = detail?.WillRenew ?? false,
            };
        }
    }

    /// <summary>
    /// Returns the first entry whose key matches, ignoring case. It returns null for a null list or
    /// when no entry matches.
    /// </summary>
    private static ActiveEntitlementDetail? FindDetail(IReadOnlyList<ActiveEntitlementDetail>? details, string lookupKey)
    {
        if (details is null) return null;
        foreach (var detail in details)
        {
            if (string.Equals(detail.LookupKey, lookupKey, StringComparison.OrdinalIgnoreCase))
                return detail;
        }
        return null;
    }
}

internal static class IdentityRequestClassExtensions
{
    public static bool IsSteadyState(this IdentityRequestClass requestClass)
        => requestClass == IdentityRequestClass.Steady;

    public static bool SpendsActivationBudget(this IdentityRequestClass requestClass)
        => requestClass == IdentityRequestClass.ActivationPoll;

    public static bool SpendsTelemetryBudget(this IdentityRequestClass requestClass)
        => requestClass == IdentityRequestClass.Telemetry;

    /// <summary>
    /// Telemetry neither counts toward the circuit breaker nor is retried, while every other class
    /// does both.
    /// </summary>
    public static bool AffectsCircuitBreaker(this IdentityRequestClass requestClass)
        => requestClass != IdentityRequestClass.Telemetry;

    public static bool IsRetryable(this IdentityRequestClass requestClass)
        => requestClass != IdentityRequestClass.Telemetry;

    /// <summary>
    /// Steady and any unlisted value both become "steady". Parse maps null or unknown text back to
    /// Steady, so only the five named values round-trip.
    /// </summary>
    public static string ToHeaderValue(this IdentityRequestClass requestClass)
        => requestClass switch
        {
            IdentityRequestClass.Confirmation => "confirmation",
            IdentityRequestClass.ActivationPoll => "activation_poll",
            IdentityRequestClass.AuthRecovery => "auth_recovery",
            IdentityRequestClass.Telemetry => "telemetry",
            _ => "steady",
        };

    public static IdentityRequestClass Parse(string? headerValue)
        => headerValue switch
        {
            "confirmation" => IdentityRequestClass.Confirmation,
            "activation_poll" => IdentityRequestClass.ActivationPoll,
            "auth_recovery" => IdentityRequestClass.AuthRecovery,
            "telemetry" => IdentityRequestClass.Telemetry,
            _ => IdentityRequestClass.Steady,
        };
}

// Device-local memory of accounts that already had a store subscription on
// this device, used to report whether an introductory offer is still open.
internal sealed class IntroEligibilityHistory
{
    private IBravelyStorage _storage;
    private string _appSlug;
    /// <summary>
    /// An entry of true means a store subscription was seen for that account. A missing entry means
    /// nothing is known yet.
    /// </summary>
    private readonly ConcurrentDictionary<string, bool> _observed;
    /// <summary>
    /// Lets only one ObserveAsync call read and write the stored flag at a time.
    /// </summary>
    private readonly SemaphoreSlim _gate;

    public IntroEligibilityHistory(IBravelyStorage storage, string appSlug)
    {
        _storage = storage;
        _appSlug = appSlug;
        _observed = new ConcurrentDictionary<string, bool>(StringComparer.Ordinal);
        _gate = new SemaphoreSlim(1, 1);
    }

    /// <summary>
    /// Does nothing for an empty id or an id that is already cached. Only a stored single byte
    /// equal to 1 adds an entry, so an absent flag leaves the account uncached and Value stays
    /// "unknown".
    /// </summary>
    internal async Task LoadAsync(string? accountId, CancellationToken ct)
    {
        if (string.IsNullOrEmpty(accountId) || _observed.ContainsKey(accountId!)) return;
        try
        {
            var stored = await _storage.GetSecretAsync(Key(accountId!), ct).ConfigureAwait(false);
            if (stored is { Length: 1 } && stored[0] == 1) _observed[accountId!] = true;
        }
        catch (Exception)
        {
            // Corrupt or unreadable storage leaves the memory absent.
        }
    }

    /// <summary>
    /// The storage key is the SHA-256 hex of the app slug and the account id joined by a newline.
    /// This keeps the raw id out of the key and separates the same account across apps.
    /// </summary>
    private string Key(string accountId)
        => "intro_subscription_history.v1." +
           Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(
               Encoding.UTF8.GetBytes(_appSlug + "\n" + accountId)));

    /// <summary>
    /// Checks run in order. No account gives "unknown". A store_intro or legacy trial gives "used".
    /// An uncached account gives "unknown", and a cached true gives "used". For example, a cached
    /// false with a null trial reaches "eligible".
    /// </summary>
    internal string Value(string? accountId, TrialStatus? trial)
    {
        if (string.IsNullOrEmpty(accountId)) return "unknown";

        var kind = trial?.Kind;
        if (kind is "store_intro" or "legacy") return "used";
        if (!_observed.TryGetValue(accountId!, out var observedBefore)) return "unknown";
        if (observedBefore) return "used";

        // Server recorded a trial of a kind that doesn't say whether intro
        // was spent, so keep asking instead of guessing either way.
        if (trial is not null && (trial.Kind is not null ||
                                  trial.Active ||
                                  trial.ExpiresAt.HasValue ||
                                  trial.StartedAt.HasValue ||
                                  trial.ExtendedAt.HasValue))
            return "unknown";

        return "eligible";
    }

    /// <summary>
    /// Loads the stored flag on first sight of an account and caches it. It records a subscription
    /// only once, when one is reported and none was seen before.
    /// </summary>
    internal async Task ObserveAsync(string? accountId, bool storeSubscription, CancellationToken ct)
    {
        if (string.IsNullOrEmpty(accountId)) return;
        var entered = false;
        try
        {
            await _gate.WaitAsync(ct).ConfigureAwait(false);
            entered = true;
            var key = Key(accountId!);
            if (!_observed.TryGetValue(accountId!, out var observed))
            {
                var stored = await _storage.GetSecretAsync(key, ct).ConfigureAwait(false);
                observed = stored is { Length: 1 } && stored[0] == 1;
                _observed[accountId!] = observed;
            }
            // The cache is set before the write, so the memory holds even if persisting fails.
            if (!observed && storeSubscription)
            {
                _observed[accountId!] = true;
                await _storage.SetSecretAsync(key, new byte[] { 1 }, ct).ConfigureAwait(false);
            }
        }
        catch (Exception)
        {
            // On any failure, including cancellation while waiting, a reported subscription is
            // still remembered in memory.
            if (storeSubscription) _observed[accountId!] = true;
        }
        finally
        {
            // WaitAsync can throw before the gate is acquired, so the gate is released only if it
            // was entered.
            if (entered) _gate.Release();
        }
    }
}

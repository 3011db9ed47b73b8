using System.Collections.Generic;
using System.Linq;

namespace Bravely.RevenueCat;

/// <summary>
/// Subscriber's entitlement state. <see cref="OriginalAppUserId"/> is the Bravely account id after
/// a successful <c>logIn</c> (RC normalizes it; for our purposes it equals the value you passed).
/// </summary>
public sealed record CustomerInfo(
    string OriginalAppUserId,
    IReadOnlyDictionary<string, EntitlementInfo> Entitlements,
    DateTimeOffset RequestDate)
{
    /// <summary>True when the entitlement lookup key is present and that entitlement is marked active.</summary>
    public bool HasActiveEntitlement(string lookupKey)
    {
        // A null or empty key returns false before the lookup, so it never reaches TryGetValue.
        if (string.IsNullOrEmpty(lookupKey)) return false;
        // A missing key and a present but inactive entitlement both count as not entitled.
        return Entitlements.TryGetValue(lookupKey, out var ent) && ent.IsActive;
    }

    /// <summary>Entitlements that are marked active.</summary>
    public IEnumerable<EntitlementInfo> ActiveEntitlements =>
        Entitlements.Values.Where(e => e.IsActive);
}

/// <summary>
/// One entitlement on the subscriber. <see cref="ExpiresAt"/> is null for non-expiring
/// (lifetime) entitlements or when RC didn't return one.
/// </summary>
public sealed record EntitlementInfo(
    string LookupKey,
    bool IsActive,
    DateTimeOffset? ExpiresAt,
    string ProductIdentifier);

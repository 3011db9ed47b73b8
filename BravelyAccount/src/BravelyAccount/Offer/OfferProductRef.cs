/*
 * Describes one purchasable store product by kind, plan and grant, with an optional intro and
 * server price, and maps the plan and grant enums to server wire words. Factory methods build the
 * supported combinations, and IsConsistent checks any row against the same rules. The Intro getter
 * hides a non-None intro on one-time products.
 */
namespace BravelyAccount.Offer;

/// <summary>
/// One purchasable product row.
/// </summary>
public sealed record OfferProductRef
{
    /// <summary>
    /// Backing value for Intro; the getter can report null even when this holds a value.
    /// </summary>
    readonly OfferProductIntro? intro;

    public required string StoreId
    {
        get;
        init;
    }

    public string? BasePlan
    {
        get;
        init;
    }

    public string? Offer
    {
        get;
        init;
    }

    public required OfferProductKind Type
    {
        get;
        init;
    }

    public required OfferProductPlan Plan
    {
        get;
        init;
    }

    public required OfferProductGrant Grants
    {
        get;
        init;
    }

    public OfferProductIntro? Intro
    {
        // A one-time product reads back only None or null. For example, Type OneTime with a
        // non-None intro reads null, OneTime with None reads None, and a subscription returns
        // whatever was set.
        get => Type == OfferProductKind.OneTime && intro != OfferProductIntro.None ? null : intro;
        init => intro = value;
    }

    /// <summary>The server's price; null where the server has none.</summary>
    public OfferServerPrice? Price
    {
        get;
        init;
    }

    /// <summary>
    /// Monthly subscription granting AppPro; the intro is stored as given, including null.
    /// </summary>
    public static OfferProductRef Monthly(string storeId, OfferProductIntro? intro = null) => new()
    {
        StoreId = storeId,
        Type = OfferProductKind.Subscription,
        Plan = OfferProductPlan.Monthly,
        Grants = OfferProductGrant.AppPro,
        Intro = intro,
    };

    /// <summary>
    /// Pairs Plan OneTime with AppPro, which is the pairing IsConsistent requires for that plan.
    /// </summary>
    public static OfferProductRef OneTime(string storeId) => new()
    {
        StoreId = storeId,
        Type = OfferProductKind.OneTime,
        Plan = OfferProductPlan.OneTime,
        Grants = OfferProductGrant.AppPro,
        Intro = OfferProductIntro.None,
    };

    /// <summary>
    /// Annual subscription granting Premium; AppAnnual is the same plan granting AppPro.
    /// </summary>
    public static OfferProductRef Annual(string storeId, OfferProductIntro? intro = null) => new()
    {
        StoreId = storeId,
        Type = OfferProductKind.Subscription,
        Plan = OfferProductPlan.Annual,
        Grants = OfferProductGrant.Premium,
        Intro = intro,
    };

    public static OfferProductRef Lifetime(string storeId) => new()
    {
        StoreId = storeId,
        Type = OfferProductKind.OneTime,
        Plan = OfferProductPlan.Lifetime,
        Grants = OfferProductGrant.Premium,
        Intro = OfferProductIntro.None,
    };

    /// <summary>
    /// Same plan as Annual but granting AppPro, and the only subscription factory that can carry a
    /// server price.
    /// </summary>
    public static OfferProductRef AppAnnual(string storeId, OfferProductIntro? intro = null, OfferServerPrice? price = null) => new()
    {
        StoreId = storeId,
        Type = OfferProductKind.Subscription,
        Plan = OfferProductPlan.Annual,
        Grants = OfferProductGrant.AppPro,
        Intro = intro,
        Price = price,
    };

    /// <summary>
    /// Uses Plan OneTime rather than Lifetime because IsConsistent rejects Lifetime with AppPro.
    /// </summary>
    public static OfferProductRef AppLifetime(string storeId, OfferServerPrice? price = null) => new()
    {
        StoreId = storeId,
        Type = OfferProductKind.OneTime,
        Plan = OfferProductPlan.OneTime,
        Grants = OfferProductGrant.AppPro,
        Intro = OfferProductIntro.None,
        Price = price,
    };

    /// <summary>
    /// Annual is the only plan that accepts either grant. For example, Plan Lifetime with Type
    /// OneTime and Grants AppPro fails, an empty StoreId fails before the plan is checked, and an
    /// undefined plan value falls to the default arm and fails.
    /// </summary>
    public bool IsConsistent => !string.IsNullOrEmpty(StoreId) && Plan switch
    {
        OfferProductPlan.Monthly => Type == OfferProductKind.Subscription && Grants == OfferProductGrant.AppPro,
        OfferProductPlan.Annual => Type == OfferProductKind.Subscription,
        OfferProductPlan.Lifetime => Type == OfferProductKind.OneTime && Grants == OfferProductGrant.Premium,
        OfferProductPlan.OneTime => Type == OfferProductKind.OneTime && Grants == OfferProductGrant.AppPro,
        _ => false,
    };
}

/// <summary>
/// The grant mapping falls back to app_pro for any value other than Premium, so even an undefined
/// grant still produces a wire word.
/// </summary>
public static class OfferProductWire
{
    /// <summary>Grants is the server-side contract word; <see cref="OfferProductGrant"/> names it for a human.</summary>
    public static string WireValue(this OfferProductGrant grant) => grant switch
    {
        OfferProductGrant.Premium => "premium",
        _ => "app_pro",
    };

    /// <summary>The catalog's base_plan words; anything not named is "onetime".</summary>
    public static string WireValue(this OfferProductPlan plan) => plan switch
    {
        OfferProductPlan.Monthly => "monthly",
        OfferProductPlan.Annual => "annual",
        OfferProductPlan.Lifetime => "lifetime",
        _ => "onetime",
    };
}

/// <summary>
/// The server's price for a product.
/// </summary>
public sealed record OfferServerPrice(decimal Amount, string Currency, OfferBillingPeriod? Period, OfferServerIntro Intro);

public sealed record OfferServerIntro(OfferIntroKind Kind, decimal Amount, OfferIntroUnit Unit, int Value);

using System;
using System.Collections.Generic;

namespace BravelyAccount.Offer;

/// <summary>
/// The plan → store-id table for the builtin offer cards
/// (<see cref="OfferScreensBuiltin.Products"/>): which plan and grant a store id
/// corresponds to, and which store ids pay their first month.
/// </summary>
public static class DesktopPlans
{
    /// <summary>Pro monthly.</summary>
    public const string Monthly = "monthly";
    /// <summary>The one-time app purchase (Iva Value type only).</summary>
    public const string OneTime = "onetime";
    /// <summary>Premium yearly.</summary>
    public const string PremiumAnnual = "premium_annual";
    /// <summary>Premium lifetime.</summary>
    public const string PremiumLifetime = "premium_lifetime";
    /// <summary>Pro monthly paying the first month now.</summary>
    public const string MonthlyPaid1m = "monthly_paid1m";
    /// <summary>Premium yearly paying the first month now.</summary>
    public const string PremiumAnnualPaid1m = "premium_annual_paid1m";
    /// <summary>The app's annual row.</summary>
    public const string AppAnnual = "app_annual";
    /// <summary>The app's annual row paying the first month now.</summary>
    public const string AppAnnualPaid1m = "app_annual_paid1m";
    /// <summary>The promotional monthly row.</summary>
    public const string Monthly299 = "monthly_299";
    /// <summary>The promotional monthly row paying the first month now.</summary>
    public const string Monthly299Paid1m = "monthly_299_paid1m";

    /// <summary>The row's store id as the paid-first-month plan it buys, or
    /// <see langword="null"/> when it is not a paid first month.</summary>
    public static OfferProductPlan? PaidFirstMonthPlan(string storeId) => storeId switch
    {
        MonthlyPaid1m or Monthly299Paid1m => OfferProductPlan.Monthly,
        PremiumAnnualPaid1m or AppAnnualPaid1m => OfferProductPlan.Annual,
        _ => null,
    };

    /// <summary>The catalog product's bought plan when its wire price is a paid first month
    /// (and it is a subscription row), else the store-id fallback
    /// (<see cref="PaidFirstMonthPlan(string)"/>) when it has no wire price.</summary>
    public static OfferProductPlan? PaidFirstMonthPlan(OfferProductRef? product)
    {
        // A wire price wins over the store-id naming; the name table is only the fallback when no
        // price was sent.
        if (product is null) return null;
        if (product.Price is not { } wire) return PaidFirstMonthPlan(product.StoreId);
        // Only an intro of exactly one paid month counts, and only on subscription rows; e.g. a
        // paid 3-month intro or a one-time row gives null.
        return wire.Intro is { Kind: OfferIntroKind.Paid, Unit: OfferIntroUnit.Month, Value: 1 } &&
            product.Type == OfferProductKind.Subscription
            ? product.Plan
            : null;
    }

    /// <summary>
    /// The four app and promotional rows are missing from this table, so looking them up here finds
    /// no plan or grant.
    /// </summary>
    internal static readonly IReadOnlyDictionary<string, (OfferProductPlan Plan, OfferProductGrant Grant)> Builtin =
        new Dictionary<string, (OfferProductPlan, OfferProductGrant)>(StringComparer.Ordinal)
        {
            // Paid-first-month rows map to the same plan and grant as their base rows, so buying
            // either unlocks the same thing.
            [Monthly] = (OfferProductPlan.Monthly, OfferProductGrant.AppPro),
            [MonthlyPaid1m] = (OfferProductPlan.Monthly, OfferProductGrant.AppPro),
            [OneTime] = (OfferProductPlan.OneTime, OfferProductGrant.AppPro),
            [PremiumAnnual] = (OfferProductPlan.Annual, OfferProductGrant.Premium),
            [PremiumAnnualPaid1m] = (OfferProductPlan.Annual, OfferProductGrant.Premium),
            [PremiumLifetime] = (OfferProductPlan.Lifetime, OfferProductGrant.Premium),
        };
}

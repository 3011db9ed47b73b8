using System;
using System.Collections.Generic;
using System.Linq;

namespace BravelyAccount.Offer;

/// <summary>
/// What a store offer row says, in buildable terms: the localized price, the amount,
/// the currency, the billing cadence and any introductory terms. Money is always
/// formatted through <see cref="OfferPrices.Money"/>.
/// </summary>
public sealed record OfferStoreFacts(
    string LocalizedPrice,
    decimal Price,
    string CurrencyCode,
    OfferBillingPeriod? Period,
    OfferIntroTerms? Intro = null)
{
    /// <summary>
    /// Intro terms for plans sold with a paid first month, priced from the given table or the
    /// default one, for a single month.
    /// </summary>
    public static OfferIntroTerms DesktopPaidFirstMonth(OfferPrices? prices = null)
    {
        var money = prices ?? OfferPrices.Default;

        return new OfferIntroTerms(
            OfferIntroKind.Paid,
            money.PaidIntroDisplay,
            OfferIntroUnit.Month,
            1);
    }

    /// <summary>
    /// Store rows for the desktop. A product's live server quote replaces the
    /// built-in row when it is usable; otherwise the row is synthesized from the
    /// built-in desktop plans. Inconsistent products, and products neither source
    /// can price, are dropped.
    /// </summary>
    public static IReadOnlyDictionary<string, OfferStoreFacts> Desktop(
        IReadOnlyDictionary<string, OfferProductRef> products,
        OfferPrices? prices = null,
        AppValueType? valueType = null)
    {
        var money = prices ?? OfferPrices.Default;
        var facts = new Dictionary<string, OfferStoreFacts>(StringComparer.Ordinal);

        foreach (var (productKey, product) in products)
        {
            // Inconsistent products are skipped before either source is tried, so they never get a
            // row.
            if (!product.IsConsistent)
            {
                continue;
            }

            // A quote that Server rejects falls through to the built-in row instead of dropping
            // the product.
            if (product.Price is { } price
                && Server(product, price) is { } priced)
            {
                facts[productKey] = priced;
                continue;
            }

            if (BuiltinFacts(product, money, valueType) is { } builtin)
            {
                facts[productKey] = builtin;
            }
        }

        return facts;
    }

    /// <summary>
    /// A live quote as a store row. The quote is dropped unless it is in USD, its
    /// cadence matches the product's plan, and a one-time product carries no
    /// introduction.
    /// </summary>
    internal static OfferStoreFacts? Server(
        OfferProductRef product,
        OfferServerPrice price)
    {
        // Only USD quotes are accepted, since every row here is built and formatted in USD.
        if (!string.Equals(price.Currency, "USD", StringComparison.Ordinal))
        {
            return null;
        }

        // Lifetime and one-time plans expect no cadence, so a quote carrying a period for them is
        // rejected.
        var expected = product.Plan switch
        {
            OfferProductPlan.Monthly => OfferBillingPeriod.Month,
            OfferProductPlan.Annual => OfferBillingPeriod.Year,
            _ => (OfferBillingPeriod?)null,
        };

        if (price.Period != expected)
        {
            return null;
        }

        if (product.Type == OfferProductKind.OneTime && price.Intro is not null)
        {
            return null;
        }

        // A free introduction always shows "$0.00", whatever amount the quote carries.
        var intro = price.Intro is { } introduction
            ? new OfferIntroTerms(
                introduction.Kind,
                introduction.Kind == OfferIntroKind.Free ? "$0.00" : OfferPrices.Money(introduction.Amount),
                introduction.Unit,
                introduction.Value)
            : null;

        return new OfferStoreFacts(
            OfferPrices.Money(price.Amount),
            price.Amount,
            "USD",
            expected,
            intro);
    }

    static OfferStoreFacts? BuiltinFacts(
        OfferProductRef product,
        OfferPrices money,
        AppValueType? valueType)
    {
        // The built-in entry must agree with the product on both plan and grants, or the product
        // gets no built-in row.
        if (!DesktopPlans.Builtin.TryGetValue(product.StoreId, out var built)
            || built.Plan != product.Plan
            || built.Grant != product.Grants)
        {
            return null;
        }

        // The one-time store product is withheld when the value type is Rva.
        if (product.StoreId == "onetime" && valueType == AppValueType.Rva)
        {
            return null;
        }

        if (DesktopPlans.PaidFirstMonthPlan(product.StoreId) is { } firstMonthPlan)
        {
            // Any plan other than monthly is priced as annual here, so the row's price is the
            // regular plan price and the paid first month sits only in the intro.
            var firstMonth = firstMonthPlan switch
            {
                OfferProductPlan.Monthly => (Amount: money.MonthlyUsd, Period: OfferBillingPeriod.Month),
                _ => (Amount: money.AnnualUsd, Period: OfferBillingPeriod.Year),
            };

            return new OfferStoreFacts(
                OfferPrices.Money(firstMonth.Amount),
                firstMonth.Amount,
                "USD",
                firstMonth.Period,
                DesktopPaidFirstMonth(money));
        }

        var (capacity, period) = product.Plan switch
        {
            OfferProductPlan.Monthly => (money.MonthlyUsd, OfferBillingPeriod.Month),
            OfferProductPlan.Annual => (money.AnnualUsd, OfferBillingPeriod.Year),
            OfferProductPlan.Lifetime => (money.LifetimeUsd, (OfferBillingPeriod?)null),
            _ => (money.OneTimeUsd, (OfferBillingPeriod?)null),
        };

        // Only subscriptions with no intro or a free-trial intro get the 7-day trial; other intro
        // kinds get none.
        var trial = product.Type == OfferProductKind.Subscription
            && product.Intro is null or OfferProductIntro.Free
            ? DesktopFreeTrial
            : null;

        return new OfferStoreFacts(OfferPrices.Money(capacity), capacity, "USD", period, trial);
    }

    /// <summary>Desktop free trial, 7 days.</summary>
    public static readonly OfferIntroTerms DesktopFreeTrial =
        new(OfferIntroKind.Free, "$0.00", OfferIntroUnit.Day, 7);
}

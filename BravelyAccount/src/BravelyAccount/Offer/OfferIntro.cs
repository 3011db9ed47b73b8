/*
 * Holds the offer price table with its display strings and annual saving percentage, plus presets
 * for which of two intro offers to show.
 */
using System.Globalization;

namespace BravelyAccount.Offer;

public readonly record struct OfferIntroOffers(bool Hook, bool Gso) {

    public static readonly OfferIntroOffers Both = new(Hook: true, Gso: true);
    public static readonly OfferIntroOffers Neither = new(Hook: false, Gso: false);
    public static readonly OfferIntroOffers MonthlyOnly = new(Hook: true, Gso: false);
}
public sealed record OfferPrices(
    decimal MonthlyUsd = 9.99m,
    decimal AnnualUsd = 95.99m,
    decimal LifetimeUsd = 399m,
    decimal OneTimeUsd = 19.99m
) {

    public static readonly OfferPrices Default = new();
    public int SavePercent => ComputeSavePercent(MonthlyUsd, AnnualUsd);
    /// <summary>
    /// Not a positional parameter, so it is set with an object initializer.
    /// </summary>
    public decimal PaidIntroUsd { get; init; } = 0.99m;
    public string PaidIntroDisplay => Money(PaidIntroUsd);
    public decimal MonthlyTwelveMonthsUsd => MonthlyUsd * 12m;
    public static int ComputeSavePercent(decimal monthlyUsd, decimal annualUsd) {
        decimal yearMonthly = monthlyUsd * 12m;
        // Returns 0 when there is no monthly price, which avoids dividing by zero, or when annual
        // costs at least twelve months. With the defaults, 119.88 minus 95.99, divided by 119.88,
        // gives 19.93 percent, rounded to 20.
        if (yearMonthly <= 0m || annualUsd >= yearMonthly) return 0;
        return (int)Math.Round((yearMonthly - annualUsd) / yearMonthly * 100m,
            MidpointRounding.AwayFromZero);
    }
    public string MonthlyDisplay => Money(MonthlyUsd);
    public string AnnualDisplay => Money(AnnualUsd);
    public string LifetimeDisplay => Money(LifetimeUsd);
    public string OneTimeDisplay => Money(OneTimeUsd);
    public static string Money(decimal amount)
        => amount == decimal.Truncate(amount)
            ? "$" + amount.ToString("0", CultureInfo.InvariantCulture)
            : "$" + amount.ToString("0.00", CultureInfo.InvariantCulture);
}

using System;
using System.Collections.Generic;
using System.Linq;

namespace BravelyAccount.Offer;

/// <summary>
/// A subscription's introductory terms as the desktop sees them. The length and the
/// number of periods are never below one.
/// </summary>
public sealed record OfferIntroTerms
{
    public OfferIntroTerms(
        OfferIntroKind kind,
        string localizedPrice,
        OfferIntroUnit unit,
        int value,
        int numberOfPeriods = 1,
        bool payAsYouGo = false)
    {
        Kind = kind;
        LocalizedPrice = localizedPrice;
        Unit = unit;
        // Values below one are raised to one, so a zero or negative length still yields a one-unit
        // intro.
        Value = Math.Max(1, value);
        NumberOfPeriods = Math.Max(1, numberOfPeriods);
        PayAsYouGo = payAsYouGo;
    }

    public OfferIntroKind Kind { get; }
    public string LocalizedPrice { get; }
    public OfferIntroUnit Unit { get; }
    public int Value { get; }
    public int NumberOfPeriods { get; }
    public bool PayAsYouGo { get; }

    /// <summary>
    /// For example, 2 periods of 3 months give 6 units, which Days turns into 180.
    /// </summary>
    internal int TotalUnits => Value * NumberOfPeriods;

    /// <summary>The introduction's length in days; a month counts 30, a year 365.</summary>
    public int Days => Unit switch
    {
        OfferIntroUnit.Day => TotalUnits,
        OfferIntroUnit.Week => TotalUnits * 7,
        OfferIntroUnit.Month => TotalUnits * 30,
        _ => TotalUnits * 365,
    };

    /// <summary>
    /// Only day and week introductions are shown as a count of days.
    /// </summary>
    internal bool ShowsInDays => Unit is OfferIntroUnit.Day or OfferIntroUnit.Week;
}

/// <summary>
/// A resolved card.
/// </summary>
public sealed record ResolvedOfferCard
{
    public required string Id { get; init; }
    public required OfferSlot Slot { get; init; }

    /// <summary>
    /// Store identifier of the product the card sells.
    /// </summary>
    public required string ProductKey { get; init; }
    public required OfferProductRef Product { get; init; }
    public required OfferSlotCopy Copy { get; init; }

    /// <summary>
    /// Whether the intro wording renders for this card.
    /// </summary>
    public required bool IntroApplies { get; init; }

    /// <summary>
    /// What a view tags its journey stages with, in one place.
    /// </summary>
    public IReadOnlyDictionary<string, object> JourneyProperties =>
        new Dictionary<string, object>(StringComparer.Ordinal)
        {
            ["slot"] = Slot.TelemetryValue(),
            ["offer_card"] = Id,
            ["offer_product"] = Product.StoreId,
            ["offer_grant"] = OfferProductWire.WireValue(Product.Grants),
            ["plan"] = OfferProductWire.WireValue(Product.Plan),
        };
}

/// <summary>
/// What the card faces read: every offer, the final slot, and the nudge.
/// </summary>
public sealed record OfferCardSet(
    IReadOnlyList<ResolvedOfferCard> Offers,
    IReadOnlyList<ResolvedOfferCard> Final,
    IReadOnlyList<ResolvedOfferCard> Nudge)
{
    /// <summary>
    /// Keeps card order, so the copies line up index for index with the cards.
    /// </summary>
    public static IReadOnlyList<OfferSlotCopy> Copies(IReadOnlyList<ResolvedOfferCard> cards) =>
        cards.Select(c => c.Copy).ToList();

    /// <summary>
    /// Matches by reference, not record equality, so an equal but separate copy finds no card; the
    /// first match in offers, then final, then nudge wins.
    /// </summary>
    public ResolvedOfferCard? CardFor(OfferSlotCopy copy) =>
        Offers.Concat(Final).Concat(Nudge).FirstOrDefault(c => ReferenceEquals(c.Copy, copy));
}

/*
 * Immutable record of optional text and list values for an offer card, with nested price and bonus
 * settings. Text and list members stay null unless set, while Price and Bonus start as their
 * shared None instances instead.
 */
namespace BravelyAccount.Offer;

public sealed record OfferCardOverrides
{
    public string? Tagline { get; init; }
    public IReadOnlyList<string>? Bullets { get; init; }
    public IReadOnlyList<string>? BulletsTrial { get; init; }
    public string? Cta { get; init; }
    public string? CtaTrial { get; init; }
    public string? Badge { get; init; }
    public string? BadgeTrial { get; init; }
    public string? BonusHeadline { get; init; }
    public string? Nudge { get; init; }
    public string? Title { get; init; }
    public string? Descriptor { get; init; }
    public OfferPriceTemplates Price { get; init; } = OfferPriceTemplates.None;
    public OfferBonusOverrides Bonus { get; init; } = OfferBonusOverrides.None;

    /// <summary>
    /// Shared instance holding every default, used by OfferCardSpec as its Overrides default; its
    /// members are init-only, so variations come from with-expressions that make new copies.
    /// </summary>
    public static readonly OfferCardOverrides None = new();
}

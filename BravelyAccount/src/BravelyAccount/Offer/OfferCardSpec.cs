/*
 * Immutable description of one offer card: identity, product reference, slot, display flags and
 * sections, with overrides defaulting to the shared OfferCardOverrides.None.
 */
namespace BravelyAccount.Offer;

public sealed record OfferCardSpec
{
    public required string Id { get; init; }
    public required string ProductKey { get; init; }
    public required OfferProductRef Product { get; init; }
    public required OfferSlot Slot { get; init; }
    public OfferCardOverrides Overrides { get; init; } = OfferCardOverrides.None;
    public bool Highlighted { get; init; }
    public OfferPriceEmphasis Emphasis { get; init; }
    /// <summary>
    /// Neither required nor initialized, so it stays null unless set at construction.
    /// </summary>
    public IReadOnlyList<OfferCardSection> Sections { get; init; }
    public bool Compact { get; init; }
}

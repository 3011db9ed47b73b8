using System.Text.Json;
using System.Text.Json.Serialization;
namespace BravelyAccount.Offer;
/// <summary>
/// One door / drawer row in the per-profile <c>offers</c> document, identified by its
/// <see cref="Kind"/>.
/// </summary>
public sealed record OfferSetupOffersDoor(string Kind)
{
    /// <summary>
    /// Redeclaring the positional parameter as a nullable init property replaces the generated one,
    /// so Deconstruct returns this value, and an object initializer or `with` can still set it to
    /// null.
    /// </summary>
    public string? Kind { get; init; } = Kind;
    public string? Title { get; init; }
    public string? Tag { get; init; }
    public string? Position { get; init; }
}
/// <summary>
/// One offer card. <see cref="Id"/>, <see cref="Product"/> and <see cref="Slot"/> key the
/// row into the account document; the remaining fields carry the card's texts, price and
/// bonus, and <see cref="Highlighted"/> marks the card to render highlighted.
/// </summary>
public sealed record OfferSetupCard(string Id, string Product, string Slot)
{
    /// <summary>
    /// The three key fields can be null after `with` or initialization, even though the constructor
    /// takes non-nullable strings.
    /// </summary>
    public string? Id { get; init; } = Id;
    public string? Product { get; init; } = Product;
    public string? Slot { get; init; } = Slot;
    public string? Tagline { get; init; }
    /// <summary>
    /// Record equality compares these lists by reference, so two cards with identical bullet
    /// contents are unequal unless they share the same list instance.
    /// </summary>
    public IReadOnlyList<string>? Bullets { get; init; }
    public IReadOnlyList<string>? BulletsTrial { get; init; }
    public string? Cta { get; init; }
    public string? CtaTrial { get; init; }
    public string? Badge { get; init; }
    public string? BadgeTrial { get; init; }
    /// <summary>
    /// Null here means the document left the flag out, which is a separate state from false.
    /// </summary>
    public bool? Highlighted { get; init; }
    public string? PriceEmphasis { get; init; }
    public string? BonusHeadline { get; init; }
    public string? Nudge { get; init; }
    public string? Title { get; init; }
    public string? Descriptor { get; init; }
    public OfferSetupPrice? Price { get; init; }
    public OfferSetupBonus? Bonus { get; init; }
    public IReadOnlyList<string>? Sections { get; init; }
    public bool? Compact { get; init; }
}
/// <summary>
/// One price line: the visible figure plus the billed sublabel beside it. <c>Unit</c> and
/// <c>Sub</c> are <strong>two halves of the same displayed price</strong>, shown together
/// on a single line - <c>Unit</c> the figure on the left, <c>Sub</c> the billed
/// sublabel beside it. They are <b>never</b> two alternative prices.
/// </summary>
public sealed record OfferSetupPriceLine(string Unit, string Sub)
{
    /// <summary>
    /// Unit and Sub are assigned independently, so a line may carry a figure without its sublabel,
    /// or the reverse.
    /// </summary>
    public string? Unit { get; init; } = Unit;
    public string? Sub { get; init; } = Sub;
}
// The price block of an offer card: the displayed price lines, each optional, plus the
// texts shown when a store withheld the figure.
public sealed record OfferSetupPrice
{
    /// <summary>
    /// Each line is null when the document omits it.
    /// </summary>
    public OfferSetupPriceLine? Free { get; init; }
    public OfferSetupPriceLine? FreeBilled { get; init; }
    public OfferSetupPriceLine? Paid { get; init; }
    public OfferSetupPriceLine? PaidBilled { get; init; }
    public OfferSetupPriceLine? Billed { get; init; }
    public OfferSetupPriceLine? Once { get; init; }
    public string? WithheldStore { get; init; }
    public string? WithheldHistory { get; init; }
}
/// <summary>One <c>Bonus.Apps</c> row: the app's slug and its detail label.</summary>
public sealed record OfferSetupBonusApp(string Slug, string Detail)
{
    public string? Slug { get; init; } = Slug;
    public string? Detail { get; init; } = Detail;
}

using System.Collections.Generic;

namespace BravelyAccount.Offer;

/// <summary>Wire tokens and ordering for <see cref="OfferCardSection"/>.</summary>
public static class OfferCardSections
{
    /// <summary>The wire token for the section.</summary>
    /// <returns><c>tagline</c> / <c>price</c> / <c>bullets</c> / <c>extra</c>.</returns>
    public static string WireValue(this OfferCardSection section) => section switch
    {
        OfferCardSection.Tagline => "tagline",
        OfferCardSection.Price => "price",
        OfferCardSection.Bullets => "bullets",
        _ => "extra",
    };

    /// <summary>
    /// Unlike WireValue, unknown tokens return null instead of "extra", so callers can drop
    /// sections they don't know.
    /// </summary>
    internal static OfferCardSection? FromWire(string value) => value switch
    {
        "tagline" => OfferCardSection.Tagline,
        "price" => OfferCardSection.Price,
        "bullets" => OfferCardSection.Bullets,
        "extra" => OfferCardSection.Extra,
        _ => null,
    };

    /// <summary>The order the builtin template lays the sections out in.</summary>
    public static readonly IReadOnlyList<OfferCardSection> BuiltinOrder =
    [
        OfferCardSection.Tagline,
        OfferCardSection.Price,
        OfferCardSection.Bullets,
        OfferCardSection.Extra,
    ];
}

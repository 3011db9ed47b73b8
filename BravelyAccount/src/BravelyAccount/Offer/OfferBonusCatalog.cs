/*
 * Holds a fixed, ordered list of bonus apps and answers slug lookups over it, either as a whole
 * set or one app at a time.
 */
namespace BravelyAccount.Offer;

using System.Collections.Generic;
using System.Linq;

/// <summary>
/// The client-side list of bonus apps, keyed by slug.
/// </summary>
public static class OfferBonusCatalog
{
    public static readonly IReadOnlyList<BonusApp> Apps =
    [
        new("Scry", "scry", "Remote desktop"),
        new("PrintScreen.ly", "printscreenly", "Screenshots & recording"),
        new("ASAPDF", "asapdf", "PDF edit, sign, share"),
        new("Diskaroo", "diskaroo", "Disk-space visualizer"),
        new("SayCopyPaste", "saycopypaste", ""),
        new("Todoing.ly", "todoingly", ""),
        new("Terminal Tags", "terminaltags", ""),
        new("Sticki.ly", "stickily", ""),
        new("Markd.ly", "markdly", ""),
    ];

    /// <summary>
    /// Builds a new set on every read, so a caller testing many slugs should keep one copy;
    /// matching is ordinal and case-sensitive.
    /// </summary>
    public static IReadOnlySet<string> Slugs =>
        Apps.Select(a => a.Slug).ToHashSet(StringComparer.Ordinal);

    /// <summary>
    /// Scans the list in order with case-sensitive equality and returns null for an unknown slug.
    /// </summary>
    public static BonusApp? App(string slug) => Apps.FirstOrDefault(a => a.Slug == slug);
}

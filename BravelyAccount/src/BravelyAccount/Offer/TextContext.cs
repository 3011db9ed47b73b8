using System.Globalization;
using System.Text.RegularExpressions;

namespace BravelyAccount.Offer;

readonly record struct TextContext(string AppName, int TrialHours, int ExtensionHours)
{
    /// <summary>
    /// Fills only the "{app}" token; every other token stays as it is.
    /// </summary>
    public string FillApp(string text) => text.Replace("{app}", AppName, StringComparison.Ordinal);

    /// <summary>
    /// The bonus count is the fixed text "8" and does not follow the size of the catalog list.
    /// </summary>
    string Fill(string text) => text
        .Replace("{app}", AppName, StringComparison.Ordinal)
        .Replace("{trial_hours}", TrialHours.ToString(CultureInfo.InvariantCulture), StringComparison.Ordinal)
        .Replace("{extension_hours}", ExtensionHours.ToString(CultureInfo.InvariantCulture), StringComparison.Ordinal)
        .Replace("{other_apps}", "8", StringComparison.Ordinal);

    /// <summary>
    /// A text that fails the length, token or wording rules gives null instead of a partly filled
    /// string.
    /// </summary>
    public string? Screen(string? text, int limit) =>
        text is not null && OfferTextPolicy.IsAllowed(text, limit, OfferTextPolicy.ScreenTokens, null) ? Fill(text) : null;

    /// <summary>
    /// Checked against the page tokens and the claim phrases, then filled by the same rules as a
    /// screen text.
    /// </summary>
    public string? CardScreen(string? text, int limit) =>
        text is not null &&
        OfferTextPolicy.IsAllowed(text, limit, OfferTextPolicy.PageTokens, OfferTextPolicy.PhrasesClaim)
            ? Fill(text)
            : null;

    /// <summary>
    /// A null claim pattern is passed straight to the policy check, which decides what it means.
    /// </summary>
    public string? Card(string? text, int limit, Regex? claim) =>
        text is not null && OfferTextPolicy.IsAllowed(text, limit, OfferTextPolicy.CardTokens, claim) ? Fill(text) : null;

    /// <summary>
    /// A card badge: null stays null, empty stays empty, anything else is checked as a 24-char card text.
    /// </summary>
    public string? Badge(string? text, Regex? claim) =>
        text is null ? null :
        text.Length == 0 ? "" :
        Card(text, 24, claim);

    /// <summary>
    /// A tag:/title: override, which REPLACES a built-in under the same id: null keeps the built-in, empty is
    /// no badge, invalid keeps the built-in, and "{app}" fills the local name too.
    /// </summary>
    public string? Tag(string? text, string builtin) =>
        text is null ? builtin :
        text.Length == 0 ? null :
        Screen(text, 24) ?? builtin;

    /// <summary>
    /// The compare card's bullets (at most six, 120 chars each); a list that breaks a rule drops whole.
    /// </summary>
    public IReadOnlyList<string>? Bullets(IReadOnlyList<string>? list, Regex? claim)
    {
        // A null list or more than six bullets drops the whole list instead of cutting it short.
        if (list is null || list.Count > 6)
        {
            return null;
        }
        var filled = new List<string>(list.Count);
        foreach (var item in list)
        {
            // One bad bullet drops the whole list, so the card never shows only some of its
            // bullets.
            var value = Card(item, 120, claim);
            if (value is null)
            {
                return null;
            }
            filled.Add(value);
        }
        return filled;
    }
}

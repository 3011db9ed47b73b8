using System.Text.Json;
using System.Text.Json.Serialization;

namespace BravelyAccount.Offer;

// ─── Offer.yaml `chrome:` — the always-on strip + account-menu labels ────────
// {email} is substituted in SignedInAs ("Signed in as {email}").
public sealed record OfferChromeLabels(
    string Back,
    string Close,
    string SignedInAs,
    string UseAnotherAccount,
    string SyncPurchases,
    string Terms,
    string Privacy,
    string SignOut,
    string Quit,
    string Diagnostic,
    string DiagnosticSending)
{
    public static readonly OfferChromeLabels Builtin = new(
        "← Back", "Close", "Signed in as {email}", "Use a different account", "Sync purchases",
        "Terms", "Privacy", "Sign out", "Quit", "Send Diagnostic Report", "Sending…");
    /// <summary>
    /// Ordinal replace swaps every {email}, not just the first, so this can differ from prefix +
    /// email + suffix if the placeholder appears twice.
    /// </summary>
    public string SignedIn(string email) => SignedInAs.Replace("{email}", email, StringComparison.Ordinal);
    /// <summary>
    /// Text before the first {email} placeholder; when SignedInAs has no placeholder the whole
    /// label is the prefix, so a caller can show prefix + email + suffix without a duplicate.
    /// </summary>
    public string SignedInPrefix  { get { int i = SignedInAs.IndexOf("{email}", StringComparison.Ordinal); return i >= 0 ? SignedInAs[..i] : SignedInAs; } }
    /// <summary>
    /// Text after the first {email}; empty when there is no placeholder. For "Signed in as {email}"
    /// the prefix is "Signed in as " and the suffix is "".
    /// </summary>
    public string SignedInSuffix  { get { int i = SignedInAs.IndexOf("{email}", StringComparison.Ordinal); return i >= 0 ? SignedInAs[(i + "{email}".Length)..] : string.Empty; } }
}

// ─── Offer.yaml `pricing.templates:` — how the status card words a price ──────
// Absent line ⇒ binary default. None present ⇒ the status card keeps its legacy words.
public sealed record OfferPriceTemplates
{
    // What goes under the title (Unit) and under the subscribe header (Sub).
    public sealed record Line(string? Unit = null, string? Sub = null)
    {
        /// <summary>
        /// Both fields null, meaning the line is absent and the binary default applies.
        /// </summary>
        public static readonly Line None = new();
    }
    /// <summary>
    /// Every line set to Line.None, so no templates are present and the status card keeps its
    /// legacy words.
    /// </summary>
    public static readonly OfferPriceTemplates None = new();

    public Line Free { get; init; } = Line.None;     // no valid entitlement
    public Line FreeBilled { get; init; } = Line.None;     // ↑ visitors with billing history
    public Line Paid { get; init; } = Line.None;     // granted entitlement
    public Line PaidBilled { get; init; } = Line.None;     // ↑ same treatment
    public Line Billed { get; init; } = Line.None;     // any rejected purchase on the current account
    public Line Once { get; init; } = Line.None;     // subscribe header when no sub is declared
    public string? WithheldStore { get; init; }     // under the subscribe header when a store phase is withheld
    public string? WithheldHistory { get; init; }     // ↑ when the visitor has billing history
}

// ─── Offer.yaml `bonus:` — the overrides layer ─────────────────────────────────
// Absence = defer, value = override.
// None = the overrides layer absent ⇒ the Content's built-ins win.
public sealed record OfferBonusOverrides
{
    /// <summary>
    /// Every property null, so each bonus field defers to the Content's built-ins.
    /// </summary>
    public static readonly OfferBonusOverrides None = new();

    public OfferBonusShow? Show { get; init; }      // `bonus.show:`
    public OfferBonusStyle? Style { get; init; }      // `bonus.style:`
    public string? Tag { get; init; }      // `bonus.tag:`
    public string? Emphasis { get; init; }      // `bonus.emphasis:`
    /// <summary>
    /// Null defers to the built-ins; an empty list is a value, so it overrides them.
    /// </summary>
    public IReadOnlyList<BonusApp>? Apps { get; init; }      // `bonus.apps:`
    public string? More { get; init; }      // `bonus.more:`
    public string? Value { get; init; }      // `bonus.value:`
    public int? ValueAmount { get; init; }      // `bonus.value_amount:`
    public string? Footer { get; init; }     // `bonus.footer:`
}

using System.Collections.Generic;

namespace BravelyAccount.Offer;

// -----------------------------------------------------------------------------
// Response model for colony_offers.offer-setup -- the adaptive offer credential
// issued after non-financial activation. This is the credential that drives the
// four Apple Wallet moments: bonus wrap (step 1 pass appears and dims), discovery
// card wrap (step 2), final clean-sheet pass with all cards active (step 3), and
// the push nudges that bring the user back (step 4). None of these sections
// render in the challenge credential -- they are exclusively for the Phase 2 pass.
//
// Every field defaults to null/empty: the deserializer leaves JSON-absent
// properties at .NET defaults.
// -----------------------------------------------------------------------------

/// <summary>
/// Provenance wrap -- how the offer was earned. <c>SetupBonus.Show</c> is
/// <c>"true"</c> or <c>"false"</c>; when <c>"false"</c> the bonus wrap is omitted
/// on screen but the bonus pass is still issued to Wallet (appearing already
/// dimmed). <c>SetupBonus.Style</c> is validated against {earned, achievement}:
/// the offers-setup moment is deterministic, so <c>"earned"</c> is the only value
/// that fires. <c>SetupBonus.Emphasis</c> picks the wrap container's CSS class.
/// </summary>
public sealed record OfferSetupBonus {
    /// <summary>
    /// Every field is nullable with no initializer, so any property missing from the incoming JSON
    /// stays null and the template substitutes its own default.
    /// </summary>
    private readonly string? _show;
    /// <summary>
    /// Stored as received; values outside {earned, achievement} are not rejected on this record.
    /// </summary>
    private readonly string? _style;
    private readonly string? _tag;
    /// <summary>
    /// Stored as received; any value is kept here and is not coerced to "normal" on this record.
    /// </summary>
    private readonly string? _emphasis;
    /// <summary>
    /// Holds whatever list the caller supplies, so the cap of three tiles is not enforced on this
    /// record.
    /// </summary>
    private readonly IReadOnlyList<OfferSetupBonusApp>? _apps;
    private readonly string? _more;
    private readonly string? _value;
    /// <summary>
    /// Kept apart from Value: Value is display copy such as "Worth $200", while this carries the
    /// bare number; the two are not checked against each other here.
    /// </summary>
    private readonly int? _valueAmount;
    private readonly string? _footer;

    /// <summary>Maybe: &quot;true&quot; (default) or &quot;false&quot;.</summary>
    public string? Show { get => _show; init => _show = value; }
    /// <summary>Maybe: allowed valid values are {earned, achievement}.</summary>
    public string? Style { get => _style; init => _style = value; }
    /// <summary>Maybe: short uppercase label, e.g. "Earned". Falls back to "Your bonus".</summary>
    public string? Tag { get => _tag; init => _tag = value; }
    /// <summary>Maybe: bonus-kind-keyed CSS rule (normal | urgent | celebration); unknown values coerce to "normal".</summary>
    public string? Emphasis { get => _emphasis; init => _emphasis = value; }
    /// <summary>Maybe: up to 3 bonus app tiles.</summary>
    public IReadOnlyList<OfferSetupBonusApp>? Apps { get => _apps; init => _apps = value; }
    /// <summary>Maybe: "And more elite apps you can unlock →". Empty clause hides the row.</summary>
    public string? More { get => _more; init => _more = value; }
    /// <summary>Maybe: the banked-value headline, e.g. "Worth $200". Absent drops the line.</summary>
    public string? Value { get => _value; init => _value = value; }
    /// <summary>Maybe: structured bank total for the named check; software-asset banking reads this.</summary>
    public int? ValueAmount { get => _valueAmount; init => _valueAmount = value; }
    /// <summary>Maybe: "Bravely auto-activated the X · Banked as a Y asset". Absent hides the line.</summary>
    public string? Footer { get => _footer; init => _footer = value; }
}

/// <summary>
/// The discovery REVEAL -- the 8-card offers wrap fired on the first front door
/// open after activation. Mirrors the challenge credential's wrap/banner contract
/// (headline, subhead, cards, layout mode). LayoutMode is validated against the
/// shared Badges.Match.LayoutMode vocabulary {list, grid, auto}; the native
/// template resolves <c>auto</c> to grid (4-up) at runtime because the iOS folder
/// widget cannot read viewport. The Footnote sentence stays canonical so
/// widget-sourced cards match the front door verbatim.
/// </summary>
public sealed record OfferSetupOffers {
    private readonly string? _headline;
    private readonly string? _subhead;
    /// <summary>
    /// As with Final.Cards and Nudge.Cards, the list may be null or empty, and nothing here limits
    /// its length.
    /// </summary>
    private readonly IReadOnlyList<OfferSetupCard>? _cards;
    /// <summary>
    /// Often absent in payloads, so code reading this list has to handle null as well as an empty
    /// list.
    /// </summary>
    private readonly IReadOnlyList<OfferSetupOffersDoor>? _doors;
    /// <summary>
    /// Stored as free text; values outside {list, grid, auto} are not rejected on this record.
    /// </summary>
    private readonly string? _layoutMode;
    private readonly string? _footnote;

    /// <summary>Maybe: "Unlock elite benefits instantly." Falls back to its default.</summary>
    public string? Headline { get => _headline; init => _headline = value; }
    /// <summary>Maybe: "Eight card offers that steer for you ..." Falls back to its default.</summary>
    public string? Subhead { get => _subhead; init => _subhead = value; }
    /// <summary>Maybe: empty / absent renders the default 8 issuer cards.</summary>
    public IReadOnlyList<OfferSetupCard>? Cards { get => _cards; init => _cards = value; }
    /// <summary>Maybe: modeled for step 3 discovery doors; design does not commit reveal doors yet, so this is typically absent and renders empty.</summary>
    public IReadOnlyList<OfferSetupOffersDoor>? Doors { get => _doors; init => _doors = value; }
    /// <summary>Maybe: allowed valid values are {list, grid, auto}; the offer cards default to grid (4-up).</summary>
    public string? LayoutMode { get => _layoutMode; init => _layoutMode = value; }
    /// <summary>Maybe: the verbatim "Tapping leads to embedded loan applications..." sentence.</summary>
    public string? Footnote { get => _footnote; init => _footnote = value; }
}

/// <summary>
/// Urgency wrap -- a SOFT MIRROR of the not-yet-used revealed offer ids. The
/// native template classifies illustrative by id (101/202 is the bonus;
/// 402-407 are the pending revealed) and shows Est. Earnings banked / Est.
/// Earnings projected only over that pending set, so it updates as the user
/// applies. No FI copy or amounts cross the device until the redeem/approval
/// call. The FI grid is NOT changed; copy stays soft (still-in-flight window,
/// funding-confirmed language).
/// </summary>
public sealed record OfferSetupExpiry {
    /// <summary>
    /// Expiry copy fields share the fallback rule: a null value leaves the choice of text to the
    /// template.
    /// </summary>
    private readonly string? _headline;
    private readonly string? _sub;
    private readonly string? _seeOffers;
    private readonly string? _extend;
    private readonly string? _extendTag;
    /// <summary>
    /// Entries are plain strings and are not checked against {Earned, SeeOffers, Extend} on this
    /// record; a null list and an empty list are both stored as given.
    /// </summary>
    private readonly IReadOnlyList<string>? _order;

    /// <summary>Maybe: fixed headline; the "Earned ..." value line below it updates live.</summary>
    public string? Headline { get => _headline; init => _headline = value; }
    /// <summary>Maybe: "Onboarding offers. On demand. See current offers here." Falls back to its default.</summary>
    public string? Sub { get => _sub; init => _sub = value; }
    /// <summary>Maybe: "See Current offers". Falls back to its default.</summary>
    public string? SeeOffers { get => _seeOffers; init => _seeOffers = value; }
    /// <summary>Maybe: "Request more onboarding cards". Falls back to its default.</summary>
    public string? Extend { get => _extend; init => _extend = value; }
    /// <summary>Maybe: "Coming soon". Falls back to its default.</summary>
    public string? ExtendTag { get => _extendTag; init => _extendTag = value; }
    /// <summary>Maybe: case-insensitive subset/permutation of {Earned, SeeOffers, Extend}; invalid or absent falls back to that order.</summary>
    public IReadOnlyList<string>? Order { get => _order; init => _order = value; }
}

/// <summary>
/// Final clean-sheet pass -- issued right after apply (auto unlockDiscovery),
/// showing BOTH remaining groups (not-yet-used revealed + rejected healthy
/// fallbacks) as flat cards with no relation wraps, live comps/footer from the
/// combined set. No new FI vocabulary. Omitted when the offer set is exhausted.
/// </summary>
public sealed record OfferSetupFinal {
    private readonly string? _headline;
    /// <summary>
    /// May be null or empty; the record does not drop or reorder cards.
    /// </summary>
    private readonly IReadOnlyList<OfferSetupCard>? _cards;

    /// <summary>Maybe: "Your account is ready. Next steps available." Falls back to its default copy.</summary>
    public string? Headline { get => _headline; init => _headline = value; }
    /// <summary>Maybe: empty / absent renders the default not-yet-used revealed + Card Setup card pool.</summary>
    public IReadOnlyList<OfferSetupCard>? Cards { get => _cards; init => _cards = value; }
}

/// <summary>
/// Nudge push payload (step 4) -- bring-back-and-apply nudges, timed by
/// colony_cadence / cadence_step; the template defaults span the cadence caps
/// (bonus unlock well after activation; offers 5+ days after, 72-hour repeat
/// spacing).
/// </summary>
public sealed record OfferSetupNudge {
    private readonly string? _headline;
    private readonly string? _body;
    private readonly string? _keepTrying;
    /// <summary>
    /// The null-versus-empty distinction is kept as received; the record itself applies no
    /// fallback.
    /// </summary>
    private readonly IReadOnlyList<OfferSetupCard>? _cards;
    /// <summary>
    /// Nullable so that an unset value stays distinguishable from an explicit zero.
    /// </summary>
    private readonly double? _minHoursIn;
    /// <summary>
    /// A null here means no gap was supplied, which is not the same as a gap of zero hours; the
    /// record does not reject negative values.
    /// </summary>
    private readonly double? _minGapHours;

    /// <summary>Maybe: "Tap to apply and unlock elite benefits..."</summary>
    public string? Headline { get => _headline; init => _headline = value; }
    /// <summary>Maybe: "Head to the home screen and tap this card..."</summary>
    public string? Body { get => _body; init => _body = value; }
    /// <summary>Maybe: "Keep trying"</summary>
    public string? KeepTrying { get => _keepTrying; init => _keepTrying = value; }
    /// <summary>Maybe: empty / absent falls back to the headline card + the pending not-yet-used revealed cards.</summary>
    public IReadOnlyList<OfferSetupCard>? Cards { get => _cards; init => _cards = value; }
    /// <summary>Maybe: earliest push time post-activation, in hours (bonus-first cadence).</summary>
    public double? MinHoursIn { get => _minHoursIn; init => _minHoursIn = value; }
    /// <summary>Maybe: minimum gap between repeat pushes, in hours (offer-cap cadence).</summary>
    public double? MinGapHours { get => _minGapHours; init => _minGapHours = value; }
}

/// <summary>See all offers button on the native pass.</summary>
public sealed record OfferSetupChip {
    /// <summary>
    /// A single optional label; when it is null the consumer supplies the button text.
    /// </summary>
    private readonly string? _seeOffers;

    /// <summary>Maybe: the CTA copy; falls back to "See all offers".</summary>
    public string? SeeOffers { get => _seeOffers; init => _seeOffers = value; }
}

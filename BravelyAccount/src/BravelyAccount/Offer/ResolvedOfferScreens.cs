using BravelyAccount.Onboarding;

namespace BravelyAccount.Offer;

/// <summary>
/// The ADR-168 canonical IR for one app's premium door walk, produced by
/// <see cref="OfferScreensResolver"/> in the platform-shared resolver tier and consumed by the UI
/// in <c>OfferView.cs</c>. Carries the SOURCE (the merged setup, the console experiment and arm it
/// mirrors, or "builtin" for the in-code fallback) plus every screen's resolved copy, doors, the
/// products behind the doors, the layout mode, and the nudge / chip cadence. Every render concern
/// the console previews is here so the app never silently invents copy.
/// </summary>
public sealed record ResolvedOfferScreens
{
    /// <summary>
    /// Provenance: the setup id, experiment (test) id, and arm id this walk mirrors, or
    /// <see cref="SourceInfo.Builtin"/> when the store is empty / the setup missing / a slot is invalid.
    /// </summary>
    public required SourceInfo Source { get; init; }

    /// <summary>The display name the copy was built with — doors say "<c>{App}</c> included".</summary>
    public required string AppName { get; init; }

    /// <summary>The app slug, for the per-app offer card chrome.</summary>
    public required string AppSlug { get; init; }

    /// <summary>
    /// The app category that retargeted the copy; <see cref="AppValueType.Unknown"/> when none was
    /// assigned (the walks then use their specific sentences).
    /// </summary>
    public required AppValueType ValueType { get; init; }

    /// <summary>Which built-in walk this is, or <see cref="OfferScreensBuiltin.Custom"/>.</summary>
    public required OfferScreensBuiltin Builtin { get; init; }

    /// <summary>ALL products by resource id (the money doors' and every card's products).</summary>
    public required IReadOnlyDictionary<string, OfferProductRef> Products { get; init; }

    /// <summary>The no-card trial offer the trial door offers, or <c>null</c> when unset.</summary>
    public required OfferNoCardTrial? NoCardTrial { get; init; }

    /// <summary>The trial door's title and chip prefix; never empty (falls back "No-card trial").</summary>
    public required string TrialName { get; init; }

    /// <summary>Step-0 chooser screen copy + doors, or <c>null</c>.</summary>
    public required ChooserScreen? Chooser { get; init; }

    /// <summary>Step-1 offers screen (cards + door + layout mode + footnote), or <c>null</c>.</summary>
    public required OffersScreen? Offers { get; init; }

    /// <summary>Expiring-trial screen copy + doors, or <c>null</c>.</summary>
    public required ExpiryScreen? Expiry { get; init; }

    /// <summary>Final-offer screen copy + cards, or <c>null</c>.</summary>
    public required FinalScreen? Final { get; init; }

    /// <summary>In-app nudge copy + cards + cadence, or <c>null</c>.</summary>
    public required NudgeScreen? Nudge { get; init; }

    /// <summary>Post-dismiss trial chip copy, or <c>null</c>.</summary>
    public required ChipScreen? Chip { get; init; }

    /// <summary>Micro-surface chrome strings.</summary>
    public required OfferChromeLabels Labels { get; init; }

    /// <summary>
    /// The app's default card stack (ADR-170: daemon BuiltinProducts ∩ the app's premium catalog),
    /// quiet upsell filtered out — the built-in offers walk's cards and the last card-list fallback.
    /// </summary>
    public required IReadOnlyList<OfferCardSpec> BuiltinCards { get; init; }

    /// <summary>Where a resolved setup came from.</summary>
    public sealed record SourceInfo(string Setup, string? Experiment, string? Arm)
    {
        /// <summary>The stable "no studio setup — use the in-code fallback" marker.</summary>
        public static readonly SourceInfo Builtin = new("builtin", null, null);

        /// <summary>Whether this is the in-code fallback rather than a live setup.</summary>
        public bool IsBuiltin => this == Builtin;
    }

    /// <summary>Money-door emphasis from the console's <c>doorVariant</c>.</summary>
    public enum DoorEmphasis { Primary, Secondary }

    /// <summary>A money door's kind: the products it offers or the no-card trial.</summary>
    public enum DoorKind { Offers, NoCardTrial }

    /// <summary>A money door: kind + title + optional tag + emphasis.</summary>
    public sealed record ChooserDoor(DoorKind Kind, string Title, string? Tag, DoorEmphasis Emphasis);

    /// <summary>The wire's lowercase value for a door kind (<c>offers</c> / <c>no_card_trial</c>).</summary>
    public static string WireValue(DoorKind kind) =>
        kind == DoorKind.Offers ? "offers" : "no_card_trial";

    /// <summary>Step 0 of the offers walk: a chooser (no-card trial vs the offers door). When its
    /// schedule skips it, the walk opens straight on the offers door with CHOOSE attribution.</summary>
    public sealed record ChooserScreen(
        bool Skip,
        string Body,
        IReadOnlyList<ChooserDoor> Doors);

    /// <summary>The offers walk's single door — the only door that moves between the layout modes.</summary>
    public sealed record OffersDoor(string Title, string? Tag, OffersDoorPosition Position);

    /// <summary>Where the single offers door sits in screen 1.</summary>
    public enum OffersDoorPosition { Above, Below }

    /// <summary>Step 1 of the offers walk: one headline + the cards + the offers door + the walk's own
    /// layout mode ("<c>all_cards_choose_one_door</c>" / "<c>one_card_per_screen</c>"; anything else —
    /// including "<c>free_cards……</c>" — is <see cref="OfferLayoutMode.FreeCards"/>) + the footnote.</summary>
    public sealed record OffersScreen(
        string Headline,
        string? Subhead,
        IReadOnlyList<OfferCardSpec> Cards,
        OffersDoor Door,
        OfferLayoutMode LayoutMode,
        string? Footnote);

    /// <summary>The expiring-trial screen's door kind.</summary>
    public enum ExpiryDoorKind { SeeOffers, Extend }

    /// <summary>A door on the expiring-trial screen: <c>see_offers</c> or <c>extend</c>.</summary>
    public sealed record ExpiryDoor(ExpiryDoorKind Kind, string Title, string? Tag, DoorEmphasis Emphasis);

    /// <summary>The expiring-trial screen: headline + sub + the two doors.</summary>
    public sealed record ExpiryScreen(string Headline, string Sub, IReadOnlyList<ExpiryDoor> Doors);

    /// <summary>The final-offer screen: headline + the ONE card (same list rule as the fresh walk).</summary>
    public sealed record FinalScreen(string Headline, IReadOnlyList<OfferCardSpec> Cards);

    /// <summary>The in-app nudge's cadence: minimum hours in before a nudge and the minimum gap in
    /// hours between nudges. The builtin defaults are 4 / 4.</summary>
    public sealed record NudgeCadence(double MinHoursIn, double MinGapHours)
    {
        /// <summary>The implicit builtin cadence: min hours-in 4, min gap 4 hours.</summary>
        public static readonly NudgeCadence Builtin = new(4, 4);
    }

    /// <summary>The nudge prompt: one headline + one body + button texts + the cards + cadence.</summary>
    public sealed record NudgeScreen(
        string Headline,
        string Body,
        string KeepTrying,
        IReadOnlyList<OfferCardSpec> Cards,
        NudgeCadence Cadence);

    /// <summary>The post-dismiss chip's copy.</summary>
    public sealed record ChipScreen(string TrialName, string SeeOffers);

    /// <summary>The chip's label, given the remaining trial time: "<c>{TrialName} · {remaining}</c>"
    /// (shared <see cref="OnboardingCopy.RemainingText"/>).</summary>
    public string ChipLabel(TimeSpan remaining) => Chip!.TrialName + " · " + OnboardingCopy.RemainingText(remaining);
}

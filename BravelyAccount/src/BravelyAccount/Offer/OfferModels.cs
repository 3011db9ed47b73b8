namespace BravelyAccount.Offer;

/// <summary>Maps an upsell slot to its wire value, its telemetry slot name, and its plan token.</summary>
public static class OfferSlotExtensions
{
    /// <summary>The server enum value this slot is recorded under.</summary>
    public static string WireValue(this OfferSlot slot) => slot switch
    {
        OfferSlot.Hook => "HOOK",
        OfferSlot.Gso => "GSO",
        OfferSlot.FrontLtv => "FRONT_LTV",
        _ => "HOOK",
    };

    /// <summary>The telemetry <c>slot</c> property value, which differs from the wire value.</summary>
    public static string TelemetryValue(this OfferSlot slot) => slot switch
    {
        OfferSlot.Hook => "hook",
        OfferSlot.Gso => "gso",
        OfferSlot.FrontLtv => "ltv",
        _ => "hook",
    };

    /// <summary>The plan token an accepted offer of this slot resolves to.</summary>
    public static string PlanToken(this OfferSlot slot) => slot switch
    {
        OfferSlot.Hook => "monthly",
        OfferSlot.Gso => "annual",
        OfferSlot.FrontLtv => "lifetime",
        _ => "monthly",
    };

    /// <summary>Parses a wire value back to its slot, case-sensitively. Returns null for anything
    /// unrecognized.</summary>
    public static OfferSlot? FromWire(string wire) => wire switch
    {
        "HOOK" => OfferSlot.Hook,
        "GSO" => OfferSlot.Gso,
        "FRONT_LTV" => OfferSlot.FrontLtv,
        _ => (OfferSlot?)null,
    };
}

/// <summary>One app in a bonus offer's proof strip (name, slug, descriptor and an optional icon
/// resource URI).</summary>
public sealed record BonusApp(string Name, string Slug, string Descriptor, string? IconResourceUri = null);

/// <summary>Per-slot copy the upsell window renders.</summary>
public sealed class OfferSlotCopy
{
    /// <summary>
    /// Convert this with the OfferSlotExtensions methods to get the wire value, telemetry name and
    /// plan token. An undefined enum value falls back to the Hook strings in all three methods, but
    /// FromWire returns null for an unknown wire string.
    /// </summary>
    public OfferSlot Slot { get; init; }
    /// <summary>
    /// Optional text. Unlike Title and Cta, this has no empty-string default, so it reads as null
    /// when unset.
    /// </summary>
    public string? Descriptor { get; init; }
    /// <summary>
    /// Optional text; null when unset.
    /// </summary>
    public string? Tagline { get; init; }
    /// <summary>The card's header text.</summary>
    public string Title { get; init; } = string.Empty;
    /// <summary>The prominent price text.</summary>
    public string PriceBig { get; init; } = string.Empty;
    /// <summary>
    /// Optional unit text that goes with PriceBig; null when unset.
    /// </summary>
    public string? PriceUnit { get; init; }
    /// <summary>The secondary price line.</summary>
    public string? PriceSub { get; init; }
    /// <summary>The saving chip text; may be null.</summary>
    public string? Badge { get; init; }
    /// <summary>
    /// Defaults to an empty array, so an unset list reads as empty rather than null. An initializer
    /// can still assign null explicitly.
    /// </summary>
    public IReadOnlyList<string> Bullets { get; init; } = Array.Empty<string>();
    /// <summary>
    /// The action button's text. It defaults to an empty string, so it is null only if an
    /// initializer assigns null.
    /// </summary>
    public string Cta { get; init; } = string.Empty;
    /// <summary>The bonus proof block; may be null.</summary>
    public OfferBonus? Bonus { get; init; }
    /// <summary>The reminder nudge; may be null.</summary>
    public OfferNudge? Nudge { get; init; }
    /// <summary>Whether the refund guarantee is shown.</summary>
    public bool ShowsGuarantee { get; init; }
    /// <summary>Whether this slot's action reads as primary.</summary>
    public bool Highlighted { get; init; }
    /// <summary>The look of the action button.</summary>
    public OfferCtaVariant CtaVariant { get; init; }
    /// <summary>The resolved card's id, product key and the product's wire words (store id, grant, plan).</summary>
    public string? CardId { get; init; }
    public string? ProductKey { get; init; }
    public string? OfferProduct { get; init; }
    public string? OfferGrant { get; init; }
    public string? OfferPlan { get; init; }
    /// <summary>The card's section order.</summary>
    public IReadOnlyList<OfferCardSection> Sections { get; init; } = OfferCardSections.BuiltinOrder;
    public bool Compact { get; init; }
}

/// <summary>The emphasis of a bonus-headline segment.</summary>
public enum OfferTextEmphasis { Normal, Emphasis, Cyan, Accent }

/// <summary>One run of a bonus-offer headline.</summary>
public sealed record OfferTextSegment(string Text, OfferTextEmphasis Emphasis = OfferTextEmphasis.Normal);

/// <summary>The bonus value proof: headline, app strip, "and more" line, value pill, footer and
/// optional headline segments.</summary>
public sealed record OfferBonus(
    string Headline,
    IReadOnlyList<BonusApp> Apps,
    string MoreLine,
    string ValuePill,
    string Footer,
    IReadOnlyList<OfferTextSegment>? HeadlineSegments = null)
{
    /// <summary>The corner tag over the bonus box ("BONUS"); null hides it.</summary>
    public string? Tag { get; init; }
}

/// <summary>The reminder nudge: a lead line and a link text.</summary>
public sealed record OfferNudge(string Lead, string LinkText);

/// <summary>The offer window's visual palette. Hex strings feed <c>Color.Parse</c>.</summary>
public sealed class OfferTheme
{
    /// <summary>
    /// These constants are the same for every app. Only the required init properties below change
    /// per slug, through For. Each value is a six-digit #RRGGBB string, so it parses without an
    /// alpha channel.
    /// </summary>
    public const string PageBackground = "#0A0711";
    public const string CardTop = "#1E153F";
    public const string CardBottom = "#190F36";
    /// <summary>
    /// This is a fixed alternative to CardTop and, like it, does not change per app.
    /// </summary>
    public const string GsoCardTop = "#241852";
    public const string CardBorder = "#332C58";
    /// <summary>
    /// This is the main text colour. Muted and BulletText are its dimmer shades for secondary text.
    /// </summary>
    public const string Foreground = "#F5F3FF";
    public const string Muted = "#8B82A8";
    public const string BulletText = "#E7E2FF";
    public const string SuccessGreen = "#34D399";
    public const string Danger = "#F87171";
    /// <summary>
    /// This is a dark text colour for content drawn over the app's Accent fill.
    /// </summary>
    public const string OnAccentText = "#0B0716";

    /// <summary>The app's accent color.</summary>
    public required string Accent { get; init; }
    /// <summary>The stronger end of the accent.</summary>
    public required string AccentStrong { get; init; }
    /// <summary>The app's spot accent.</summary>
    public required string Cyan { get; init; }
    /// <summary>The card's lower gradient stop.</summary>
    public required string Surface { get; init; }
    /// <summary>The header's deep start color.</summary>
    public required string HeroTop { get; init; }

    /// <summary>Text ink of a role: the theme colour as is on dark grounds, darkened to 4.5:1 on light ones.</summary>
    public string Ink(OfferInkRole role, bool isLight) =>
        isLight ? BravelyAccentInk.LightInk(Colour(role), BravelyContrast.TextFloor) : Colour(role);

    /// <summary>Border of a role: as <see cref="Ink"/>, at the 3:1 non-text floor.</summary>
    public string Stroke(OfferInkRole role, bool isLight) =>
        isLight ? BravelyAccentInk.LightInk(Colour(role), BravelyContrast.NonTextFloor) : Colour(role);

    private string Colour(OfferInkRole role) => role == OfferInkRole.Strong ? AccentStrong : Accent;

    /// <summary>Returns the palette for an app slug, falling back to the default palette.</summary>
    public static OfferTheme For(string appSlug) => (appSlug ?? string.Empty).ToLowerInvariant() switch
    {
        "scry" => new OfferTheme { Accent = "#A78BFA", AccentStrong = "#8B5CF6", Cyan = "#22D3EE", Surface = "#0F0A1E", HeroTop = "#2E1065" },
        "printscreenly" => new OfferTheme { Accent = "#FF6B6B", AccentStrong = "#E05555", Cyan = "#EE5A9F", Surface = "#150D0F", HeroTop = "#3D1419" },
        "asapdf" => new OfferTheme { Accent = "#FFD60A", AccentStrong = "#F0C000", Cyan = "#FB923C", Surface = "#0F0C05", HeroTop = "#3A2A05" },
        "stickily" => new OfferTheme { Accent = "#FFD93D", AccentStrong = "#E0BF33", Cyan = "#61A8DB", Surface = "#161310", HeroTop = "#3A2C0A" },
        "saycopypaste" => new OfferTheme { Accent = "#0EA5E9", AccentStrong = "#0284C7", Cyan = "#34D399", Surface = "#0A1018", HeroTop = "#0C2A3F" },
        "diskaroo" => new OfferTheme { Accent = "#06B6D4", AccentStrong = "#0E7490", Cyan = "#3B82F6", Surface = "#06141A", HeroTop = "#0A3344" },
        "terminaltags" => new OfferTheme { Accent = "#D97706", AccentStrong = "#B45309", Cyan = "#3B9BE6", Surface = "#16120C", HeroTop = "#3A2408" },
        "markdly" => new OfferTheme { Accent = "#268559", AccentStrong = "#1B6240", Cyan = "#5AC8FA", Surface = "#0A1410", HeroTop = "#0E2E20" },
        "todoingly" => new OfferTheme { Accent = "#3B6EF0", AccentStrong = "#1D4ED8", Cyan = "#34D399", Surface = "#080C16", HeroTop = "#16245E" },
        _ => new OfferTheme { Accent = "#A78BFA", AccentStrong = "#8B5CF6", Cyan = "#22D3EE", Surface = "#0F0A1E", HeroTop = "#2E1065" },
    };
}

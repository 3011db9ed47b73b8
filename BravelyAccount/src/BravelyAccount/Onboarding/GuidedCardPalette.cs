using System.Globalization;
using BravelyAccount.Offer;

namespace BravelyAccount.Onboarding;

/// <summary>
/// The guided step card's colours for one theme and light/dark host, resolved up front so the
/// card is a pure function of both (value equality lets a view skip an unchanged restyle).
/// Inks are checked against the card fill the way <see cref="TrialChipPalette"/> checks its chip.
/// </summary>
public sealed record GuidedCardPalette
{
    private GuidedCardPalette() { }

    public bool IsLight { get; private init; }
    /// <summary>Opacity of the dimming scrim around the spotlight.</summary>
    public double ScrimOpacity { get; private init; }
    public string ScrimRgba => "rgba(0,0,0," + ScrimOpacity.ToString(CultureInfo.InvariantCulture) + ")";
    public string Fill { get; private init; } = "#1F1F24";
    public string BorderRgba { get; private init; } = "rgba(255,255,255,0.10)";
    public string Title { get; private init; } = "#FFFFFF";
    public string Body { get; private init; } = "#D4D4D8";
    public string Step { get; private init; } = "#A1A1AA";
    public string Skip { get; private init; } = "#A1A1AA";
    public string HotkeyFill { get; private init; } = "#2A2A31";
    public string AccentInk { get; private init; } = "#A78BFA";
    public string AccentEdge { get; private init; } = "#A78BFA";
    public string DotActive { get; private init; } = "#A78BFA";
    public string DotIdle { get; private init; } = "#3F3F46";
    public string PrimaryFill { get; private init; } = "#A78BFA";
    public string OnPrimary { get; private init; } = OfferTheme.OnAccentText;
    public string Success { get; private init; } = OfferTheme.SuccessGreen;

    public static GuidedCardPalette For(OfferTheme theme, bool isLight)
    {
        ArgumentNullException.ThrowIfNull(theme);
        var fill = isLight ? "#FFFFFF" : "#1F1F24";
        // Accent text must clear 4.5:1 on the card, its edge 3:1 (UI non-text).
        var accentInk = BravelyAccentInk.InkOn(theme.Ink(OfferInkRole.AccentInk, isLight), fill, BravelyContrast.TextFloor);
        var primary = BravelyContrast.ParseHex(theme.Accent);
        // Dark text on the accent fill unless white reads better on it.
        var onPrimary = BravelyContrast.Ratio(BravelyContrast.ParseHex(OfferTheme.OnAccentText), primary)
                        >= BravelyContrast.Ratio(0xFFFFFF, primary) ? OfferTheme.OnAccentText : "#FFFFFF";
        return new GuidedCardPalette
        {
            IsLight = isLight,
            ScrimOpacity = isLight ? 0.35 : 0.55,
            Fill = fill,
            BorderRgba = isLight ? "rgba(0,0,0,0.12)" : "rgba(255,255,255,0.10)",
            Title = isLight ? "#18181B" : "#FFFFFF",
            Body = isLight ? "#3F3F46" : "#D4D4D8",
            Step = isLight ? "#52525B" : "#A1A1AA",
            Skip = isLight ? "#52525B" : "#A1A1AA",
            HotkeyFill = isLight ? "#F1F1F4" : "#2A2A31",
            AccentInk = accentInk,
            AccentEdge = BravelyAccentInk.InkOn(theme.Stroke(OfferInkRole.Accent, isLight), fill, BravelyContrast.NonTextFloor),
            DotActive = accentInk,
            DotIdle = isLight ? "#D4D4D8" : "#3F3F46",
            PrimaryFill = theme.Accent,
            OnPrimary = onPrimary,
            Success = BravelyAccentInk.InkOn(OfferTheme.SuccessGreen, fill, BravelyContrast.TextFloor),
        };
    }
}

using System;
using System.Globalization;
using BravelyAccount.Onboarding;

namespace BravelyAccountGtk;

/// Pure CSS data for the first-run guided card. No renderer. Every colour is a
/// serialised token passed in via <paramref name="palette"/>, already
/// resolved for light/dark. A serialised <c>rgba(...)</c> / <c>#hex</c> value
/// contains no <c>;</c> and none of the <c>{</c>/<c>}</c> metacharacters, so it
/// interpolates straight into rule text without any escaping concern.
public static class BravelyGuidedCardCss
{
    /// Style provider priority used for every rule in this file.
    public const uint Priority = 800;

    /// Dimming colour for the scrim panes.
    public static string Scrim(GuidedCardPalette palette)
        => "* { background-image:none; background-color:" + Require(palette).ScrimRgba + "; }";

    /// <summary>
    /// Card chrome shared by the step card and the success beat. Px and Number format with the
    /// invariant culture, so a comma-decimal locale cannot turn 0.35 into "0,35" and break the
    /// rgba() call.
    /// </summary>
    public static string Card(GuidedCardPalette palette)
    {
        // A single null check up front covers every later palette read in the concatenation.
        Require(palette);
        return "* { background-image:none; background-color:" + palette.Fill + "; "
             + "border:1px solid " + palette.BorderRgba + "; "
             + "border-radius:" + Px(14) + "; "
             + "box-shadow:0 " + Px(8) + " " + Px(20) + " " + "rgba(0,0,0," + Number(0.35) + "); "
             + "color:" + palette.Body + "; }";
    }

    /// <summary>
    /// Also used for the success beat's "Nice." label, so changing it restyles both.
    /// </summary>
    public static string Title(GuidedCardPalette palette)
        => "* { color:" + Require(palette).Title + "; font-size:" + Px(16) + "; font-weight:700; }";

    /// <summary>
    /// Also styles the success detail line under the check.
    /// </summary>
    public static string Body(GuidedCardPalette palette)
        => "* { color:" + Require(palette).Body + "; font-size:" + Px(13.5) + "; }";

    public static string Step(GuidedCardPalette palette)
        => "* { color:" + Require(palette).Step + "; font-size:" + Px(11.5) + "; }";

    /// <summary>
    /// Clears background, border and shadow so the theme's button chrome does not show through and
    /// Skip reads as a text link.
    /// </summary>
    public static string Skip(GuidedCardPalette palette)
        => "* { background:none; background-image:none; box-shadow:none; border:none; "
         + "color:" + Require(palette).Skip + "; font-size:" + Px(12.5) + "; }";

    /// Mono keycap pill for the real hotkey.
    public static string HotkeyPill(GuidedCardPalette palette)
        => "* { background-image:none; background-color:" + Require(palette).HotkeyFill + "; "
         + "border:1px solid " + palette.AccentEdge + "; border-radius:6px; padding:3px 7px; "
         + "color:" + palette.Title + "; font-family:'JetBrains Mono','Cascadia Mono',monospace; font-size:12.5px; font-weight:600; }";

    /// One progress dot; <paramref name="reached"/> fills it. Width and
    /// height are applied per-instance by <see cref="BravelyGuidedCardDots"/>,
    /// not here.
    public static string Dot(GuidedCardPalette palette, bool reached)
        => "* { background-image:none; background-color:" + (reached ? Require(palette).DotActive : Require(palette).DotIdle) + "; border-radius:3px; }";

    /// <summary>
    /// Not applied anywhere in the overlay shown here.
    /// </summary>
    public static string PrimaryButton(GuidedCardPalette palette)
        => "* { background-image:none; background-color:" + Require(palette).PrimaryFill + "; color:" + palette.OnPrimary + "; "
         + "font-weight:700; border:none; border-radius:8px; padding:10px 18px; }";

    public static string SecondaryButton(GuidedCardPalette palette)
        => "* { background:none; background-image:none; color:" + Require(palette).AccentInk + "; "
         + "border:1px solid " + palette.AccentEdge + "; border-radius:8px; padding:10px 18px; }";

    public static string Success(GuidedCardPalette palette)
        => "* { color:" + Require(palette).Success + "; }";

    /// <summary>
    /// Returns the palette so callers can null-check and read a field in one expression.
    /// </summary>
    private static GuidedCardPalette Require(GuidedCardPalette palette)
        => palette ?? throw new ArgumentNullException(nameof(palette));

    private static string Px(double value)
        => Number(value) + "px";

    /// <summary>
    /// Invariant culture always gives '.' as the decimal separator, which CSS requires.
    /// </summary>
    private static string Number(double value)
        => value.ToString(CultureInfo.InvariantCulture);
}

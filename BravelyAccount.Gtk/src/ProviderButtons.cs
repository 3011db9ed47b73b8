/*
 * Builds a vertical stack of three full-width sign-in buttons, one per ProviderHint, and raises
 * ProviderTapped with that hint when a button is clicked while the stack is not busy.
 * BravelyProviderButtonStyle turns a light or dark flag and an accent hex colour into each
 * button's background, text, border and icon resource. It picks the email button's text colour by
 * comparing contrast ratios. Assigning ProviderStyle reapplies CSS and icons to all three buttons,
 * and assigning IsBusy toggles their sensitivity together.
 */
#nullable enable
using System;
using Gdk;
using Gtk;
using static BravelyAccount.OAuthClient;
using BravelyAccount.Offer;
using BravelyAccount.Onboarding;
using Orientation = Gtk.Orientation;

namespace BravelyAccountGtk;

public sealed class BravelyProviderButtons : Box
{
    public event EventHandler<ProviderHint>? ProviderTapped;

    private readonly Button _appleButton;
    private readonly Button _googleButton;
    private readonly Button _emailButton;
    private BravelyProviderButtonStyle _style;
    private bool _busy;

    /// <summary>
    /// The buttons must exist before ApplyIcons and ApplyStyle, which reach them through the
    /// fields. ApplyBusy runs last so the initial sensitivity matches _busy, which starts false.
    /// </summary>
    public BravelyProviderButtons(BravelyProviderButtonStyle? style = null) : base(GtkUi.NoArgs)
    {
        GtkUi.ConfigureBox(this, Orientation.Vertical, 10);
        _style = style ?? BravelyProviderButtonStyle.Dark("#0DA6E8");
        _appleButton = MakeButton("Sign in with Apple", ProviderHint.Apple);
        _googleButton = MakeButton("Sign in with Google", ProviderHint.Google);
        _emailButton = MakeButton("Continue with email", ProviderHint.Email);
        ApplyIcons();
        Append(_appleButton);
        Append(_googleButton);
        Append(_emailButton);
        ApplyStyle();
        ApplyBusy();
    }

    public BravelyProviderButtonStyle ProviderStyle
    {
        get => _style;
        set
        {
            // A null assignment falls back to the same dark default the constructor uses, so
            // _style is never left null.
            _style = value ?? BravelyProviderButtonStyle.Dark("#0DA6E8");
            ApplyStyle();
            ApplyIcons();
        }
    }

    public bool IsBusy
    {
        get => _busy;
        set { _busy = value; ApplyBusy(); }
    }

    /// <summary>
    /// The button's child is a horizontal row whose first child is an empty icon box and whose
    /// second is the label. SetButtonIcon relies on that order to find where the image goes.
    /// </summary>
    private Button MakeButton(string label, ProviderHint provider)
    {
        var button = new Button { Hexpand = true };

        var spacerStart = Box.New(Orientation.Horizontal, 8);
        spacerStart.Halign = Align.Center;

        var iconBox = Box.New(Orientation.Horizontal, 0);
        iconBox.Valign = Align.Center;
        var textLabel = Label.New(label);
        textLabel.SetXalign(0.5f);

        spacerStart.Append(iconBox);
        spacerStart.Append(textLabel);
        button.SetChild(spacerStart);
        button.SetTooltipText(label);

        button.OnClicked += (_, _) =>
        {
            // Checked as well as Sensitive, so a click that still arrives while busy raises
            // nothing.
            if (_busy) return;
            ProviderTapped?.Invoke(this, provider);
        };
        return button;
    }

    private void ApplyIcons()
    {
        SetButtonIcon(_appleButton, _style.AppleIconResource);
        SetButtonIcon(_googleButton, _style.GoogleIconResource);
        SetButtonIcon(_emailButton, _style.EmailIconResource);
    }

    /// <summary>
    /// Empties the icon box before loading, so restyling replaces the icon instead of stacking a
    /// second one. If the row layout differs or the resource does not load, the button is left with
    /// no icon.
    /// </summary>
    private static void SetButtonIcon(Button button, string resourceName)
    {
        if (button.GetChild() is not Box row) return;
        if (row.GetFirstChild() is not Box iconBox) return;
        while (iconBox.GetFirstChild() is { } c) iconBox.Remove(c);
        var texture = GtkUi.LoadEmbeddedTexture(resourceName);
        if (texture is null) return;
        var image = Image.NewFromPaintable(texture);
        image.SetPixelSize(18);
        image.Valign = Align.Center;
        iconBox.Append(image);
    }

    /// <summary>
    /// Writes one CSS rule per button from the current style. background-image:none clears any
    /// theme image so background-color shows; the email button uses weight 700 against 600 for the
    /// other two.
    /// </summary>
    private void ApplyStyle()
    {
        GtkUi.AddInlineCss(_appleButton, $"* {{ background-image:none; background-color:{_style.AppleBackground}; color:{_style.AppleForeground}; border:1px solid {_style.AppleBorder}; border-radius:8px; padding:10px 18px; font-weight:600; }}");
        GtkUi.AddInlineCss(_googleButton, $"* {{ background-image:none; background-color:{_style.GoogleBackground}; color:{_style.GoogleForeground}; border:1px solid {_style.GoogleBorder}; border-radius:8px; padding:10px 18px; font-weight:600; }}");
        GtkUi.AddInlineCss(_emailButton, $"* {{ background-image:none; background-color:{_style.EmailBackground}; color:{_style.EmailForeground}; border:1px solid {_style.EmailBorder}; border-radius:8px; padding:10px 18px; font-weight:700; }}");
    }

    private void ApplyBusy()
    {
        _appleButton.Sensitive = !_busy;
        _googleButton.Sensitive = !_busy;
        _emailButton.Sensitive = !_busy;
    }
}

/// <summary>
/// Derives every colour and icon resource the three provider buttons need from just a light or dark
/// flag and an accent; the properties are computed on each read, not stored.
/// </summary>
public sealed class BravelyProviderButtonStyle
{
    private const string OnAccentDark = "#1F1A14";
    private const string OnAccentLight = "#FFFFFF";

    private BravelyProviderButtonStyle(bool isLight, string accent)
    {
        IsLight = isLight;
        Accent = accent;
    }

    public bool IsLight { get; }
    public string Accent { get; }

    public static BravelyProviderButtonStyle Light(string accent) =>
        new(isLight: true, accent: accent);

    public static BravelyProviderButtonStyle Dark(string accent) =>
        new(isLight: false, accent: accent);

    internal string AppleBackground => IsLight ? "#000000" : OnAccentLight;
    internal string AppleForeground => IsLight ? OnAccentLight : "#000000";
    internal string AppleBorder => IsLight ? AppleBackground : "#3C4043";

    internal string GoogleBackground => IsLight ? OnAccentLight : "#131316";
    internal string GoogleBorder => IsLight ? "#DBDEE0" : "#3C4043";
    internal string GoogleForeground => IsLight ? "#1F1F21" : "#E3E3E3";

    /// <summary>
    /// Ties favour dark text. For example, an accent of #FFFFFF has contrast 1.0 against white, so
    /// the dark ink wins. An accent of #000000 has contrast 21 against white, the largest possible,
    /// so white text is chosen.
    /// </summary>
    private bool AccentPrefersDarkText =>
        Contrast(Accent, OnAccentDark) >= Contrast(Accent, OnAccentLight);

    internal string EmailForeground => AccentPrefersDarkText ? OnAccentDark : OnAccentLight;
    internal string EmailBackground => Accent;
    /// <summary>
    /// The light variant takes its border from BravelyAccentInk.LightInk with the accent and 4.5;
    /// the dark variant draws the border in the fill colour.
    /// </summary>
    internal string EmailBorder => IsLight ? BravelyAccentInk.LightInk(Accent, 4.5) : Accent;

    internal string AppleIconResource => IsLight ? "BravelyAccount.Gtk.ProviderIcons.apple-white.png" : "BravelyAccount.Gtk.ProviderIcons.apple-black.png";
    internal string GoogleIconResource => "BravelyAccount.Gtk.ProviderIcons.google.png";
    internal string EmailIconResource => AccentPrefersDarkText ? "BravelyAccount.Gtk.ProviderIcons.mail-dark.png" : "BravelyAccount.Gtk.ProviderIcons.mail-white.png";

    private static (double R, double G, double B) Srgb(string hex)
    {
        // Accepts the colour with or without a leading '#', and reads only the first six hex
        // digits, so any trailing alpha is ignored. A shorter string yields 0 for all channels, so
        // "#FFF" reads as black. A pair that fails to parse yields 0 for that channel.
        var value = hex.StartsWith('#') ? hex[1..] : hex;
        int r = 0, g = 0, b = 0;
        if (value.Length >= 6)
        {
            int.TryParse(value[..2], System.Globalization.NumberStyles.HexNumber, null, out r);
            int.TryParse(value.Substring(2, 2), System.Globalization.NumberStyles.HexNumber, null, out g);
            int.TryParse(value.Substring(4, 2), System.Globalization.NumberStyles.HexNumber, null, out b);
        }
        return (r / 255.0, g / 255.0, b / 255.0);
    }

    private static double RelativeLuminance(string hex)
    {
        // Linearises a 0–1 channel: small values scale linearly and the rest follow a 2.4 power
        // curve. The weights sum to 1, so white gives 1.0 and black 0.0. For example, #808080
        // gives u≈0.502, Lin≈0.216 and luminance≈0.216.
        static double Lin(double u) => u <= 0.03928 ? u / 12.92 : Math.Pow((u + 0.055) / 1.055, 2.4);
        var (r, g, b) = Srgb(hex);
        return 0.2126 * Lin(r) + 0.7152 * Lin(g) + 0.0722 * Lin(b);
    }

    private static double Contrast(string a, string b)
    {
        var la = RelativeLuminance(a);
        var lb = RelativeLuminance(b);
        // Orders the pair so the ratio is at least 1. The 0.05 offsets keep black from dividing by
        // zero, giving (1+0.05)/(0+0.05) = 21 for white on black and exactly 1 for two equal
        // colours.
        var (hi, lo) = la >= lb ? (la, lb) : (lb, la);
        return (hi + 0.05) / (lo + 0.05);
    }
}

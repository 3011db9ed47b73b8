/*
 * Builds a centered welcome column: an optional icon, the app name, a promise line, a Get started
 * button and a privacy and terms footer. The constructor builds the widget tree once, then runs
 * ApplyTheme and ApplyVisuals. After that, each property setter stores its value, turning null
 * into an empty string or a default, and re-runs the matching apply method so the widgets stay in
 * step. Clicking Get started raises GetStartedRequested, and each time the screen is mapped a
 * welcome impression goes through Journey and OnShown. The footer links read their URI fields when
 * clicked and open them through OpenUrl.
 */
using BravelyAccount;

using static BravelyAccount.Onboarding.OnboardingCopy;
using System;
using global::Gdk;
using global::Gtk;
using BravelyAccount.Offer;
using BravelyAccount.Onboarding;
using Box = global::Gtk.Box;
using Button = global::Gtk.Button;
using Image = global::Gtk.Image;
using Justification = global::Gtk.Justification;
using Label = global::Gtk.Label;
using Orientation = global::Gtk.Orientation;
using Widget = global::Gtk.Widget;
using Align = global::Gtk.Align;

namespace BravelyAccountGtk;

/// <summary>
/// Welcome screen with app icon, name, promise, a Get started button and privacy and terms links.
/// </summary>
public sealed class BravelyWelcomeScreen : Box
{
    private const string DefaultPrivacyUri = "https://vendor.example/privacy";
    private const string DefaultTermsUri = "https://vendor.example/terms";
    private const int IconPixelSize = 72;

    private readonly Image _iconImage;
    private readonly Label _nameLabel;
    private readonly Label _promiseLabel;
    private readonly Button _getStarted;
    /// <summary>
    /// One impression object is kept for the screen's whole life, so every map event calls Fire on
    /// the same instance.
    /// </summary>
    private readonly BravelySurfaceImpression _impression = new();
    private string _appName = string.Empty;
    private string _promise = string.Empty;
    private global::Gdk.Texture _appIcon;
    private OfferTheme _theme;
    private string _privacyUri = DefaultPrivacyUri;
    private string _termsUri = DefaultTermsUri;

    public event EventHandler GetStartedRequested;

    public BravelyWelcomeScreen(OfferTheme theme = null) : base(GtkUi.NoArgs)
    {
        GtkUi.ConfigureBox(this, Orientation.Vertical, 0);
        // A null theme falls back to OfferTheme.For with an empty name, the same fallback the
        // AppTheme setter uses.
        _theme = theme ?? OfferTheme.For(string.Empty);
        Halign = Align.Center;
        Valign = Align.Center;
        Hexpand = true;
        Vexpand = true;

        var column = GtkUi.Box(Orientation.Vertical, 14);
        // The 340 pixel width request and the promise label's 34-character limit together keep the
        // column narrow and centered.
        column.WidthRequest = 340;
        column.MarginStart = 24;
        column.MarginEnd = 24;
        column.MarginTop = 24;
        column.MarginBottom = 24;

        _iconImage = new Image { Halign = Align.Center };
        _iconImage.SetPixelSize(IconPixelSize);
        // The image stays hidden until ApplyVisuals receives a non-null icon, so an unset icon
        // takes no space.
        _iconImage.Visible = false;
        column.Append(_iconImage);

        _nameLabel = new Label { Halign = Align.Center };
        _nameLabel.AddCssClass("h1");
        column.Append(_nameLabel);

        // Wrap with MaxWidthChars makes a long promise break onto several centered lines instead
        // of widening the column.
        _promiseLabel = new Label { Halign = Align.Center, Wrap = true, Justify = Justification.Center, MaxWidthChars = 34 };
        _promiseLabel.AddCssClass("muted");
        column.Append(_promiseLabel);

        _getStarted = Button.NewWithLabel("Get started");
        _getStarted.AddCssClass("cta-loud");
        _getStarted.Hexpand = true;
        _getStarted.MarginTop = 10;
        // The null-conditional call makes a click with no subscriber do nothing.
        _getStarted.OnClicked += (_, _) => GetStartedRequested?.Invoke(this, EventArgs.Empty);
        // Impression is fired on each map; repeat handling is left to BravelySurfaceImpression.
        OnMap += (_, _) => _impression.Fire(Journey, OnShown, journey => journey.EmitWelcomeShown());
        column.Append(_getStarted);

        var footer = GtkUi.Box(Orientation.Horizontal, 6);
        footer.Halign = Align.Center;
        footer.MarginTop = 8;

        var privacy = MakeLinkButton("Privacy");
        // The lambda reads the field at click time, so URIs set after construction apply.
        privacy.OnClicked += (_, _) => OpenUrl(_privacyUri);
        var dot = new Label();
        dot.AddCssClass("muted");
        dot.SetText("·");
        var terms = MakeLinkButton("Terms");
        terms.OnClicked += (_, _) => OpenUrl(_termsUri);

        footer.Append(privacy);
        footer.Append(dot);
        footer.Append(terms);
        column.Append(footer);

        Append(column);

        // Both apply methods need _getStarted and the labels, so they run only after every widget
        // exists; at this point the name and promise are empty, so both labels start hidden.
        ApplyTheme();
        ApplyVisuals();
    }

    public BravelyJourney Journey { get; set; }

    public Action OnShown { get; set; }

    /// <summary>
    /// Null becomes an empty string, and the label is re-applied at once, so setting a blank name
    /// hides it.
    /// </summary>
    public string AppName { get => _appName; set { _appName = value ?? string.Empty; ApplyVisuals(); } }

    public string Promise { get => _promise; set { _promise = value ?? string.Empty; ApplyVisuals(); } }

    public Texture AppIcon { get => _appIcon; set { _appIcon = value; ApplyVisuals(); } }

    /// <summary>
    /// Only the button styling depends on the theme, so this setter re-runs ApplyTheme and not
    /// ApplyVisuals.
    /// </summary>
    public OfferTheme AppTheme { get => _theme; set { _theme = value ?? OfferTheme.For(string.Empty); ApplyTheme(); } }

    /// <summary>
    /// Blank or null restores the default link rather than leaving the link with nothing to open.
    /// </summary>
    public string PrivacyUri { get => _privacyUri; set => _privacyUri = string.IsNullOrWhiteSpace(value) ? DefaultPrivacyUri : value; }

    public string TermsUri { get => _termsUri; set => _termsUri = string.IsNullOrWhiteSpace(value) ? DefaultTermsUri : value; }

    private void ApplyTheme()
    {
        GtkUi.AddInlineCss(_getStarted,
            $"* {{ background-image:none; background-color:{_theme.Accent}; color:#0B0716; }}");
    }

    private void ApplyVisuals()
    {
        _nameLabel.SetText(_appName);
        // A whitespace-only name is still set as text but hidden, so the column does not show a
        // blank heading line.
        _nameLabel.Visible = !string.IsNullOrWhiteSpace(_appName);

        _promiseLabel.SetText(_promise);
        _promiseLabel.Visible = !string.IsNullOrWhiteSpace(_promise);

        // A null icon hides the image so the column does not keep empty icon space.
        if (_appIcon is not null)
        {
            _iconImage.SetFromPaintable(_appIcon);
            _iconImage.Visible = true;
        }
        else
        {
            _iconImage.Visible = false;
        }
    }

    private static Button MakeLinkButton(string label)
    {
        // The flat and muted classes make these footer buttons look like quiet text links.
        var button = Button.NewWithLabel(label);
        button.AddCssClass("flat");
        button.AddCssClass("muted");
        return button;
    }

    /// <summary>
    /// Opens the URL in the platform's default handler: shell execute on Windows, open on macOS,
    /// xdg-open elsewhere.
    /// </summary>
    private static void OpenUrl(string url)
    {
        try
        {
            // Blank URLs are ignored silently, the same as a failed launch.
            if (string.IsNullOrWhiteSpace(url)) { return; }
            if (OperatingSystem.IsWindows())
            {
                // UseShellExecute is needed so Windows hands the URL to its default handler
                // instead of trying to run it as a program.
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo { FileName = url, UseShellExecute = true });
            }
            else if (OperatingSystem.IsMacOS())
            {
                System.Diagnostics.Process.Start("open", url);
            }
            else
            {
                System.Diagnostics.Process.Start("xdg-open", url);
            }
        }
        catch
        {
            // Showing a help link must never crash the host app.
        }
    }
}

/*
 * Lays out a centred sign-in column: app icon, name, value line, offline banner with Retry,
 * provider buttons, a signed-in panel, error text, a busy spinner with Cancel, and a legal row.
 * Every public setter stores its value in a private field and then calls ApplyVisuals, which
 * re-derives each widget's text, visibility and sensitivity from those fields. Clicks become
 * events only when the state allows: provider taps need the screen to be online and not busy, the
 * signed-in actions need an email and not busy, and cancel needs it to be busy and online.
 * BravelyTrialChip is a separate pill-shaped widget that shows the remaining trial time with a See
 * offers link. It is restyled from an OfferTheme and from whether the host surface is light.
 */
#nullable enable
using System;
using System.Diagnostics;
using Gdk;
using Gtk;
using BravelyAccount.Diagnostics;
using static BravelyAccount.OAuthClient;
using BravelyAccount.Offer;
using BravelyAccount.Onboarding;
using Orientation = Gtk.Orientation;

namespace BravelyAccountGtk;

public sealed class BravelySignInScreen : Box
{
    private const string DefaultPrivacyUri = "https://app.example/privacy";
    private const string DefaultTermsUri = "https://app.example/terms";

    public event EventHandler<ProviderHint>? ProviderTapped;
    public event EventHandler? RetryRequested;
    public event EventHandler? ContinueToPlansRequested;
    public event EventHandler? UseDifferentAccountRequested;
    public event EventHandler? CancelRequested;

    private readonly ManualReportAction _reportAction = GtkManualReport.NewAction();

    private readonly Image _iconImage;
    private readonly Label _nameLabel;
    private readonly Label _valueLabel;
    private readonly BravelyProviderButtons _providerButtons;
    private readonly Box _offlineBanner;
    private readonly Label _errorLabel;
    private readonly Box _busyRow;
    private readonly Spinner _spinner;
    private readonly Label _busyLabel;
    private readonly Button _cancelButton;
    private readonly Box _accountAwarePanel;
    private readonly Label _signedInLabel;
    private readonly Button _continueToPlansButton;
    private readonly Button _useDifferentAccountButton;
    private readonly Button _privacyButton;
    private readonly Button _termsButton;

    private Texture? _appIcon;
    private string _appName = string.Empty;
    private string _valueLine = string.Empty;
    private BravelyProviderButtonStyle _providerStyle;
    private string? _signedInEmail;
    private bool _isBusy, _isOffline;
    private string? _errorMessage;
    /// <summary>
    /// A blank value hides the whole busy row, spinner included, even while a sign-in is running.
    /// </summary>
    private string _busyText = "Finish signing in using your browser.";

    public BravelyJourney? Journey { get; set; }
    public Action? OnShown { get; set; }
    private readonly BravelySurfaceImpression _impression = new();

    public BravelySignInScreen(BravelyProviderButtonStyle? providerStyle = null) : base(GtkUi.NoArgs)
    {
        // Every child starts hidden or empty, and the final ApplyVisuals call sets its real state.
        // The order of the Append calls below is the on-screen order.
        GtkUi.ConfigureBox(this, Orientation.Vertical, 0);
        _providerStyle = providerStyle ?? BravelyProviderButtonStyle.Dark("#0DA6E8");
        Halign = Align.Center;
        Valign = Align.Center;
        Hexpand = true;
        Vexpand = true;

        var content = GtkUi.Box(Orientation.Vertical, 14);
        content.WidthRequest = 340;
        content.MarginStart = content.MarginEnd = content.MarginTop = content.MarginBottom = 24;

        _iconImage = new Image { Halign = Align.Center };
        _iconImage.SetPixelSize(72);
        _iconImage.Visible = false;
        content.Append(_iconImage);

        _nameLabel = new Label { Halign = Align.Center };
        _nameLabel.AddCssClass("h1");
        content.Append(_nameLabel);

        _valueLabel = new Label { Halign = Align.Center, Wrap = true, Justify = Justification.Center };
        _valueLabel.AddCssClass("muted");
        content.Append(_valueLabel);

        _offlineBanner = GtkUi.Box(Orientation.Horizontal, 6);
        _offlineBanner.Halign = Align.Center;
        _offlineBanner.MarginTop = 6;
        var offlineLabel = new Label();
        offlineLabel.AddCssClass("error-text");
        offlineLabel.SetText("Can't reach Bravely. Check your connection.");
        var retryButton = Button.NewWithLabel("Retry");
        retryButton.OnClicked += (_, _) => RetryRequested?.Invoke(this, EventArgs.Empty);
        _offlineBanner.Append(offlineLabel);
        _offlineBanner.Append(retryButton);
        _offlineBanner.Visible = false;
        content.Append(_offlineBanner);

        _providerButtons = new BravelyProviderButtons(_providerStyle) { MarginTop = 6 };
        // Checked again here because the inner buttons only know about busy; offline state exists
        // only on this screen.
        _providerButtons.ProviderTapped += (_, p) =>
        {
            if (!_isBusy && !_isOffline) ProviderTapped?.Invoke(this, p);
        };
        content.Append(_providerButtons);

        _accountAwarePanel = GtkUi.Box(Orientation.Vertical, 10);
        _accountAwarePanel.MarginTop = 6;
        _accountAwarePanel.Halign = Align.Center;
        _signedInLabel = new Label { Halign = Align.Center, Wrap = true, Justify = Justification.Center };
        _signedInLabel.AddCssClass("muted");
        _accountAwarePanel.Append(_signedInLabel);
        _continueToPlansButton = Button.NewWithLabel("Continue to Plans");
        _continueToPlansButton.AddCssClass("cta-loud");
        _continueToPlansButton.Hexpand = true;
        _continueToPlansButton.OnClicked += (_, _) =>
        {
            // Raised only when ApplyVisuals would show and enable this panel, that is with a
            // non-blank email and no sign-in running; the same rule guards the other panel button.
            if (!_isBusy && !string.IsNullOrWhiteSpace(_signedInEmail))
                ContinueToPlansRequested?.Invoke(this, EventArgs.Empty);
        };
        _accountAwarePanel.Append(_continueToPlansButton);
        _useDifferentAccountButton = Button.NewWithLabel("Use a different account");
        _useDifferentAccountButton.AddCssClass("flat");
        _useDifferentAccountButton.AddCssClass("muted");
        _useDifferentAccountButton.OnClicked += (_, _) =>
        {
            if (!_isBusy && !string.IsNullOrWhiteSpace(_signedInEmail))
                UseDifferentAccountRequested?.Invoke(this, EventArgs.Empty);
        };
        _accountAwarePanel.Append(_useDifferentAccountButton);
        _accountAwarePanel.Visible = false;
        content.Append(_accountAwarePanel);

        _errorLabel = new Label { Halign = Align.Center, Wrap = true, Justify = Justification.Center };
        _errorLabel.AddCssClass("error-text");
        _errorLabel.Visible = false;
        content.Append(_errorLabel);

        _busyRow = GtkUi.Box(Orientation.Horizontal, 8);
        _busyRow.Halign = Align.Center;
        _spinner = new Spinner();
        _busyLabel = new Label();
        _busyLabel.AddCssClass("muted");
        _busyRow.Append(_spinner);
        _busyRow.Append(_busyLabel);
        _busyRow.Visible = false;
        content.Append(_busyRow);

        _cancelButton = Button.NewWithLabel("Cancel sign-in");
        _cancelButton.AddCssClass("flat");
        _cancelButton.AddCssClass("muted");
        _cancelButton.Halign = Align.Center;
        _cancelButton.Visible = false;
        _cancelButton.OnClicked += (_, _) =>
        {
            // Disabling the button at once stops a second click from raising CancelRequested
            // again. It is re-enabled only when IsBusy next goes from false to true.
            if (_isBusy && !_isOffline)
            {
                _cancelButton.Sensitive = false;
                CancelRequested?.Invoke(this, EventArgs.Empty);
            }
        };
        content.Append(_cancelButton);

        var legalRow = GtkUi.Box(Orientation.Horizontal, 6);
        legalRow.Halign = Align.Center;
        legalRow.MarginTop = 8;
        _privacyButton = MakeLinkButton("Privacy");
        // The lambda reads _privacyUri when clicked, so later PrivacyUri assignments take effect
        // without rewiring; the Terms link works the same way.
        _privacyButton.OnClicked += (_, _) => OpenUrl(_privacyUri);
        var dot = new Label();
        dot.AddCssClass("muted");
        dot.SetText("·");
        _termsButton = MakeLinkButton("Terms");
        _termsButton.OnClicked += (_, _) => OpenUrl(_termsUri);
        legalRow.Append(_privacyButton);
        legalRow.Append(dot);
        legalRow.Append(_termsButton);
        var dot2 = new Label();
        dot2.AddCssClass("muted");
        dot2.SetText("·");
        legalRow.Append(dot2);
        legalRow.Append(GtkManualReport.Create(this, _reportAction, null, new Gtk.Widget[] { dot2 }));
        content.Append(legalRow);

        Append(content);
        ApplyVisuals();

        // Each map calls _impression.Fire with whatever Journey and OnShown hold at that moment,
        // so both should be set before the screen is shown.
        OnMap += (_, _) => _impression.Fire(Journey, OnShown, journey => journey.EmitLoginScreenShown());
    }

    /// <summary>
    /// Null strings are stored as empty. An empty value line is hidden, while an empty name just
    /// shows a blank heading.
    /// </summary>
    public string AppName { get => _appName; set { _appName = value ?? string.Empty; ApplyVisuals(); } }
    public string ValueLine { get => _valueLine; set { _valueLine = value ?? string.Empty; ApplyVisuals(); } }
    public Texture? AppIcon { get => _appIcon; set { _appIcon = value; ApplyVisuals(); } }
    public BravelyProviderButtonStyle ProviderStyle
    {
        get => _providerStyle;
        set
        {
            _providerStyle = value ?? BravelyProviderButtonStyle.Dark("#0DA6E8");
            // Pushes the style into the nested buttons, which reapply their own CSS and icons.
            _providerButtons.ProviderStyle = _providerStyle;
            ApplyVisuals();
        }
    }

    public string? SignedInEmail { get => _signedInEmail; set { _signedInEmail = value; ApplyVisuals(); } }
    public bool IsBusy
    {
        get => _isBusy;
        set
        {
            // Only a false-to-true change re-enables Cancel, so setting IsBusy to true a second
            // time does not undo a cancel already under way.
            var wasBusy = _isBusy;
            _isBusy = value;
            if (value && !wasBusy) _cancelButton.Sensitive = true;
            ApplyVisuals();
        }
    }

    public string BusyText { get => _busyText; set { _busyText = value ?? string.Empty; ApplyVisuals(); } }
    public string? ErrorMessage { get => _errorMessage; set { _errorMessage = value; ApplyVisuals(); } }
    public bool IsOffline { get => _isOffline; set { _isOffline = value; ApplyVisuals(); } }

    private string _privacyUri = DefaultPrivacyUri;
    private string _termsUri = DefaultTermsUri;
    /// <summary>
    /// A null or blank value restores the default instead of storing an empty link.
    /// </summary>
    public string PrivacyUri { get => _privacyUri; set => _privacyUri = string.IsNullOrWhiteSpace(value) ? DefaultPrivacyUri : value; }
    public string TermsUri { get => _termsUri; set => _termsUri = string.IsNullOrWhiteSpace(value) ? DefaultTermsUri : value; }

    private static Button MakeLinkButton(string label)
    {
        var button = Button.NewWithLabel(label);
        button.AddCssClass("flat");
        button.AddCssClass("muted");
        return button;
    }

    /// <summary>
    /// Rebuilds the whole screen from fields each time, so setters can run in any order. For
    /// example, with SignedInEmail set and IsOffline true, accountAware is false. The provider
    /// buttons, the signed-in panel and any error are then hidden, and only the offline banner
    /// shows; clearing IsOffline brings the panel back.
    /// </summary>
    private void ApplyVisuals()
    {
        _nameLabel.SetText(_appName);
        _valueLabel.SetText(_valueLine);
        _valueLabel.Visible = !string.IsNullOrWhiteSpace(_valueLine);

        if (_appIcon is { } texture)
        {
            _iconImage.SetFromPaintable(texture);
            _iconImage.Visible = true;
        }
        else
        {
            _iconImage.Visible = false;
        }

        var accountAware = !string.IsNullOrWhiteSpace(_signedInEmail) && !_isOffline;
        // Busy is mirrored into the provider buttons even when they are hidden, so they are
        // already greyed out if they reappear.
        _providerButtons.IsBusy = _isBusy;
        _providerButtons.Visible = !_isOffline && !accountAware;
        _accountAwarePanel.Visible = accountAware;
        if (accountAware)
        {
            _signedInLabel.SetText("Signed in as " + _signedInEmail + " · No active plan found");
            // Sensitivity is refreshed only while the panel is shown. When hidden, the panel
            // buttons keep their last value, but their click handlers still check _isBusy.
            _continueToPlansButton.Sensitive = !_isBusy;
            _useDifferentAccountButton.Sensitive = !_isBusy;
        }

        _busyLabel.SetText(_busyText);
        _busyRow.Visible = _isBusy && !_isOffline && !string.IsNullOrWhiteSpace(_busyText);
        if (_isBusy && !_isOffline) _spinner.Start(); else _spinner.Stop();
        // Cancel shows only if a handler is attached when this runs. Subscribe to CancelRequested
        // before IsBusy becomes true, or the button stays hidden until the next state change.
        _cancelButton.Visible = _isBusy && !_isOffline && CancelRequested is not null;
        _errorLabel.SetText(_errorMessage ?? string.Empty);
        // While offline the error is hidden, leaving the banner as the only message.
        _errorLabel.Visible = !string.IsNullOrWhiteSpace(_errorMessage) && !_isOffline;
        _offlineBanner.Visible = _isOffline;
    }

    /// <summary>
    /// Opens the link with the platform's opener: shell execute on Windows, open on macOS and
    /// xdg-open elsewhere. The URL is passed as a single argument, and any exception, such as a
    /// missing opener, is caught so a click never throws into the GTK handler.
    /// </summary>
    private static void OpenUrl(string url)
    {
        try
        {
            if (string.IsNullOrWhiteSpace(url)) return;
            if (OperatingSystem.IsWindows()) { Process.Start(new ProcessStartInfo { FileName = url, UseShellExecute = true }); return; }
            if (OperatingSystem.IsMacOS()) { Process.Start(new ProcessStartInfo("open") { ArgumentList = { url } }); return; }
            Process.Start(new ProcessStartInfo("xdg-open") { ArgumentList = { url } });
        }
        catch { }
    }
}

public sealed class BravelyTrialChip : Box
{
    private readonly Label _text;
    private readonly Button _seeOffers;

    private TimeSpan _remaining;
    private OfferTheme _theme;
    private ResolvedOfferScreens? _screens;
    private bool? _hostIsLight;
    /// <summary>
    /// The palette last written as CSS; null before the first ApplyTheme.
    /// </summary>
    private TrialChipPalette? _appliedPalette;

    public event EventHandler? SeeOffersRequested;

    public BravelyTrialChip(OfferTheme? theme = null) : base(GtkUi.NoArgs)
    {
        GtkUi.ConfigureBox(this, Orientation.Horizontal, 8);
        // A null theme falls back to OfferTheme.For with an empty string, the same fallback the
        // AppTheme setter uses.
        _theme = theme ?? OfferTheme.For(string.Empty);
        Halign = Align.Start;
        Valign = Align.Center;

        _text = new Label { Valign = Align.Center };
        _text.AddCssClass("status");
        Append(_text);

        _seeOffers = Button.NewWithLabel("See offers");
        _seeOffers.AddCssClass("flat");
        _seeOffers.Valign = Align.Center;
        _seeOffers.OnClicked += (_, _) => SeeOffersRequested?.Invoke(this, EventArgs.Empty);
        Append(_seeOffers);

        ApplyTheme();
        ApplyVisuals();
    }

    public TimeSpan Remaining
    {
        get => _remaining;
        set { _remaining = value; ApplyVisuals(); }
    }

    public OfferTheme AppTheme
    {
        get => _theme;
        set { _theme = value ?? OfferTheme.For(string.Empty); ApplyTheme(); }
    }

    /// <summary>Host-surface luminance override (see <see cref="GtkUi.IsLightSurface"/>).</summary>
    public bool? HostIsLight
    {
        get => _hostIsLight;
        set { _hostIsLight = value; ApplyTheme(); }
    }

    public ResolvedOfferScreens? Screens
    {
        get => _screens;
        set { _screens = value; ApplyVisuals(); }
    }

    /// <summary>
    /// Goes through Remaining so the label and tooltip refresh.
    /// </summary>
    public void UpdateRemaining(TimeSpan remaining) => Remaining = remaining;

    private void ApplyTheme()
    {
        // An explicit HostIsLight overrides GtkUi.IsLightSurface; null defers to it.
        var palette = TrialChipPalette.For(_theme, _hostIsLight ?? GtkUi.IsLightSurface);
        // Skips re-adding CSS when the new palette compares equal to the one already applied. This
        // happens, for example, when HostIsLight is set to the same value the surface check
        // already gave.
        if (palette == _appliedPalette) return;
        _appliedPalette = palette;

        // All three rules go in at priority 800. The 999px radius rounds the chip into a pill at
        // any height.
        GtkUi.AddInlineCss(this,
            $"* {{ background-image:none; background-color:{palette.Fill}; border:1px solid {palette.Edge}; " +
            $"border-radius:999px; padding:2px 10px; }}",
            priority: 800u);
        GtkUi.AddInlineCss(_text, $"* {{ color:{palette.Ink}; font-size:11px; }}", priority: 800u);
        GtkUi.AddInlineCss(_seeOffers,
            $"* {{ background:none; background-image:none; box-shadow:none; border:none; color:{palette.LinkInk}; }}",
            priority: 800u);
    }

    private void ApplyVisuals()
    {
        // When resolved screens are set, they supply the label and the button text, and the
        // tooltip repeats the label. Without them, the text falls back to OnboardingCopy and "See
        // offers". If ChipLabel returns null, OnboardingCopy.ChipText is used for the label.
        var label = _screens?.ChipLabel(_remaining) ?? OnboardingCopy.ChipText(_remaining);
        _text.SetText(label);
        _seeOffers.SetLabel(_screens?.Chip.SeeOffers ?? "See offers");
        SetTooltipText(_screens is null
            ? OnboardingCopy.TrialTooltip(_remaining)
            : label);
    }
}

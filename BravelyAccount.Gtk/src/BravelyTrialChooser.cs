using System;
using System.Linq;
using GObject;
using Gdk;
using Gtk;

using BravelyAccount.Diagnostics;
using BravelyAccount.Offer;
using BravelyAccount.Onboarding;

namespace BravelyAccountGtk;

/// <summary>
/// The trial chooser: <b>See Offers Now</b> and <b>Try Now, No Card Required</b> on one surface.
/// <para>
/// When the app name is empty and no icon is set, neither is shown; the body then carries
/// the wording. Terms, Privacy and Quit sit in the footer. Once the page is mapped with no
/// account, it asks the host once to route to the sign-in page. "Use a different account"
/// and "Sign out" are shown only once an account is known.
/// </para>
/// </summary>
public sealed partial class BravelyTrialChooser : Box
{
    // Sized in pixels.
    const int IconPixelSize = 48;

    readonly Image _iconImage;
    readonly Label _nameLabel;
    readonly Label _bodyLabel;
    readonly Button _seeOffers;
    readonly Button _tryNow;
    readonly Label _tryNowTag;
    /// <summary>
    /// Not readonly, unlike the other controls, though it is only assigned in the constructor.
    /// </summary>
    Label _tryNowLabel;
    readonly Label _errorLabel;
    readonly Label _signedInLabel;
    readonly Button _useDifferentAccount;
    readonly Button _restorePurchases;
    readonly Button _terms;
    readonly Button _privacy;
    readonly Button _quit;
    readonly Button _signOut;
    Box _doors;
    readonly ManualReportAction _reportAction = GtkManualReport.NewAction();

    Texture? _appIcon;
    string _appName = string.Empty;
    OfferTheme _theme;
    /// <summary>The product's own offer screens, when resolved.</summary>
    ResolvedOfferScreens? _screens;
    /// <summary>The card-free trial door of the resolved screens, if any.</summary>
    ResolvedOfferScreens.ChooserDoor? NoCardDoor =>
        _screens?.Chooser.Doors.FirstOrDefault(d => d.Kind == ResolvedOfferScreens.DoorKind.NoCardTrial);
    /// <summary>Whether the trial door is shown: the host flag AND the resolved screens.</summary>
    bool TryNowShown => _tryNowAvailable && (_screens is null || NoCardDoor is not null);
    bool _tryNowAvailable = true;
    string? _signedInEmail;
    bool? _isSignedIn;
    bool _showQuit = true;
    bool _isBusy;
    bool _signInRouted;
    bool _mapped;
    readonly BravelySurfaceImpression _impression = new();

    string? _errorMessage;

    /// <summary>Fires after this view has entered view.</summary>
    public Action? OnShown { get; set; }

    /// <summary>The "See Offers Now" door was chosen.</summary>
    public event EventHandler? SeeOffersRequested;

    /// <summary>The "Try Now, No Card Required" door was chosen.</summary>
    public event EventHandler? TryNowRequested;

    public event EventHandler? UseDifferentAccountRequested;
    public event EventHandler? RestorePurchasesRequested;
    public event EventHandler? TermsRequested;
    public event EventHandler? PrivacyRequested;
    public event EventHandler? QuitRequested;
    public event EventHandler? SignOutRequested;

    /// <summary>
    /// Raised ONCE, the first time this page is shown with no account signed in — so the
    /// host routes to the shared sign-in page BEFORE any purchase door.
    /// </summary>
    public event EventHandler? SignInRequired;

    public BravelyTrialChooser(OfferTheme? theme = null) : base(GtkUi.NoArgs)
    {
        GtkUi.ConfigureBox(this, Orientation.Vertical, 0);
        _theme = theme ?? OfferTheme.For(string.Empty);

        Halign = Align.Center;
        Valign = Align.Center;
        Hexpand = true;
        Vexpand = true;

        var card = GtkUi.Box(Orientation.Vertical, 14);
        card.WidthRequest = 420;
        card.MarginStart = 24;
        card.MarginEnd = 24;
        card.MarginTop = 20;
        card.MarginBottom = 20;
        _iconImage = new Image { Halign = Align.Center };
        _iconImage.SetPixelSize(IconPixelSize);
        _iconImage.Visible = false;
        card.Append(_iconImage);

        _nameLabel = new Label { Halign = Align.Center };
        _nameLabel.AddCssClass("h2");
        card.Append(_nameLabel);

        _bodyLabel = new Label { Halign = Align.Center, Wrap = true, Justify = Justification.Center, MaxWidthChars = 46 };
        _bodyLabel.AddCssClass("muted");
        card.Append(_bodyLabel);

        // BOTH offer doors on one surface.
        _doors = GtkUi.Box(Orientation.Vertical, 10);
        _doors.MarginTop = 6;

        // The LOUD door.
        _seeOffers = Button.NewWithLabel("See Offers Now");
        _seeOffers.AddCssClass("cta-loud");
        _seeOffers.Hexpand = true;
        _seeOffers.OnClicked += (_, _) =>
        {
            // The click is re-checked against the busy state because the handler can still fire
            // between IsBusy changing and ApplyVisuals updating Sensitive.
            if (!TrialChooserPolicy.CanStartPurchase(_isBusy)) return;
            Journey?.EmitTrialChooserChoice(TrialChooserChoice.SeeOffers);
            SeeOffersRequested?.Invoke(this, EventArgs.Empty);
        };
        _doors.Append(_seeOffers);

        // The GHOST door — the card-free alternative.
        _tryNow = new Button { Hexpand = true };
        _tryNow.AddCssClass("cta-ghost");
        var tryRow = GtkUi.Box(Orientation.Horizontal, 8);
        tryRow.Halign = Align.Center;
        _tryNowLabel = Label.New("Try Now, No Card Required");
        _tryNowTag = new Label { Valign = Align.Center };
        _tryNowTag.AddCssClass("pill");
        // The tag text is fixed and does not come from the resolved screens.
        _tryNowTag.SetText("24 HOURS");
        tryRow.Append(_tryNowLabel);
        tryRow.Append(_tryNowTag);
        _tryNow.SetChild(tryRow);
        _tryNow.SetTooltipText("Try Now, No Card Required");
        _tryNow.OnClicked += (_, _) =>
        {
            if (!TrialChooserPolicy.CanStartPurchase(_isBusy)) return;
            Journey?.EmitTrialChooserChoice(TrialChooserChoice.TryNow);
            TryNowRequested?.Invoke(this, EventArgs.Empty);
        };
        _doors.Append(_tryNow);
        card.Append(_doors);

        _errorLabel = new Label { Halign = Align.Center, Wrap = true, Justify = Justification.Center, MaxWidthChars = 46 };
        _errorLabel.AddCssClass("error-text");
        _errorLabel.Visible = false;
        card.Append(_errorLabel);

        var accountRow = GtkUi.Box(Orientation.Horizontal, 8);
        accountRow.Halign = Align.Center;
        accountRow.MarginTop = 10;
        _signedInLabel = new Label { Valign = Align.Center };
        _signedInLabel.AddCssClass("muted");
        _signedInLabel.AddCssClass("status");
        _signedInLabel.Visible = false;

        _useDifferentAccount = MakeLinkButton("Use a different account");
        _useDifferentAccount.OnClicked += (_, _) => UseDifferentAccountRequested?.Invoke(this, EventArgs.Empty);

        _restorePurchases = MakeLinkButton("Sync purchases");
        _restorePurchases.OnClicked += (_, _) => RestorePurchasesRequested?.Invoke(this, EventArgs.Empty);

        accountRow.Append(_signedInLabel);
        accountRow.Append(_useDifferentAccount);
        accountRow.Append(_restorePurchases);
        card.Append(accountRow);

        // Always built; visibility driven by ApplyVisuals.
        var footerRow = GtkUi.Box(Orientation.Horizontal, 8);
        footerRow.Halign = Align.Center;
        _terms = MakeLinkButton("Terms");
        _terms.OnClicked += (_, _) => TermsRequested?.Invoke(this, EventArgs.Empty);
        _privacy = MakeLinkButton("Privacy");
        _privacy.OnClicked += (_, _) => PrivacyRequested?.Invoke(this, EventArgs.Empty);
        _quit = MakeLinkButton("Quit");
        _quit.OnClicked += (_, _) => QuitRequested?.Invoke(this, EventArgs.Empty);
        _signOut = MakeLinkButton("Sign out");
        _signOut.OnClicked += (_, _) => SignOutRequested?.Invoke(this, EventArgs.Empty);
        footerRow.Append(_terms);
        footerRow.Append(_privacy);
        footerRow.Append(_quit);
        footerRow.Append(_signOut);
        // The manual problem report.
        footerRow.Append(GtkManualReport.Create(this, _reportAction));
        card.Append(footerRow);

        Append(card);
        ApplyTheme();
        ApplyVisuals();

        // Routing waits for MAP: record the impression, then route if signed out.
        OnMap += (_, _) =>
        {
            // _mapped must be set before RouteWhenSignedOut runs, or the map-time call would
            // return early and a page shown signed out would never route.
            _mapped = true;
            // The impression is recorded before routing, so the shown event is emitted even when
            // the page immediately hands off to sign-in.
            _impression.Fire(Journey, OnShown, j => j.EmitTrialChooserShown(TryNowShown));
            RouteWhenSignedOut();
        };
    }

    /// <summary>The host's lifecycle recorder (null → no-op).</summary>
    public BravelyJourney? Journey { get; set; }

    /// <summary>The app name; empty hides the name label.</summary>
    public string AppName
    {
        get => _appName;
        set
        {
            // A null name is stored as empty, so the name label is hidden and ApplyVisuals never
            // sees null.
            _appName = value ?? string.Empty;
            ApplyVisuals();
        }
    }

    /// <summary>The icon to show on this page; null hides it.</summary>
    public Texture? AppIcon
    {
        get => _appIcon;
        set
        {
            _appIcon = value;
            ApplyVisuals();
        }
    }

    /// <summary>The product's colours; null falls back to the default.</summary>
    public OfferTheme AppTheme
    {
        get => _theme;
        set
        {
            // Null falls back to the same default theme the constructor uses.
            _theme = value ?? OfferTheme.For(string.Empty);
            ApplyTheme();
        }
    }

    /// <summary>Whether a card-free trial is offered; false hides the trial door.</summary>
    public bool TryNowAvailable
    {
        get => _tryNowAvailable;
        set
        {
            _tryNowAvailable = value;
            ApplyVisuals();
        }
    }

    public string? SignedInEmail
    {
        get => _signedInEmail;
        set
        {
            _signedInEmail = value;
            ApplyVisuals();
            // Changing the email can make a mapped page signed out, so routing is re-checked here
            // as well as on map.
            RouteWhenSignedOut();
        }
    }

    /// <summary>
    /// The signed-in state that gates "Use a different account" and "Sign out",
    /// independent of <see cref="SignedInEmail"/>. <c>null</c> = unknown.
    /// </summary>
    public bool? IsSignedIn
    {
        get => _isSignedIn;
        set
        {
            _isSignedIn = value;
            ApplyVisuals();
            // Setting false or null on a mapped page with no email triggers the one-time sign-in
            // route.
            RouteWhenSignedOut();
        }
    }

    /// <summary>
    /// The account test combines the explicit flag and the email, so either can establish an
    /// account; which one wins is left to TrialChooserPolicy.
    /// </summary>
    bool HasAccount => TrialChooserPolicy.HasAccount(_isSignedIn, _signedInEmail);

    /// <summary>
    /// Once the page is mapped with no account: route to the shared sign-in page ONCE.
    /// </summary>
    void RouteWhenSignedOut()
    {
        // Routes at most once per instance: _signInRouted is never reset, so signing out again
        // after an account was known does not route a second time. Before the first map nothing
        // happens, and the OnMap handler retries once the page is visible.
        if (_signInRouted || HasAccount || !_mapped) return;
        _signInRouted = true;
        // Unhandled (a caller driving this view directly) keeps the reachable account control.
        if (SignInRequired is { } route) route(this, EventArgs.Empty);
        else UseDifferentAccountRequested?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>Whether the in-page Quit is offered.</summary>
    public bool ShowQuit
    {
        get => _showQuit;
        set
        {
            _showQuit = value;
            ApplyVisuals();
        }
    }

    public bool IsBusy
    {
        get => _isBusy;
        set
        {
            _isBusy = value;
            ApplyVisuals();
        }
    }

    public string? ErrorMessage
    {
        get => _errorMessage;
        set
        {
            _errorMessage = value;
            ApplyVisuals();
        }
    }

    // Recolours the doors from the theme with inline CSS.
    void ApplyTheme()
    {
        // Each call adds inline CSS from the current theme, so ApplyTheme runs on construction and
        // again whenever AppTheme is set.
        GtkUi.AddInlineCss(_seeOffers, $"* {{ background-image:none; background-color:{_theme.Accent}; color:{"#0B0716"}; }}");
        GtkUi.AddInlineCss(_tryNow, $"* {{ background:transparent; background-image:none; color:{_theme.Ink(OfferInkRole.Strong, GtkUi.IsLightSurface)}; " +
            $"border:1px solid {_theme.Stroke(OfferInkRole.Strong, GtkUi.IsLightSurface)}; }}");
        GtkUi.AddInlineCss(_tryNowTag, $"* {{ background-image:none; background-color:{_theme.Cyan}; color:{"#0B0716"}; }}");
    }

    /// <summary>
    /// The product's own offer screens, resolved by the host and assigned here.
    /// </summary>
    public ResolvedOfferScreens? Screens
    {
        get => _screens;
        set
        {
            _screens = value;
            ApplyVisuals();
        }
    }

    /// <summary>Gives a door the loud or the ghost style.</summary>
    static void SetDoorClass(Button button, bool primary)
    {
        // Removing the opposite class first keeps a door from carrying both styles when it is
        // restyled.
        button.RemoveCssClass(primary ? "cta-ghost" : "cta-loud");
        button.AddCssClass(primary ? "cta-loud" : "cta-ghost");
    }

    void ApplyVisuals()
    {
        // Screens are applied first so the body, labels and trial visibility below read the
        // current _screens.
        ApplyScreens();
        _nameLabel.SetText(_appName);
        _nameLabel.Visible = !string.IsNullOrWhiteSpace(_appName);
        if (_appIcon is { } icon)
        {
            _iconImage.SetFromPaintable(icon);
            _iconImage.Visible = true;
        }
        else
        {
            _iconImage.Visible = false;
        }
        // Resolved screens supply the body text; without them the built-in wording is derived from
        // the app name, which may be empty.
        _bodyLabel.SetText(_screens?.Chooser.Body ?? OnboardingCopy.ChooserBody(_appName));
        _tryNow.Visible = TryNowShown;
        _errorLabel.SetText(_errorMessage ?? string.Empty);
        _errorLabel.Visible = !string.IsNullOrWhiteSpace(_errorMessage);
        // The text is only built for a non-blank email, so SignedIn never receives null or
        // whitespace; the chrome labels come from the screens when present, else the built-ins.
        _signedInLabel.SetText(string.IsNullOrWhiteSpace(_signedInEmail) ? string.Empty : (_screens?.Labels ?? OfferChromeLabels.Builtin).SignedIn(_signedInEmail));
        _signedInLabel.Visible = !string.IsNullOrWhiteSpace(_signedInEmail);
        // These follow HasAccount rather than the email, so an account known only through
        // IsSignedIn still gets "Use a different account" and "Sign out".
        _useDifferentAccount.Visible = HasAccount;
        _signOut.Visible = HasAccount;
        _quit.Visible = _showQuit;

        // Purchase doors and the leave-type controls use separate policy checks, so their enabling
        // can differ while busy. Terms, Privacy and Quit are never disabled here.
        _seeOffers.Sensitive = TrialChooserPolicy.CanStartPurchase(_isBusy);
        _tryNow.Sensitive = TrialChooserPolicy.CanStartPurchase(_isBusy);
        _useDifferentAccount.Sensitive = TrialChooserPolicy.CanLeave(_isBusy);
        _restorePurchases.Sensitive = TrialChooserPolicy.CanLeave(_isBusy);
        _signOut.Sensitive = TrialChooserPolicy.CanLeave(_isBusy);
    }

    static Button MakeLinkButton(string label)
    {
        var button = Button.NewWithLabel(label);
        button.AddCssClass("flat");
        button.AddCssClass("muted");
        return button;
    }
}

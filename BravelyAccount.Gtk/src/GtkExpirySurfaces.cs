/*
 * Two GTK boxes shown around the end of a trial. BravelyTrialExpiryChooser shows the trial-is-up
 * screen with See Offers, a one-time extend door, an error line, Quit and a manual-report footer.
 * Most of its setters end in ApplyVisuals, which rereads the resolved screen copy through
 * ApplyScreens and recomputes visibility and sensitivity from the busy flag. Extending either
 * raises ExtendRequested or, when ExtendHandler is set, runs that handler asynchronously and posts
 * the resulting state back to the UI dispatcher. BravelyTrialNudge wraps a BravelyOfferView with a
 * headline and a keep-trying row, forwarding slot purchases and recording choices on the journey;
 * both boxes report being shown through a surface impression when mapped.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using global::Gtk;
using BravelyAccount;
using BravelyAccount.Diagnostics;
using BravelyAccount.Offer;
using BravelyAccount.Onboarding;
using Align = global::Gtk.Align;
using Box = global::Gtk.Box;
using Button = global::Gtk.Button;
using Justification = global::Gtk.Justification;
using Label = global::Gtk.Label;
using Orientation = global::Gtk.Orientation;
using Widget = global::Gtk.Widget;

namespace BravelyAccountGtk;

/// <summary>
/// State lives in the private fields, and ApplyTheme and ApplyVisuals refresh the widgets from
/// them, so new state should go through a setter that calls one of those two methods.
/// </summary>
public sealed class BravelyTrialExpiryChooser : Box
{
    private readonly Label _nameLabel;
    private readonly Label _headline;
    private readonly Label _subhead;
    private readonly Button _seeOffers;
    private readonly Button _extend;
    private readonly Label _extendLabel;
    private readonly Label _extendTag;
    private readonly Label _errorLabel;
    private readonly Button _quit;
    private readonly Box _footerRow;
    private readonly Button _report;
    private readonly global::Gtk.Box _doors;
    private readonly BravelySurfaceImpression _impression = new();
    /// <summary>
    /// Its IsVisible, together with _showQuit, decides whether the footer row is shown.
    /// </summary>
    private readonly ManualReportAction _reportAction = GtkManualReport.NewAction();
    private OfferTheme _theme;
    private bool _isBusy;
    private string _appName = string.Empty;
    private string _errorMessage;
    private bool _extensionAvailable = true;
    private bool _showQuit = true;
    private ResolvedOfferScreens _screens;

    public event EventHandler SeeOffersRequested;
    public event EventHandler QuitRequested;
    public event EventHandler ExtendRequested;
    public event EventHandler<TrialExtensionResult> ExtendCompleted;

    public BravelyTrialExpiryChooser(OfferTheme theme = null) : base(GtkUi.NoArgs)
    {
        GtkUi.ConfigureBox(this, Orientation.Vertical, 0);
        // A null theme falls back to OfferTheme.For(string.Empty), the same fallback the AppTheme
        // setter uses.
        _theme = theme ?? OfferTheme.For(string.Empty);
        Halign = Align.Center;
        Valign = Align.Center;
        Hexpand = true;
        Vexpand = true;

        var column = GtkUi.Box(Orientation.Vertical, 12);
        column.WidthRequest = 420;
        column.MarginStart = 24;
        column.MarginEnd = 24;
        column.MarginTop = 20;
        column.MarginBottom = 20;

        _nameLabel = new Label { Halign = Align.Center };
        _nameLabel.AddCssClass("muted");
        _nameLabel.AddCssClass("status");
        column.Append(_nameLabel);

        _headline = new Label { Halign = Align.Center, Wrap = true, Justify = Justification.Center, MaxWidthChars = 40 };
        _headline.AddCssClass("h1");
        _headline.SetText("Your 24-hour trial is up.");
        column.Append(_headline);

        _subhead = new Label { Halign = Align.Center, Wrap = true, Justify = Justification.Center, MaxWidthChars = 44 };
        _subhead.AddCssClass("muted");
        _subhead.SetText("Everything you made is still here.");
        column.Append(_subhead);

        _doors = GtkUi.Box(Orientation.Vertical, 10);
        _doors.MarginTop = 8;

        _seeOffers = Button.NewWithLabel("See Offers");
        _seeOffers.AddCssClass("cta-loud");
        _seeOffers.Hexpand = true;
        _seeOffers.OnClicked += (_, _) =>
        {
            // This repeats the sensitivity rule from ApplyVisuals, so a click that arrives while
            // busy does nothing.
            if (!TrialChooserPolicy.CanStartPurchase(_isBusy)) { return; }
            Journey?.EmitTrialExpiryChoice(TrialExpiryChoice.SeeOffers);
            SeeOffersRequested?.Invoke(this, EventArgs.Empty);
        };
        _doors.Append(_seeOffers);

        _extend = new Button { Hexpand = true };
        _extend.AddCssClass("cta-ghost");
        var extendContent = GtkUi.Box(Orientation.Horizontal, 8);
        extendContent.Halign = Align.Center;
        var extendLabel = _extendLabel = Label.New("+24 Hours");
        _extendTag = new Label { Valign = Align.Center };
        _extendTag.AddCssClass("pill");
        _extendTag.SetText("1 time only");
        extendContent.Append(extendLabel);
        extendContent.Append(_extendTag);
        _extend.SetChild(extendContent);
        _extend.SetTooltipText("+24 Hours");
        _extend.OnClicked += (_, _) =>
        {
            // Extend also requires ExtendShown, so a hidden door cannot fire. Without an
            // ExtendHandler the host receives ExtendRequested and does the work. With one, the
            // chooser runs the handler itself and discards the task, because failures are captured
            // inside RunExtendAsync.
            if (!TrialChooserPolicy.CanStartPurchase(_isBusy) || !ExtendShown) { return; }
            Journey?.EmitTrialExpiryChoice(TrialExpiryChoice.Extend);
            var handler = ExtendHandler;
            if (handler is null) { ExtendRequested?.Invoke(this, EventArgs.Empty); return; }
            _ = RunExtendAsync(handler);
        };
        _doors.Append(_extend);
        column.Append(_doors);

        _errorLabel = new Label { Halign = Align.Center, Wrap = true, Justify = Justification.Center, MaxWidthChars = 46 };
        _errorLabel.AddCssClass("error-text");
        _errorLabel.Visible = false;
        column.Append(_errorLabel);

        _quit = Button.NewWithLabel("Quit");
        _quit.AddCssClass("flat");
        _quit.AddCssClass("muted");
        _quit.OnClicked += (_, _) => { if (_showQuit) { QuitRequested?.Invoke(this, EventArgs.Empty); } };

        _footerRow = GtkUi.Box(Orientation.Horizontal, 8);
        _footerRow.Halign = Align.Center;
        _footerRow.MarginTop = 10;
        _footerRow.Append(_quit);
        // UpdateFooterRow is passed in as the callback, so the footer row's visibility is
        // recomputed from the report action's state.
        _report = GtkManualReport.Create(this, _reportAction, UpdateFooterRow);
        _footerRow.Append(_report);
        column.Append(_footerRow);

        Append(column);

        // ApplyVisuals replaces the default texts set above with the screen copy, or with the same
        // defaults when there are no screens.
        ApplyTheme();
        ApplyVisuals();
        // The shown event fires on map rather than at construction, so a Journey or OnShown
        // assigned after construction is still used.
        OnMap += (_, _) => _impression.Fire(Journey, OnShown, journey => journey.EmitTrialExpiryChooserShown());
    }

    public Func<CancellationToken, Task<TrialExtensionResult>> ExtendHandler { get; set; }

    public BravelyJourney Journey { get; set; }

    public Action OnShown { get; set; }

    public string AppName { get => _appName; set { _appName = value ?? string.Empty; ApplyVisuals(); } }

    public OfferTheme AppTheme { get => _theme; set { _theme = value ?? OfferTheme.For(string.Empty); ApplyTheme(); } }

    public bool ExtensionAvailable { get => _extensionAvailable; set { _extensionAvailable = value; ApplyVisuals(); } }

    public bool IsBusy { get => _isBusy; set { _isBusy = value; ApplyVisuals(); } }

    public string ErrorMessage { get => _errorMessage; set { _errorMessage = value; ApplyVisuals(); } }

    public bool ShowQuit { get => _showQuit; set { _showQuit = value; ApplyVisuals(); } }

    private void ApplyTheme()
    {
        // Theme colours are injected as inline CSS. Ink and stroke pick their variant from
        // GtkUi.IsLightSurface, and the text on the accent and cyan fills is fixed to #0B0716.
        GtkUi.AddInlineCss(_seeOffers,
            $"* {{ background-image:none; background-color:{_theme.Accent}; color:#0B0716; }}");
        GtkUi.AddInlineCss(_extend,
            $"* {{ background:transparent; background-image:none; color:{_theme.Ink(OfferInkRole.Primary, GtkUi.IsLightSurface)}; " +
            $"border:1px solid {_theme.Stroke(OfferInkRole.Primary, GtkUi.IsLightSurface)}; }}");
        GtkUi.AddInlineCss(_extendTag,
            $"* {{ background-image:none; background-color:{_theme.Cyan}; color:#0B0716; }}");
    }

    /// <summary>
    /// The Started state is posted first, and the handler is then awaited with no cancellation and
    /// with ConfigureAwait(false), so the continuation may run off the UI thread. A thrown
    /// exception is caught and handed to Resolve instead of propagating. ExtendCompleted is raised
    /// only for a non-null result, directly on whatever thread the continuation runs.
    /// </summary>
    private async Task RunExtendAsync(Func<CancellationToken, Task<TrialExtensionResult>> handler)
    {
        Apply(TrialExtendInteraction.Started());
        TrialExtensionResult result = null;
        Exception failure = null;
        try { result = await handler(CancellationToken.None).ConfigureAwait(false); }
        catch (Exception exception) { failure = exception; }
        Apply(TrialExtendInteraction.Resolve(result, failure));
        if (result is not null) { ExtendCompleted?.Invoke(this, result); }
    }

    private void Apply(TrialExtendPresentation state)
    {
        // Posting keeps widget changes on the UI thread. All three fields are written before the
        // single ApplyVisuals call, so the widgets never show a half-applied state.
        UiDispatcher.Post(() =>
        {
            _isBusy = state.IsBusy;
            _errorMessage = state.ErrorMessage;
            _extensionAvailable = state.ExtensionAvailable;
            ApplyVisuals();
        });
    }

    public ResolvedOfferScreens Screens { get => _screens; set { _screens = value; ApplyVisuals(); } }

    /// +24 h shows while an extension is available, unless the service leaves it out.
    private bool ExtendShown =>
        _extensionAvailable
        && (_screens is null
            || _screens.Expiry.Doors.Any(d => d.Kind == ResolvedOfferScreens.ExpiryDoorKind.Extend));

    private void ApplyScreens()
    {
        var expiry = _screens?.Expiry;
        var seeOffers = expiry?.Doors.FirstOrDefault(d => d.Kind == ResolvedOfferScreens.ExpiryDoorKind.SeeOffers);
        var extend = expiry?.Doors.FirstOrDefault(d => d.Kind == ResolvedOfferScreens.ExpiryDoorKind.Extend);
        _headline.SetText(expiry?.Headline ?? "Your 24-hour trial is up.");
        _subhead.SetText(expiry?.Sub ?? "Everything you made is still here.");
        _seeOffers.SetLabel(seeOffers?.Title ?? "See Offers");
        _extendLabel.SetText(extend?.Title ?? "+24 Hours");
        _extend.SetTooltipText(extend?.Title ?? "+24 Hours");
        // A door whose Tag is empty hides the pill, while a missing door or a null Tag keeps the
        // default text.
        var tag = extend?.Tag ?? "1 time only";
        _extendTag.SetText(tag ?? string.Empty);
        _extendTag.Visible = !string.IsNullOrEmpty(tag);
        _quit.SetLabel((_screens?.Labels ?? OfferChromeLabels.Builtin).Quit);

        // The service puts the extend door first when it wants to lead with it.
        bool extendFirst = expiry is { Doors.Count: 2 } && expiry.Doors[0].Kind == ResolvedOfferScreens.ExpiryDoorKind.Extend;
        // Passing null as the sibling moves the child to the first position. For example, doors
        // [Extend, SeeOffers] put extend first, while any other arrangement, including one door or
        // three doors, puts See Offers first.
        _doors.ReorderChildAfter(extendFirst ? _extend : _seeOffers, null);
    }

    /// <summary>
    /// This runs on every state change. ApplyScreens goes first so that the copy is current before
    /// visibility is decided.
    /// </summary>
    private void ApplyVisuals()
    {
        ApplyScreens();
        _nameLabel.SetText(_appName);
        _nameLabel.Visible = !string.IsNullOrWhiteSpace(_appName);

        _extend.Visible = ExtendShown;

        _errorLabel.SetText(_errorMessage ?? string.Empty);
        _errorLabel.Visible = !string.IsNullOrWhiteSpace(_errorMessage);

        // The footer is forced visible here when Quit shows, but UpdateFooterRow at the end
        // recomputes it through FooterRowShows, and that result is what stays.
        if (_showQuit)
        {
            _footerRow.Visible = true;
        }
        _quit.Visible = _showQuit;

        _seeOffers.Sensitive = TrialChooserPolicy.CanStartPurchase(_isBusy);
        _extend.Sensitive = TrialChooserPolicy.CanStartPurchase(_isBusy);
        // Quit uses its own CanLeave check instead of the purchase rule.
        _quit.Sensitive = TrialChooserPolicy.CanLeave(_isBusy);
        UpdateFooterRow();
    }

    private void UpdateFooterRow()
    {
        // This guard covers any call made before the footer row is assigned in the constructor.
        if (_footerRow is null) { return; }
        _footerRow.Visible = BravelyOffersPage.FooterRowShows(_showQuit, _reportAction.IsVisible);
    }
}

public sealed class BravelyTrialNudge : Box
{
    private readonly Label _headline;
    private readonly BravelyOfferView _view;
    private readonly Button _keepTrying;
    private readonly Label _remainingLabel;
    private readonly BravelySurfaceImpression _impression = new();
    private string _appName = string.Empty;
    private TimeSpan _remaining;
    private TimeSpan _trialAge;
    private bool _isBusy;
    private string _headlineOverride;
    private string _keepTryingText;

    /// <summary>
    /// Subscriptions go straight to the inner view. The nudge's own journey-logging handler, added
    /// in the constructor, is registered on the same view event.
    /// </summary>
    public event EventHandler<OfferSlotEventArgs> SlotPurchaseRequested
    {
        add => _view.SlotPurchaseRequested += value;
        remove => _view.SlotPurchaseRequested -= value;
    }

    public event EventHandler KeepTryingRequested;

    public BravelyTrialNudge(OfferTheme theme = null) : base(GtkUi.NoArgs)
    {
        GtkUi.ConfigureBox(this, Orientation.Vertical, 0);
        Hexpand = true;
        Vexpand = true;

        _headline = new Label { Halign = Align.Center, Wrap = true, Justify = Justification.Center, MaxWidthChars = 48, MarginStart = 16, MarginEnd = 16, MarginTop = 14 };
        _headline.AddCssClass("h1");
        Append(_headline);

        _view = new BravelyOfferView(theme);
        Append(_view);

        var keepRow = GtkUi.Box(Orientation.Horizontal, 10);
        keepRow.Halign = Align.Center;
        keepRow.MarginTop = 4;
        keepRow.MarginBottom = 14;
        _keepTrying = Button.NewWithLabel("Keep Trying for Free");
        _keepTrying.AddCssClass("cta-ghost");
        _keepTrying.OnClicked += (_, _) =>
        {
            // While busy, clicks are ignored, and ApplyVisuals also makes the button insensitive.
            if (_isBusy) { return; }
            Journey?.EmitTrialNudgeChoice(TrialNudgeChoice.KeepTrying);
            KeepTryingRequested?.Invoke(this, EventArgs.Empty);
        };
        _remainingLabel = new Label { Valign = Align.Center };
        _remainingLabel.AddCssClass("muted");
        keepRow.Append(_keepTrying);
        keepRow.Append(_remainingLabel);
        Append(keepRow);

        _view.SlotPurchaseRequested += (_, args) =>
        {
            // Each slot purchase request records both the Plans choice and the chosen slot's copy
            // on the journey.
            Journey?.EmitTrialNudgeChoice(TrialNudgeChoice.Plans);
            Journey?.EmitSlotSelected(args.Copy);
        };

        ApplyVisuals();
        // The shown event carries the trial age and remaining time as they are at map time, so
        // TrialAge and Remaining should be set before the widget is shown.
        OnMap += (_, _) => _impression.Fire(Journey, OnShown, journey => journey.EmitTrialNudgeShown(_trialAge, _remaining));
    }

    public BravelyJourney Journey { get; set; }

    public Action OnShown { get; set; }

    /// <summary>
    /// Unlike the other setters, this one does not refresh the visuals, because TrialAge is read
    /// only by the shown event.
    /// </summary>
    public TimeSpan TrialAge { get => _trialAge; set => _trialAge = value; }

    public string AppName { get => _appName; set { _appName = value ?? string.Empty; ApplyVisuals(); } }

    public IReadOnlyList<OfferSlotCopy> Slots { get => _view.Slots; set => _view.Slots = value; }

    public OfferTheme AppTheme { get => _view.AppTheme; set => _view.AppTheme = value; }

    public TimeSpan Remaining
    {
        get => _remaining;
        set
        {
            _remaining = value;
            ApplyVisuals();
        }
    }

    public OfferSlot? BusySlot { get => _view.BusySlot; set => _view.BusySlot = value; }

    public bool IsBusy
    {
        get => _isBusy;
        set
        {
            _isBusy = value;
            // The busy flag is mirrored into the view, so the slot buttons and the keep-trying
            // button follow the same state.
            _view.IsBusy = value;
            ApplyVisuals();
        }
    }

    /// <summary>
    /// The headline and keep-trying overrides persist until the next call. When the screen supplies
    /// null for either, ApplyVisuals falls back to the app-name headline or the default label.
    /// </summary>
    public void ApplyOfferScreens(ResolvedOfferScreens screens, IReadOnlyList<ResolvedOfferCard> cards)
    {
        ArgumentNullException.ThrowIfNull(screens);
        ArgumentNullException.ThrowIfNull(cards);
        _headlineOverride = screens.Nudge.Headline;
        _keepTryingText = screens.Nudge.KeepTrying;
        _view.Subhead = screens.Nudge.Body;
        _view.Slots = OfferCardSet.Copies(cards);
        ApplyVisuals();
    }

    private void ApplyVisuals()
    {
        // A non-null override wins, so later AppName changes stop affecting the headline once
        // screens supply one.
        _headline.SetText(_headlineOverride ?? OnboardingCopy.NudgeHeadline(_appName));
        _keepTrying.SetLabel(_keepTryingText ?? "Keep Trying for Free");
        _remainingLabel.SetText(OnboardingCopy.RemainingText(_remaining));
        _keepTrying.Sensitive = !_isBusy;
    }
}

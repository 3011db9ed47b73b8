using BravelyAccount.Diagnostics;
using BravelyAccount.Offer;
using BravelyAccount.Onboarding;
using Gdk;
using Gio;
using Action = System.Action;
using Gtk;
using System.Collections.Generic;

namespace BravelyAccountGtk;

/// <summary>Slot-picker page (spec-offers §9; ported from the Compose sample's <c>OffersContentPage</c>).</summary>
public sealed class BravelyOffersPage : Box
{
    private readonly ManualReportAction _reportAction = GtkManualReport.NewAction();
    private readonly BravelyOfferView _view;
    private readonly Button _back;
    private readonly Label _headline;
    private readonly BravelySurfaceImpression _impression = new();
    private readonly Button _quit;
    private readonly Box _footerRow;
    private readonly Button _report;
    private string _appName = string.Empty;
    private OffersOrigin _origin;
    private string? _headlineOverride;
    private bool _isBusy;
    private bool _showQuit = true;
    private OfferChromeLabels? _labels;
    private bool _quitShown;

    public event EventHandler<OfferSlotEventArgs>? SlotPurchaseRequested
    {
        add => _view.SlotPurchaseRequested += value;
        remove => _view.SlotPurchaseRequested -= value;
    }
    public event EventHandler? BackRequested;
    public event EventHandler? SyncPurchasesRequested
    {
        add => _view.SyncPurchasesRequested += value;
        remove => _view.SyncPurchasesRequested -= value;
    }
    public event EventHandler? SignOutRequested
    {
        add => _view.SignOutRequested += value;
        remove => _view.SignOutRequested -= value;
    }
    /// <summary>Chrome Quit, visible only on the onboarding step and gated by <see cref="ShowQuit"/>; mirrors Android's <c>CLOSE_APP</c>.</summary>
    public event EventHandler? QuitRequested;
    public event Action? ContinueInBackgroundRequested
    {
        add => _view.ContinueInBackgroundRequested += value;
        remove => _view.ContinueInBackgroundRequested -= value;
    }

    public BravelyOffersPage(OfferTheme? theme = null) : base(GtkUi.NoArgs)
    {
        GtkUi.ConfigureBox(this, Orientation.Vertical, 0);
        Hexpand = true;
        Vexpand = true;

        var header = CenterBox.New();
        header.Hexpand = true;
        header.MarginStart = 16;
        header.MarginEnd = 16;
        header.MarginTop = 14;
        _back = Button.NewWithLabel("← Back");
        _back.AddCssClass("flat");
        _back.AddCssClass("muted");
        _back.Valign = Align.Center;
        _back.OnClicked += (_, _) =>
        {
            // The click is dropped while busy, even though the button is also made insensitive.
            // This guards against a click delivered before the sensitivity change takes effect.
            if (_isBusy || !BackShows(_origin)) return;
            // Close is an observable user choice too, so it is tracked.
            Journey?.EmitOffersBack(_origin);
            BackRequested?.Invoke(this, EventArgs.Empty);
        };
        header.SetStartWidget(_back);
        _headline = new Label { Halign = Align.Center, Wrap = true, Justify = Justification.Center, MaxWidthChars = 48 };
        _headline.AddCssClass("h1");
        header.SetCenterWidget(_headline);
        Append(header);

        _view = new BravelyOfferView(theme);
        Append(_view);

        _quit = Button.NewWithLabel("Quit");
        _quit.AddCssClass("flat");
        _quit.AddCssClass("muted");
        _quit.Visible = false;
        _quit.OnClicked += (_, _) =>
        {
            // Quit rechecks _showQuit at click time, so a host opt-out applies even if the button
            // is still visible. It also ignores clicks while busy.
            if (_isBusy || !_showQuit) return;
            QuitRequested?.Invoke(this, EventArgs.Empty);
        };
        // Shared footer strip, visible when Quit or report is visible.
        _footerRow = GtkUi.Box(Orientation.Horizontal, 8);
        _footerRow.Halign = Align.Center;
        _footerRow.MarginBottom = 12;
        _footerRow.Append(_quit);
        // Bug report (spec-in-app-report-issue §3), same shared component
        // as the sheet's footer; manual reporting stays reachable here
        // even where Quit (onboarding only) is hidden.
        _report = GtkManualReport.Create(this, _reportAction, UpdateFooterRow);
        _footerRow.Append(_report);
        Append(_footerRow);

        // A slot tap is journaled before the host's purchase handler runs, because this
        // subscription is added in the constructor ahead of any external SlotPurchaseRequested
        // subscriber.
        _view.SlotPurchaseRequested += (_, args) => Journey?.EmitSlotSelected(args.Copy);
        ApplyVisuals();
        // Impression on render, once per instance (spec-analytics-telemetry
        // §6).
        OnMap += (_, _) => _impression.Fire(
            Journey,
            OnShown,
            journey => journey.EmitOffersShown(_origin, ImpressionProperties));
    }

    /// <summary>Shared journey the page reports its surface (<c>offers_shown</c>), back press, and slot taps to (spec-analytics-telemetry §5.1).</summary>
    public BravelyJourney? Journey { get; set; }

    /// <summary>Optional extra properties (category/kind) the shell attaches to <c>offers_shown</c>.</summary>
    public IReadOnlyDictionary<string, object>? ImpressionProperties { get; set; }

    /// <summary>Invoked once per render of this surface (analytics hook).</summary>
    public Action? OnShown { get; set; }

    public string AppName
    {
        get => _appName;
        set
        {
            // A null value is stored as an empty string, so the default headline is always built
            // from a non-null name.
            _appName = value ?? string.Empty;
            ApplyVisuals();
        }
    }

    public IReadOnlyList<OfferSlotCopy> Slots
    {
        get => _view.Slots;
        set => _view.Slots = value;
    }

    /// <summary>Theme of the app that embeds this page (spec-offers §4.1).</summary>
    public OfferTheme AppTheme { get => _view.AppTheme; set => _view.AppTheme = value; }

    public OffersOrigin Origin
    {
        get => _origin;
        set
        {
            _origin = value;
            ApplyVisuals();
        }
    }

    /// <summary>Single-card flow spinner target (spec-offers §5.2).</summary>
    public OfferSlot? BusySlot
    {
        get => _view.BusySlot;
        set => _view.BusySlot = value;
    }

    public bool IsBusy
    {
        get => _isBusy;
        set
        {
            // The busy flag is pushed to the inner view and then to the chrome, so both the cards
            // and the header and footer buttons change state together.
            _isBusy = value;
            _view.IsBusy = value;
            ApplyVisuals();
        }
    }

    public string StatusMessage
    {
        get => _view.StatusMessage;
        set => _view.StatusMessage = value;
    }

    /// <summary>Shows the activating state of the offer view (spec-offers §5.7).</summary>
    public bool Activating
    {
        get => _view.Activating;
        set => _view.Activating = value;
    }

    /// <summary>Onboarding-step headline override; a null or blank value falls back to the default offers headline for the app name.</summary>
    public string? HeadlineOverride
    {
        get => _headlineOverride;
        set
        {
            _headlineOverride = value;
            ApplyVisuals();
        }
    }

    /// <summary>Default <c>true</c>; the host turns Quit off when the SDK is configured without <c>CloseApp</c>. Quit only shows where the origin allows it (spec-offers §5.11).</summary>
    public bool ShowQuit
    {
        get => _showQuit;
        set
        {
            _showQuit = value;
            ApplyVisuals();
        }
    }

    /// <summary>The inner slot-cards view; exposed so the harness can reach its widgets (spec-app-test-automation §2).</summary>
    public BravelyOfferView OfferView => _view;

    /// <summary>Resolved display strings (spec-offers §10.2); null ⇒ built-in <see cref="OfferChromeLabels.Builtin"/>.</summary>
    public OfferChromeLabels? Labels
    {
        get => _labels;
        set
        {
            _labels = value;
            _view.Labels = value;
            ApplyVisuals();
        }
    }

    /// <summary>Applies a resolved <c>offer_screens</c> bundle: screen chrome, <c>offer_labels</c>, and resolved cards (spec-offers §10.7–10.8). A headline equal to the default one clears the override.</summary>
    public void ApplyOfferScreens(ResolvedOfferScreens screens, IReadOnlyList<ResolvedOfferCard> cards)
    {
        System.ArgumentNullException.ThrowIfNull(screens);
        System.ArgumentNullException.ThrowIfNull(cards);
        // Comparing against the default headline for the current app name lets a bundle that
        // repeats the default track later AppName changes. A non-default headline is pinned as an
        // override.
        _headlineOverride = screens.Offers.Headline == OnboardingCopy.OffersHeadline(_appName)
            ? null
            : screens.Offers.Headline;
        // An empty subhead is turned into null so the view receives no subhead rather than an
        // empty one.
        _view.Subhead = string.IsNullOrEmpty(screens.Offers.Subhead) ? null : screens.Offers.Subhead;
        _view.FooterNote = screens.Offers.Footnote;
        _view.LayoutMode = screens.Offers.LayoutMode;
        // Labels is set through the property so the view's labels are updated and ApplyVisuals
        // runs, which relabels Back, Close and Quit.
        Labels = screens.Labels;
        // Cards are applied last, after labels and layout mode are set.
        _view.Slots = OfferCardSet.Copies(cards);
    }

    private void ApplyVisuals()
    {
        // An override that is null, empty or whitespace falls back to the default offers headline
        // for _appName.
        _headline.SetText(string.IsNullOrWhiteSpace(_headlineOverride)
            ? OnboardingCopy.OffersHeadline(_appName)
            : _headlineOverride!);
        var labels = _labels ?? OfferChromeLabels.Builtin;
        // Origins that show Close reuse the same button as Back. Only the label differs, and both
        // routes raise BackRequested.
        _back.SetLabel(_origin.ShowsClose() ? labels.Close : labels.Back);
        _quit.SetLabel(labels.Quit);
        // The Back button is hidden for origins that show neither Back nor Close. The click
        // handler applies the same BackShows check.
        _back.Visible = BackShows(_origin);
        _back.Sensitive = !_isBusy;
        // _quitShown is cached because UpdateFooterRow also runs from the report component's
        // callback. That path must reuse the last Quit decision without recomputing it.
        _quitShown = QuitShows(_showQuit, _origin);
        // Forcing the row visible here keeps Quit reachable immediately. UpdateFooterRow below
        // then settles the final visibility from both Quit and the report action.
        if (_quitShown) _footerRow.Visible = true;
        _quit.Visible = _quitShown;
        _quit.Sensitive = !_isBusy;
        UpdateFooterRow();
    }

    /// <summary>
    /// Back is visible when the origin offers either a back or a close affordance.
    /// </summary>
    internal static bool BackShows(OffersOrigin origin) =>
        origin.ShowsBack() || origin.ShowsClose();

    /// <summary>Quit gate beyond <see cref="OffersOriginExtensions.ShowsQuit"/>: host opt-out (<c>CloseApp</c> absent, <see cref="ShowQuit"/> false) hides it even on the onboarding step.</summary>
    internal static bool QuitShows(bool showQuit, OffersOrigin origin) =>
        showQuit && origin.ShowsQuit();

    /// <summary>
    /// The footer strip is hidden only when both Quit and the report button are hidden.
    /// </summary>
    internal static bool FooterRowShows(bool quitShown, bool reportShown) =>
        quitShown || reportShown;

    private void UpdateFooterRow()
    {
        // GtkManualReport.Create receives UpdateFooterRow as a callback before _footerRow is
        // assigned. Without this guard, an early callback would dereference null.
        if (_footerRow is null) return; // may run before construction completes
        _footerRow.Visible = FooterRowShows(_quitShown, _reportAction.IsVisible);
    }
}

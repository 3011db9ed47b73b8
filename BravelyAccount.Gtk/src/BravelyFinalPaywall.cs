/*
 * Wraps one offers page set up as the final wall with a quit option and passes its events and
 * state properties straight through to it, so subscribers and setters act on the inner page. The
 * constructor builds and appends that page, then hooks this box's map signal to emit a trial
 * final-wall impression through the journey. The headline comes from the app name when AppName is
 * set, or from the resolved final screen when ApplyOfferScreens runs; whichever runs last wins.
 */
using BravelyAccount.Offer;
using BravelyAccount.Onboarding;
using Gtk;
namespace BravelyAccountGtk;
public sealed class BravelyFinalPaywall : Box
{
    private readonly BravelyOffersPage _page;
    /// <summary>
    /// Each event accessor adds or removes the handler on the inner page, so the handler is raised
    /// by that page, not by this box.
    /// </summary>
    public event EventHandler<OfferSlotEventArgs>? SlotPurchaseRequested
    {
        add => _page.SlotPurchaseRequested += value;
        remove => _page.SlotPurchaseRequested -= value;
    }
    public event EventHandler? SyncPurchasesRequested
    {
        add => _page.SyncPurchasesRequested += value;
        remove => _page.SyncPurchasesRequested -= value;
    }
    public event EventHandler? SignOutRequested
    {
        add => _page.SignOutRequested += value;
        remove => _page.SignOutRequested -= value;
    }
    public event EventHandler? QuitRequested
    {
        add => _page.QuitRequested += value;
        remove => _page.QuitRequested -= value;
    }
    public event Action? ContinueInBackgroundRequested
    {
        add => _page.ContinueInBackgroundRequested += value;
        remove => _page.ContinueInBackgroundRequested -= value;
    }
    private readonly BravelySurfaceImpression _impression = new();
    private string _appName = string.Empty;
    public BravelyFinalPaywall(OfferTheme? theme = null) : base(GtkUi.NoArgs)
    {
        GtkUi.ConfigureBox(this, Orientation.Vertical, 0);
        Hexpand = true;
        Vexpand = true;
        // The headline starts from an empty app name until AppName is assigned.
        _page = new BravelyOffersPage(theme)
        {
            Origin = OffersOrigin.Final,
            HeadlineOverride = OnboardingCopy.FinalWallHeadline(string.Empty),
            ShowQuit = true
        };
        Append(_page);
        // The inner page gets a no-op OnShown callback; this box's own OnShown is passed to the
        // impression fire on map instead.
        _page.OnShown = () => { };
        // Journey, OnShown and ImpressionProperties are read when the map handler runs, so they
        // must be set before the widget is shown to affect the impression.
        OnMap += (_, _) => _impression.Fire(Journey, OnShown,
            j => j.EmitTrialFinalWallShown(ImpressionProperties));
    }
    public BravelyJourney Journey
    {
        get => _page.Journey;
        set => _page.Journey = value;
    }
    public Action? OnShown { get; set; }
    public IReadOnlyDictionary<string, object>? ImpressionProperties { get; set; }
    public string AppName
    {
        get => _appName;
        set
        {
            // A null name is stored as empty, so the page and the headline builder never receive
            // null.
            _appName = value ?? string.Empty;
            _page.AppName = _appName;
            // This replaces any headline set earlier by ApplyOfferScreens.
            _page.HeadlineOverride = OnboardingCopy.FinalWallHeadline(_appName);
        }
    }
    public IReadOnlyList<OfferSlotCopy> Slots
    {
        get => _page.Slots;
        set => _page.Slots = value;
    }
    public OfferTheme AppTheme
    {
        get => _page.AppTheme;
        set => _page.AppTheme = value;
    }
    public OfferSlot? BusySlot
    {
        get => _page.BusySlot;
        set => _page.BusySlot = value;
    }
    public bool IsBusy
    {
        get => _page.IsBusy;
        set => _page.IsBusy = value;
    }
    public string StatusMessage
    {
        get => _page.StatusMessage;
        set => _page.StatusMessage = value;
    }
    public bool Activating
    {
        get => _page.Activating;
        set => _page.Activating = value;
    }
    public BravelyOfferView OfferView => _page.OfferView;
    public void ApplyOfferScreens(ResolvedOfferScreens screens, IReadOnlyList<ResolvedOfferCard> cards)
    {
        // Both checks run before any change, so a null argument leaves the page untouched.
        ArgumentNullException.ThrowIfNull(screens);
        ArgumentNullException.ThrowIfNull(cards);
        _page.HeadlineOverride = screens.Final.Headline;
        _page.Labels = screens.Labels;
        // Slot copies are rebuilt from the cards, replacing any Slots set directly.
        _page.Slots = OfferCardSet.Copies(cards);
    }
}

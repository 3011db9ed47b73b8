/*
 * Four GTK boxes, each wrapping one shared onboarding screen and binding it to one
 * OnboardingFlowViewModel. Screen events call view-model actions, and view-model property changes
 * are posted to the UI thread, where RefreshState copies the view-model state back onto the
 * screen. Each view fills its space and holds its screen as its only child. The constructors call
 * RefreshState once after subscribing, so a screen starts in the current state instead of waiting
 * for the first change. The Welcome view forwards its one event and follows no state.
 */
using System.ComponentModel;
using BravelyAccount.Onboarding;
using BravelyAccountGtk;
using Gtk;
using TerminalTags.ViewModels;

namespace TerminalTags.Gtk;

/// <summary>
/// Drives the Welcome page: the app's promise and "Get started", which hands on to sign-in.
/// </summary>
internal sealed class TerminalTagsWelcomeView : Box
{
    public TerminalTagsWelcomeView(OnboardingFlowViewModel vm) : base(GtkUi.NoArgs)
    {
        GtkUi.ConfigureBox(this, Orientation.Vertical, 0);
        Hexpand = true;
        Vexpand = true;

        var welcome = new BravelyWelcomeScreen(vm.AppTheme)
        {
            Hexpand = true,
            Vexpand = true,
            AppName = vm.AppName,
            Promise = vm.Promise,
            AppIcon = TerminalTagsUi.LoadAppIcon(),
            Journey = vm.Journey,
        };
        // Get started is the only way on from this page, and the view model decides what comes
        // next.
        welcome.GetStartedRequested += (_, _) => vm.CompleteWelcome();
        Append(welcome);
    }
}

/// <summary>
/// Drives the sign-in page: the provider buttons start the browser sign-in, and the busy, error,
/// offline and signed-in states follow the view model.
/// </summary>
internal sealed class TerminalTagsSignInView : Box
{
    private readonly OnboardingFlowViewModel _vm;
    private readonly BravelySignInScreen _screen;

    public TerminalTagsSignInView(OnboardingFlowViewModel vm) : base(GtkUi.NoArgs)
    {
        GtkUi.ConfigureBox(this, Orientation.Vertical, 0);
        _vm = vm;
        Hexpand = true;
        Vexpand = true;

        _screen = new BravelySignInScreen
        {
            Hexpand = true,
            Vexpand = true,
            AppName = vm.AppName,
            ValueLine = vm.ValueLine,
            AppIcon = TerminalTagsUi.LoadAppIcon(),
            Journey = vm.Journey,
        };
        // The task from SignInAsync is discarded, so the handler returns at once. Progress and
        // errors reach the screen only through the properties that RefreshState reads.
        _screen.ProviderTapped += (_, provider) => _ = _vm.SignInAsync(provider);
        _screen.CancelRequested += (_, _) => _vm.CancelSignIn();
        _screen.RetryRequested += (_, _) => _vm.RetrySignIn();
        _screen.ContinueToPlansRequested += (_, _) => _vm.ContinueToPlans();
        _screen.UseDifferentAccountRequested += (_, _) => _vm.SignOut();
        Append(_screen);

        _vm.PropertyChanged += OnVmPropertyChanged;
        RefreshState();
    }

    /// <summary>
    /// The notification may come off the UI thread, so the refresh is posted. Any property change,
    /// whatever its name, queues a full refresh, and several changes in a row each queue one.
    /// </summary>
    private void OnVmPropertyChanged(object? sender, PropertyChangedEventArgs e) => UiDispatcher.Post(RefreshState);

    private void RefreshState()
    {
        _screen.IsBusy = _vm.IsBusy;
        _screen.ErrorMessage = _vm.SignInError;
        _screen.IsOffline = _vm.IsOffline;
        _screen.SignedInEmail = _vm.SignedInEmail;
    }
}

/// <summary>
/// Drives the trial chooser: see the offers, or start the card-free trial where it is offered.
/// </summary>
internal sealed class TerminalTagsTrialChooserView : Box
{
    private readonly OnboardingFlowViewModel _vm;
    private readonly BravelyTrialChooser _chooser;

    public TerminalTagsTrialChooserView(OnboardingFlowViewModel vm) : base(GtkUi.NoArgs)
    {
        GtkUi.ConfigureBox(this, Orientation.Vertical, 0);
        _vm = vm;
        Hexpand = true;
        Vexpand = true;

        _chooser = new BravelyTrialChooser(vm.AppTheme)
        {
            Hexpand = true,
            Vexpand = true,
            AppName = vm.AppName,
            AppIcon = TerminalTagsUi.LoadAppIcon(),
            ShowQuit = true,
            Journey = vm.Journey,
            Screens = vm.Screens,
        };
        _chooser.SeeOffersRequested += (_, _) =>
        {
            // While the view model is busy, a tap on See offers is dropped, not queued.
            if (!_vm.IsBusy) _vm.ChooseSeeOffers();
        };
        _chooser.TryNowRequested += (_, _) => _vm.StartNoCardTrial();
        _chooser.RestorePurchasesRequested += (_, _) => _vm.SyncPurchasesCommand.Execute(null);
        _chooser.UseDifferentAccountRequested += (_, _) => _vm.SignOut();
        _chooser.SignOutRequested += (_, _) => _vm.SignOut();
        // SignInRequired sends the flow back to sign-in without calling SignOut, unlike the two
        // account requests above.
        _chooser.SignInRequired += (_, _) => _vm.ResetToSignIn();
        _chooser.QuitRequested += (_, _) => _vm.Quit();
        // The walk runs once, over the buttons the chooser holds at this point.
        ChooserDoors.MatchWindowsAndMac(_chooser);
        Append(_chooser);

        _vm.PropertyChanged += OnVmPropertyChanged;
        RefreshState();
    }

    private void OnVmPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // RefreshState does not copy Screens, so a Screens change gets its own post. It is queued
        // before the refresh, so the chooser has the new screens when the refresh runs.
        if (e.PropertyName == nameof(OnboardingFlowViewModel.Screens))
            UiDispatcher.Post(() => _chooser.Screens = _vm.Screens);
        UiDispatcher.Post(RefreshState);
    }

    private void RefreshState()
    {
        _chooser.IsBusy = _vm.IsBusy;
        // A sync with nothing bought reports through StatusMessage; the chooser shows it in the same line.
        _chooser.ErrorMessage = _vm.ChooserError ?? _vm.StatusMessage;
        _chooser.TryNowAvailable = _vm.TryNowAvailable;
        _chooser.SignedInEmail = _vm.SignedInEmail;
        // Signed-in state follows the email: a null SignedInEmail means signed out.
        _chooser.IsSignedIn = _vm.SignedInEmail is not null;
    }
}

/// <summary>
/// Drives the offers page: one card per plan; a card's button opens checkout for its slot.
/// </summary>
internal sealed class TerminalTagsOffersView : Box
{
    private readonly OnboardingFlowViewModel _vm;
    private readonly BravelyOffersPage _page;

    public TerminalTagsOffersView(OnboardingFlowViewModel vm) : base(GtkUi.NoArgs)
    {
        GtkUi.ConfigureBox(this, Orientation.Vertical, 0);
        _vm = vm;
        Hexpand = true;
        Vexpand = true;

        _page = new BravelyOffersPage(vm.AppTheme)
        {
            Hexpand = true,
            Vexpand = true,
            AppName = vm.AppName,
            ShowQuit = true,
            Journey = vm.Journey,
        };
        // The screens and offers are applied once here. After that, only a Screens notification
        // applies them again, with the offers read fresh.
        _page.ApplyOfferScreens(vm.Screens, vm.Cards.Offers);
        _page.SlotPurchaseRequested += (_, e) =>
        {
            // While the view model is busy, a second purchase tap is dropped. BusySlot, set in
            // RefreshState, tells the page which card is working.
            if (!_vm.IsBusy) _vm.RequestPurchase(e.Copy);
        };
        _page.BackRequested += (_, _) => _vm.OffersBack();
        _page.SyncPurchasesRequested += (_, _) => _vm.SyncPurchasesCommand.Execute(null);
        _page.SignOutRequested += (_, _) => _vm.SignOut();
        _page.ContinueInBackgroundRequested += () => _vm.ContinueInBackgroundCommand.Execute(null);
        _page.QuitRequested += (_, _) => _vm.Quit();
        Append(_page);

        _vm.PropertyChanged += OnVmPropertyChanged;
        RefreshState();
    }

    private void OnVmPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(OnboardingFlowViewModel.Screens))
            UiDispatcher.Post(() => _page.ApplyOfferScreens(_vm.Screens, _vm.Cards.Offers));
        UiDispatcher.Post(RefreshState);
    }

    private void RefreshState()
    {
        _page.Origin = _vm.OffersOrigin;
        _page.IsBusy = _vm.IsBusy;
        _page.BusySlot = _vm.BusySlot;
        // A null StatusMessage becomes an empty string, so the page's status line clears instead
        // of keeping old text.
        _page.StatusMessage = _vm.StatusMessage ?? string.Empty;
        _page.Activating = _vm.IsActivating;
    }
}

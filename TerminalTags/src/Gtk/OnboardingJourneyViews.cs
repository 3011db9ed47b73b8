/*
 * Three GTK boxes each wrap one onboarding widget and bind it to a shared OnboardingFlowViewModel.
 * Widget events call view-model methods, and view-model PropertyChanged notifications are posted
 * through UiDispatcher before their values are copied into the widget. Each view runs RefreshState
 * once in its constructor, so the widget starts in step with the view model, and again after every
 * notification. When Screens changes, the offer screens are reapplied in a callback posted before
 * the refresh. The trial-expiry view also keeps a flag that stops its state copies after an
 * extension completes.
 */
using System.ComponentModel;
using BravelyAccount.Onboarding;
using BravelyAccountGtk;
using Gtk;
using TerminalTags.ViewModels;

namespace TerminalTags.Gtk;

/// <summary>
/// Drives the trial-expiry dialog for TermTag — the choice between seeing the offers,
/// extending the trial once, or closing.
/// </summary>
internal sealed class TerminalTagsTrialExpiryView : Box
{
    private readonly OnboardingFlowViewModel _vm;
    private readonly BravelyTrialExpiryChooser _chooser;
    /// <summary>
    /// Becomes true once an extension completes and goes back to false only in RefreshState, when
    /// Step is no longer TrialExpiry.
    /// </summary>
    private bool _extendOwnsState;

    public TerminalTagsTrialExpiryView(OnboardingFlowViewModel vm) : base(GtkUi.NoArgs)
    {
        GtkUi.ConfigureBox(this, Orientation.Vertical, 0);
        _vm = vm;
        Hexpand = true;
        Vexpand = true;

        _chooser = new BravelyTrialExpiryChooser(vm.AppTheme)
        {
            Hexpand = true,
            Vexpand = true,
            AppName = vm.AppName,
            ShowQuit = true,
            Journey = vm.Journey,
            Screens = vm.Screens,
        };
        _chooser.SeeOffersRequested += (_, _) =>
        {
            // Clicks that arrive while the view model is busy are dropped, not queued.
            if (!_vm.IsBusy) _vm.ChooseExpirySeeOffers();
        };
        // The view model's extend method is handed over as a delegate instead of being wired to an
        // event.
        _chooser.ExtendHandler = _vm.ExtendTrialAsync;
        _chooser.ExtendCompleted += (_, result) =>
        {
            // Set before the follow-up starts, so refreshes triggered by AfterExtendAsync no
            // longer overwrite the chooser's busy, extension or error fields. The returned task is
            // discarded, so this handler does not wait for it.
            _extendOwnsState = true;
            _ = _vm.AfterExtendAsync(result);
        };
        _chooser.QuitRequested += (_, _) => _vm.Quit();
        ChooserDoors.MatchWindowsAndMac(_chooser);
        Append(_chooser);

        _vm.PropertyChanged += OnVmPropertyChanged;
        RefreshState();
    }

    private void OnVmPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(OnboardingFlowViewModel.Screens))
            UiDispatcher.Post(() =>
            {
                // Reads _vm.Screens when the callback runs, not when the notification was raised.
                _chooser.Screens = _vm.Screens;
            });
        // Every notification, whatever the property, queues a full refresh.
        UiDispatcher.Post(RefreshState);
    }

    /// <summary>Busy/extension/error pushes — skipped while a completed extension owns the
    /// view's state, until the flow leaves the trial-expiry step.</summary>
    private void RefreshState()
    {
        // Leaving the trial-expiry step clears the flag, so a later return to this step shows live
        // view-model state again.
        if (_vm.Step != OnboardingFlowViewModel.FlowStep.TrialExpiry)
            _extendOwnsState = false;
        if (_extendOwnsState) return;
        _chooser.IsBusy = _vm.IsBusy;
        _chooser.ExtensionAvailable = _vm.ExtensionAvailable;
        _chooser.ErrorMessage = _vm.ChooserError;
    }
}

/// <summary>
/// Drives the closing paywall, offering purchase, purchase sync, sign-out or quit.
/// </summary>
internal sealed class TerminalTagsFinalPaywallView : Box
{
    private readonly OnboardingFlowViewModel _vm;
    private readonly BravelyFinalPaywall _wall;

    public TerminalTagsFinalPaywallView(OnboardingFlowViewModel vm) : base(GtkUi.NoArgs)
    {
        GtkUi.ConfigureBox(this, Orientation.Vertical, 0);
        _vm = vm;
        Hexpand = true;
        Vexpand = true;

        _wall = new BravelyFinalPaywall(vm.AppTheme)
        {
            Hexpand = true,
            Vexpand = true,
            AppName = vm.AppName,
            Journey = vm.Journey,
        };
        // Applies the screens with the Final card set. The nudge view passes Cards.Nudge instead.
        _wall.ApplyOfferScreens(vm.Screens, vm.Cards.Final);
        _wall.SlotPurchaseRequested += (_, e) =>
        {
            // Forwards the event's Copy to RequestPurchase, but only when the view model is idle.
            if (!_vm.IsBusy) _vm.RequestPurchase(e.Copy);
        };
        // Execute is called with a null parameter, and CanExecute is not checked here.
        _wall.SyncPurchasesRequested += (_, _) => _vm.SyncPurchasesCommand.Execute(null);
        _wall.SignOutRequested += (_, _) => _vm.SignOut();
        _wall.QuitRequested += (_, _) => _vm.Quit();
        Append(_wall);

        _vm.PropertyChanged += OnVmPropertyChanged;
        RefreshState();
    }

    private void OnVmPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(OnboardingFlowViewModel.Screens))
            UiDispatcher.Post(() => _wall.ApplyOfferScreens(_vm.Screens, _vm.Cards.Final));
        UiDispatcher.Post(RefreshState);
    }

    private void RefreshState()
    {
        // Unlike the expiry view, this view has no ownership flag, so every refresh copies all
        // four values.
        _wall.IsBusy = _vm.IsBusy;
        _wall.BusySlot = _vm.BusySlot;
        _wall.StatusMessage = _vm.StatusMessage;
        _wall.Activating = _vm.IsActivating;
    }
}

/// <summary>
/// Drives the trial nudge — the non-blocking offer screen shown mid-trial.
/// "Keep trying for free" closes it.
/// </summary>
internal sealed class TerminalTagsTrialNudgeView : Box
{
    private readonly OnboardingFlowViewModel _vm;
    private readonly BravelyTrialNudge _nudge;

    public TerminalTagsTrialNudgeView(OnboardingFlowViewModel vm, OnboardingFlow? flow) : base(GtkUi.NoArgs)
    {
        GtkUi.ConfigureBox(this, Orientation.Vertical, 0);
        _vm = vm;
        Hexpand = true;
        Vexpand = true;

        _nudge = new BravelyTrialNudge(vm.AppTheme)
        {
            Hexpand = true,
            Vexpand = true,
            AppName = vm.AppName,
            Journey = vm.Journey,
        };
        _nudge.ApplyOfferScreens(vm.Screens, vm.Cards.Nudge);
        // Reported when the nudge is actually shown, not when it is requested.
        if (flow != null)
            _nudge.OnShown = () => flow.EmitTrialNudgeShown(_vm.TrialAge, _vm.TrialRemaining);
        _nudge.SlotPurchaseRequested += (_, e) =>
        {
            if (!_vm.IsBusy) _vm.RequestPurchase(e.Copy);
        };
        _nudge.KeepTryingRequested += (_, _) => _vm.KeepTryingForFree();
        Append(_nudge);

        _vm.PropertyChanged += OnVmPropertyChanged;
        RefreshState();
    }

    private void OnVmPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(OnboardingFlowViewModel.Screens))
            UiDispatcher.Post(() => _nudge.ApplyOfferScreens(_vm.Screens, _vm.Cards.Nudge));
        UiDispatcher.Post(RefreshState);
    }

    private void RefreshState()
    {
        _nudge.IsBusy = _vm.IsBusy;
        _nudge.BusySlot = _vm.BusySlot;
        // Trial age and remaining time are copied on every refresh, so any notification updates
        // them.
        _nudge.TrialAge = _vm.TrialAge;
        _nudge.Remaining = _vm.TrialRemaining;
    }
}

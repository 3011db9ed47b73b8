/*
 * Runs the first-run and paywall window as a state machine over FlowStep, starting from the step
 * the constructor picks for the entry and then moving on once StartAsync has read access. Sign-in,
 * the optional experience hook, trial starts and extensions, checkout and activation polling all
 * end by reading access again and handing off to RouteAfterExperience. That method maps the cached
 * access either to a Loading hold with retries, to completion, or to one of the money surfaces.
 * The shared state is _access, the resolved offer screens and cards, and _activationCts, which
 * marks the current checkout or poll so that superseded continuations stop themselves. Background
 * work awaits with ConfigureAwait(false) and moves property changes back through UiDispatcher, and
 * the host learns results through the events. With no account the model runs offline on built-in
 * offer screens.
 */
using TerminalTags.Onboarding;
using TerminalTags.Platform.Linux;
using TerminalTags.Services;
using TerminalTags.Services.PayFirst;
using BravelyAccount;
using BravelyAccount.Offer;
using BravelyAccount.Onboarding;
using UiDispatcher = BravelyAccountGtk.UiDispatcher;
using static BravelyAccount.OAuthClient;

namespace TerminalTags.ViewModels;

/// <summary>
/// First-run gate, trial chooser, loading window, and first-run paywall.
/// </summary>
public sealed class OnboardingFlowViewModel : ViewModelBase
{
    /// <summary>
    /// Each value is one window state; Step holds the current one and the Is* properties below
    /// mirror it one to one for binding.
    /// </summary>
    public enum FlowStep
    {
        Loading,
        Welcome,
        SignIn,
        Experience,
        TrialChooser,
        Offers,
        Activating,
        TrialExpiry,
        FinalPaywall,
        Nudge,
        LaunchHold
    }

    /// <summary>
    /// Which route into the onboarding flow a host arrived by.
    /// </summary>
    public enum FlowEntry
    {
        Route,
        Nudge,
        OffersFromChip,
        OffersInApp,
        MoneySurface,
        /// <summary>
        /// LaunchHold makes StartAsync return before any access read; the host then drives the step
        /// through TryAgainFromLaunchHold, LaunchHoldStillUnanswered and ResolveLaunchHold.
        /// </summary>
        LaunchHold
    }

    /// <summary>
    /// Cap on loop passes in ReAskAfterHoldAsync; with delays of 2, 4, 8, 16 and then eight of 30
    /// seconds, twelve passes wait about 270 seconds in all, not counting the reads.
    /// </summary>
    private const int HoldRetryAttempts = 12;

    /// <summary>
    /// Null means offline: sign-in asks the host to reinitialise, and every method that needs the
    /// account returns early or returns a refusal.
    /// </summary>
    private readonly BravelyAccountService? _account;
    private readonly AnalyticsService _analytics;
    /// <summary>
    /// Decides the constructor's first step, whether StartAsync resolves offer screens, and which
    /// step StartAsync finally enters.
    /// </summary>
    private readonly FlowEntry _entry;
    private readonly LaunchRoute _initialRoute;
    /// <summary>
    /// Passed to every server read, and the activation token sources are linked to it, so app
    /// shutdown also cancels checkout and polling.
    /// </summary>
    private readonly CancellationToken _appLifetime;
    /// <summary>
    /// Loaded once; a pending purchase found after a successful sign-in sends the flow to claim
    /// consumption instead of normal routing.
    /// </summary>
    private readonly PendingClaimStore _claims;
    /// <summary>
    /// Null until StartAsync supplies it; every use checks for that.
    /// </summary>
    private OnboardingFlow? _flow;
    /// <summary>
    /// Where the Offers step was opened from; OffersBack uses it to pick the return step.
    /// </summary>
    private OffersOrigin _offersOrigin;
    private ResolvedOfferScreens _offerScreens;
    private OfferCardSet _offerCards;
    /// <summary>
    /// Set when a checkout starts and read by CompleteActivatedPurchase for analytics;
    /// PurchaseRegistered treats a null slot as no checkout having started here.
    /// </summary>
    private OfferSlot? _selectedSlot;
    private string? _selectedPlan;
    /// <summary>
    /// Non-null only while SignInAsync awaits the account, so CancelSignIn has something to cancel.
    /// </summary>
    private CancellationTokenSource? _signInCts;
    /// <summary>
    /// Marks the current checkout or activation poll; each new run cancels and replaces it, and
    /// callbacks compare their own source against it to tell whether they are stale.
    /// </summary>
    private CancellationTokenSource? _activationCts;

    public OnboardingFlowViewModel(
        BravelyAccountService? account,
        AnalyticsService analytics,
        LaunchRoute initialRoute,
        FlowEntry entry,
        CancellationToken appLifetime)
    {
        _account = account;
        _analytics = analytics;
        _initialRoute = initialRoute;
        _entry = entry;
        _appLifetime = appLifetime;
        _claims = PendingClaimStore.Load();
        _isOffline = account is null;
        // Offer screens exist from the start, taken synchronously from the account or from the
        // built-in set, so the cards can render before any server answer arrives.
        _offerScreens = account?.OfferScreensNow() ?? TerminalTagsOffers.BuiltinScreens();
        _offerCards = OfferCards.Build(_offerScreens);
        AppTheme = OfferTheme.For("terminaltags");
        // Both commands can execute only when not busy; the IsBusy setter raises CanExecuteChanged
        // so the buttons follow.
        SyncPurchasesCommand = new RelayCommand(() => SyncPurchasesAsync(), () => !IsBusy);
        ActivationKeepWaitingCommand = new RelayCommand(() => StartActivationPollAsync(), () => !IsBusy);
        ContinueInBackgroundCommand = new RelayCommand(ContinueInBackground);
        // Step shown before StartAsync runs. Nudge and MoneySurface wait on Loading until access
        // is known. A Route entry with LaunchRoute.Hold falls to SignIn through StepFor's default
        // arm.
        _step = entry switch
        {
            FlowEntry.Nudge or FlowEntry.MoneySurface => FlowStep.Loading,
            FlowEntry.LaunchHold => FlowStep.LaunchHold,
            FlowEntry.OffersFromChip or FlowEntry.OffersInApp => FlowStep.Offers,
            _ => StepFor(initialRoute)
        };
        // Any entry other than the two offers entries starts as if Offers were opened from the
        // chooser.
        _offersOrigin = entry switch
        {
            FlowEntry.OffersFromChip => OffersOrigin.Chip,
            FlowEntry.OffersInApp => OffersOrigin.InApp,
            _ => OffersOrigin.Chooser
        };
    }

    /// <summary>The host closes the launch window.</summary>
    public event Action? Completed;

    /// <summary>
    /// Awaited by EnterExperienceAsync; with no handler the experience is skipped and money routing
    /// follows at once.
    /// </summary>
    public event Func<Task>? ExperienceRequested;

    /// <summary>
    /// Raised after the runner reports the checkout page open, once the Activating step is already
    /// shown.
    /// </summary>
    public event Action? CheckoutOpened;

    public event Action? QuitRequested;

    public event Action? SignOutRequested;

    /// <summary>
    /// Raised when sign-in or a retry happens with no account, so the host can try to build one.
    /// </summary>
    public event Action? ReinitRequested;

    /// <summary>
    /// Placeholder only; the constructor always assigns the real starting step.
    /// </summary>
    private FlowStep _step = FlowStep.SignIn;

    public FlowStep Step
    {
        get => _step;
        private set
        {
            // SetField returns false for an unchanged value, so the Is* notifications go out only
            // on a real change.
            if (!SetField(ref _step, value)) return;
            RaiseStepProps();
        }
    }

    public bool IsLoading => Step == FlowStep.Loading;
    public bool IsWelcome => Step == FlowStep.Welcome;
    public bool IsSignIn => Step == FlowStep.SignIn;
    public bool IsExperience => Step == FlowStep.Experience;
    public bool IsTrialChooser => Step == FlowStep.TrialChooser;
    public bool IsOffers => Step == FlowStep.Offers;
    public bool IsActivatingStep => Step == FlowStep.Activating;
    public bool IsTrialExpiry => Step == FlowStep.TrialExpiry;
    public bool IsFinalPaywall => Step == FlowStep.FinalPaywall;
    public bool IsNudge => Step == FlowStep.Nudge;
    public bool IsLaunchHold => Step == FlowStep.LaunchHold;

    /// <summary>
    /// Guards TryAgainFromLaunchHold so a second press during a pending re-read does nothing.
    /// </summary>
    private bool _launchHoldChecking;

    /// <summary>
    /// LaunchHold only. True while the host is re-reading entitlements.
    /// </summary>
    public bool LaunchHoldChecking
    {
        get => _launchHoldChecking;
        private set => SetField(ref _launchHoldChecking, value);
    }

    /// <summary>The headline the LaunchHold window paints.</summary>
    public string LaunchHoldMessage =>
        LaunchHoldChecking ? "Checking your account…" : "We can't confirm your access right now.";

    /// <summary>
    /// Fires when the LaunchHold window asks the host to re-read entitlements.
    /// </summary>
    public event Action? LaunchRetryRequested;

    /// <summary>LaunchHold's Retry control.</summary>
    public void TryAgainFromLaunchHold()
    {
        // Outside LaunchHold, or while a re-read is already in flight, the press is ignored.
        if (Step != FlowStep.LaunchHold || LaunchHoldChecking) return;
        LaunchHoldChecking = true;
        // LaunchHoldMessage is computed, so it has to be announced by hand whenever the flag
        // changes.
        OnPropertyChanged(nameof(LaunchHoldMessage));
        LaunchRetryRequested?.Invoke();
    }

    /// <summary>
    /// Host hook: the re-read ended without an answer; the window returns to
    /// its idle wording.
    /// </summary>
    public void LaunchHoldStillUnanswered()
    {
        LaunchHoldChecking = false;
        OnPropertyChanged(nameof(LaunchHoldMessage));
    }

    /// <summary>
    /// Host hook: the re-read resolved a route; leaves LaunchHold for it.
    /// </summary>
    public void ResolveLaunchHold(LaunchRoute route)
    {
        LaunchHoldChecking = false;
        OnPropertyChanged(nameof(LaunchHoldMessage));
        // The flag is cleared even when the step has already moved on, so the wording resets; only
        // a model still in LaunchHold follows the route.
        if (Step != FlowStep.LaunchHold) return;
        EnterRoute(route);
    }

    private bool _isBusy;

    public bool IsBusy
    {
        get => _isBusy;
        private set
        {
            if (!SetField(ref _isBusy, value)) return;
            SyncPurchasesCommand.RaiseCanExecuteChanged();
            ActivationKeepWaitingCommand.RaiseCanExecuteChanged();
        }
    }

    /// <summary>
    /// True while a checkout wait or activation poll runs. The Activating step with this false is
    /// the idle recovery state that PurchaseRegistered looks for.
    /// </summary>
    private bool _isActivating;

    public bool IsActivating
    {
        get => _isActivating;
        private set => SetField(ref _isActivating, value);
    }

    private string? _signInError;

    public string? SignInError
    {
        get => _signInError;
        private set => SetField(ref _signInError, value);
    }

    private string? _chooserError;

    public string? ChooserError
    {
        get => _chooserError;
        private set => SetField(ref _chooserError, value);
    }

    /// <summary>
    /// Starts true when there is no account; a transport failure during sign-in also sets it, and
    /// RetrySignIn clears it.
    /// </summary>
    private bool _isOffline;

    public bool IsOffline
    {
        get => _isOffline;
        private set => SetField(ref _isOffline, value);
    }

    public string AppName => "Terminal Tags";
    public string ValueLine => "Spot and jump to the right window at a glance.";
    public string Promise => "Never lose track of which terminal is which.";

    /// <summary>
    /// The catalog-resolved offer screens.
    /// </summary>
    public ResolvedOfferScreens Screens => _offerScreens;

    /// <summary>The slot cards joined to the verified-prices catalog.</summary>
    public OfferCardSet Cards => _offerCards;

    public OfferTheme AppTheme { get; }

    /// <summary>
    /// Every rendered slot in offer order.
    /// </summary>
    public IReadOnlyList<OfferSlotCopy> OfferSlots => OfferCardSet.Copies(_offerCards.Offers);

    public BravelyJourney? Journey => _account?.Manager.Journey;

    /// <summary>
    /// Null unless the account reports signed in; SignInAsync and ResetToSignIn raise it so the
    /// binding reads it again.
    /// </summary>
    public string? SignedInEmail => _account?.IsSignedIn == true ? _account.SignedInEmail : null;

    private AccessState _access = AccessState.Unknown;

    public AccessState Access => _access;
    public OffersOrigin OffersOrigin => _offersOrigin;

    /// <summary>
    /// Recomputed from the cached access on each read; RaiseAccessProps announces it when the
    /// access changes.
    /// </summary>
    public bool TryNowAvailable => TrialChooserPolicy.TryNowAvailable(_access);

    public bool ExtensionAvailable => _access.ExtensionAvailable;

    /// <summary>
    /// Measured against UtcNow at read time, so bindings refresh it only when RaiseAccessProps
    /// fires.
    /// </summary>
    public TimeSpan TrialRemaining => _access.Remaining(DateTimeOffset.UtcNow);

    /// <summary>
    /// Zero when there is no account or no trial start time.
    /// </summary>
    public TimeSpan TrialAge =>
        _account?.Manager.Trial?.StartedAt is { } started
            ? DateTimeOffset.UtcNow - started
            : TimeSpan.Zero;

    /// <summary>
    /// The slot whose checkout is opening; every exit from RequestPurchaseAsync clears it.
    /// </summary>
    private OfferSlot? _busySlot;

    public OfferSlot? BusySlot
    {
        get => _busySlot;
        private set => SetField(ref _busySlot, value);
    }

    private string? _statusMessage;

    public string? StatusMessage
    {
        get => _statusMessage;
        private set => SetField(ref _statusMessage, value);
    }

    public RelayCommand SyncPurchasesCommand { get; }

    public string ActivatingHeadline => "Activating Pro access…";

    private TimeSpan _activationElapsed;

    /// <summary>
    /// Whole minutes followed by two-digit seconds, so 125 seconds of elapsed time shows as
    /// "elapsed: 2:05".
    /// </summary>
    public string ActivatingElapsedLabel =>
        $"elapsed: {(int)_activationElapsed.TotalMinutes}:{_activationElapsed.Seconds:00}";

    private string? _activatingRecoveryMessage;

    /// <summary>
    /// Paid-but-delayed recovery after the activation poll times out.
    /// </summary>
    public string? ActivatingRecoveryMessage
    {
        get => _activatingRecoveryMessage;
        private set
        {
            if (!SetField(ref _activatingRecoveryMessage, value)) return;
            OnPropertyChanged(nameof(ActivatingShowRecovery));
        }
    }

    /// <summary>
    /// The recovery panel shows whenever a message is set; the message setter announces this
    /// property.
    /// </summary>
    public bool ActivatingShowRecovery => ActivatingRecoveryMessage is not null;

    public RelayCommand ActivationKeepWaitingCommand { get; }
    public RelayCommand ContinueInBackgroundCommand { get; }

    /// <summary>
    /// Stores the flow, then, except for LaunchHold, reads the cached access before choosing a
    /// step. Route entries skip the offer-screen fetch here because the routing paths fetch only
    /// when a money surface is due.
    /// </summary>
    public async Task StartAsync(OnboardingFlow flow)
    {
        _flow = flow;
        if (_entry == FlowEntry.LaunchHold)
            return;
        await RefreshAccessAsync(force: false).ConfigureAwait(false);
        if (_entry != FlowEntry.Route)
            await ResolveOfferScreensAsync().ConfigureAwait(false);
        switch (_entry)
        {
            case FlowEntry.Nudge:
                await UiDispatcher.InvokeAsync(() =>
                {
                    EnterStep(FlowStep.Nudge);
                    // Started without awaiting; the server read may close the flow at once if
                    // access is already entitled.
                    ConfirmOnOpenAsync();
                }).ConfigureAwait(false);
                break;
            case FlowEntry.OffersFromChip:
                await UiDispatcher.InvokeAsync(() => ShowOffers(OffersOrigin.Chip)).ConfigureAwait(false);
                break;
            case FlowEntry.OffersInApp:
                await UiDispatcher.InvokeAsync(() => ShowOffers(OffersOrigin.InApp)).ConfigureAwait(false);
                break;
            case FlowEntry.MoneySurface:
                // Routed as a fresh sign-in so that a trial-chooser surface is shown instead of
                // being sent back to SignIn.
                await UiDispatcher.InvokeAsync(() => RouteAfterExperience(freshSignIn: true)).ConfigureAwait(false);
                break;
            default:
                await UiDispatcher.InvokeAsync(() => EnterRoute(_initialRoute)).ConfigureAwait(false);
                break;
        }
    }

    /// <summary>
    /// Enters the step a router LaunchRoute implies: Welcome, SignIn,
    /// Experience, or Complete.
    /// </summary>
    private void EnterRoute(LaunchRoute route)
    {
        switch (route)
        {
            case LaunchRoute.Welcome:
                EnterStep(FlowStep.Welcome);
                break;
            case LaunchRoute.SignIn:
            case LaunchRoute.Hold:
                EnterStep(FlowStep.SignIn);
                break;
            case LaunchRoute.Experience:
                _ = EnterExperienceAsync();
                break;
            default:
                Complete();
                break;
        }
    }

    /// <summary>
    /// Used only for the constructor's first step; EnterRoute later runs the experience hook that
    /// this step stands for.
    /// </summary>
    private static FlowStep StepFor(LaunchRoute route) =>
        route switch
        {
            LaunchRoute.Welcome => FlowStep.Welcome,
            LaunchRoute.Experience => FlowStep.Experience,
            _ => FlowStep.SignIn
        };

    public void CompleteWelcome() => _ = CompleteWelcomeAsync();

    private async Task CompleteWelcomeAsync()
    {
        // A failure to record first-run completion is only logged; the flow still moves on.
        if (_flow is { } f)
        {
            try { await f.MarkFirstRunCompletedAsync().ConfigureAwait(false); }
            catch (Exception e)
            {
                TerminalTags.Diagnostics.DiagnosticLogBuffer.Shared.Add(
                    "warn", "onboarding", "Marking first run complete failed.", e);
            }
        }
        await UiDispatcher.InvokeAsync(() =>
        {
            // A signed-in user goes straight to post-auth routing as not freshly signed in, so a
            // plain trial chooser falls back to SignIn.
            if (_account?.IsSignedIn == true)
                _ = RouteAfterAuthAsync(freshSignIn: false);
            else
                EnterStep(FlowStep.SignIn);
        }).ConfigureAwait(false);
    }

    /// <summary>
    /// Marks busy, awaits the account sign-in, then routes by result: cancellation and transport
    /// failure end quietly, any other failure shows an error, and success identifies the user and
    /// either consumes a pending claim or routes after auth.
    /// </summary>
    public async Task SignInAsync(ProviderHint provider)
    {
        if (IsBusy) return;
        // Without an account nothing can sign in, so the host is asked to build one.
        if (_account is null)
        {
            IsOffline = true;
            ReinitRequested?.Invoke();
            return;
        }
        await UiDispatcher.InvokeAsync(() =>
        {
            IsBusy = true;
            SignInError = null;
        }).ConfigureAwait(false);
        // Kept in a local so the finally block disposes the source this call created, whatever the
        // field holds by then.
        var cts = new CancellationTokenSource();
        _signInCts = cts;
        try
        {
            var result = await _account.SignInAsync(provider, cts.Token).ConfigureAwait(false);
            // A user cancel shows no error; the finally block still clears the busy state.
            if (result.WasCancelled)
            {
                _analytics.Track("auth_browser_cancelled");
                return;
            }
            // Network trouble is shown as offline, not as a sign-in error.
            if (result.IsTransportFailure)
            {
                await UiDispatcher.InvokeAsync(() => IsOffline = true).ConfigureAwait(false);
                return;
            }
            if (!result.Succeeded)
            {
                // Falls back to generic wording when the result carries no message.
                var message = result.ErrorMessage
                              ?? "Sign-in didn't complete. Please try again.";
                await UiDispatcher.InvokeAsync(() => SignInError = message).ConfigureAwait(false);
                _analytics.Track("auth_failed");
                return;
            }
            await UiDispatcher.InvokeAsync(() =>
            {
                _analytics.Identify(result.BravelyAccountId);
                OnPropertyChanged(nameof(SignedInEmail));
            }).ConfigureAwait(false);
            // A purchase paid before sign-in is bound to the new account and activated here
            // instead of routing to a paywall.
            if (_claims.HasPendingPurchase)
            {
                await ConsumeClaimThenActivateAsync().ConfigureAwait(false);
            }
            else
            {
                await RouteAfterAuthAsync(freshSignIn: true).ConfigureAwait(false);
            }
        }
        finally
        {
            // Cleared before disposal so later CancelSignIn calls see null.
            _signInCts = null;
            cts.Dispose();
            await UiDispatcher.InvokeAsync(() => IsBusy = false).ConfigureAwait(false);
        }
    }

    public void CancelSignIn()
    {
        // The source may be disposed between the read and the Cancel; that exception is swallowed.
        try { _signInCts?.Cancel(); }
        catch (ObjectDisposedException) { }
    }

    public void RetrySignIn()
    {
        SignInError = null;
        IsOffline = false;
        // The offline flag is cleared first, and a missing account still asks the host to
        // reinitialise.
        if (_account is null) ReinitRequested?.Invoke();
    }

    public void ContinueToPlans()
    {
        // Starts post-auth routing as a fresh sign-in without waiting for it.
        RouteAfterAuthAsync(freshSignIn: true);
    }

    /// <summary>
    /// After authentication, re-reads the server posture, then routes either
    /// into the onboarding experience or to the matching money surface.
    /// </summary>
    private async Task RouteAfterAuthAsync(bool freshSignIn)
    {
        // A forced read so that the routing decision rests on the server's current answer, not on
        // the cache.
        await RefreshAccessAsync(force: true).ConfigureAwait(false);
        await ResolveOfferScreensIfDueAsync().ConfigureAwait(false);
        // Only with both a flow and an account can the experience come first; otherwise routing
        // goes straight to the money surfaces.
        if (_flow is { } launchFlow && _account != null)
        {
            OnboardingState state;
            try { state = await launchFlow.LoadStateAsync(_appLifetime).ConfigureAwait(false); }
            catch (Exception e)
            {
                TerminalTags.Diagnostics.DiagnosticLogBuffer.Shared.Add(
                    "warn", "onboarding", "Reading onboarding state failed; treating it as fresh.", e);
                // An unreadable state is replaced by a default one so that routing can still go
                // on.
                state = new OnboardingState();
            }
            // The router is told whether the flow config has any experience steps at all.
            if (BravelyLaunchRouter.RouteAfterAuth(_access, state, launchFlow.Config.Steps.Count > 0) == LaunchRoute.Experience)
            {
                await UiDispatcher.InvokeAsync(() => EnterExperienceAsync()).ConfigureAwait(false);
                return;
            }
        }
        await UiDispatcher.InvokeAsync(() => RouteAfterExperience(freshSignIn)).ConfigureAwait(false);
    }

    /// <summary>
    /// Shows the Experience step, awaits the host's hook, marks the experience seen, force-reads
    /// access, fetches offer screens if due and then routes; a thrown hook still reaches every
    /// later step.
    /// </summary>
    private async Task EnterExperienceAsync()
    {
        EnterStep(FlowStep.Experience);
        var hook = ExperienceRequested;
        if (hook is null)
        {
            RouteAfterExperience(freshSignIn: true);
            return;
        }
        try { await hook().ConfigureAwait(false); }
        catch (Exception e)
        {
            // Painting always follows; the failure reason must be findable.
            TerminalTags.Diagnostics.DiagnosticLogBuffer.Shared.Add(
                "warn", "onboarding", "Onboarding experience failed.", e);
        }
        // Runs even after a failed hook, so the experience is not offered again.
        await MarkExperienceSeenAsync().ConfigureAwait(false);
        await RefreshAccessAsync(force: true).ConfigureAwait(false);
        await ResolveOfferScreensIfDueAsync().ConfigureAwait(false);
        await UiDispatcher.InvokeAsync(() => RouteAfterExperience(freshSignIn: true)).ConfigureAwait(false);
    }

    /// <summary>
    /// While access is unanswered the Loading window stays up and entitlements
    /// are re-read with a growing delay, up to <see cref="HoldRetryAttempts"/>
    /// times, until a route can be taken.
    /// </summary>
    private async Task ReAskAfterHoldAsync()
    {
        // Each pass waits, re-reads access and stops if the step has left Loading; failures and
        // Hold answers double the delay. A routable answer is applied and routed, and after the
        // last pass the loop simply ends.
        if (_account is null) return;
        var delay = HoldFirstRetry;
        var attempt = 0;
        // Post-increment compares before adding, so the body runs for attempts 0 through 11,
        // twelve passes.
        while (attempt++ < HoldRetryAttempts)
        {
            // App shutdown during the wait ends the loop with no routing.
            try { await Task.Delay(delay, _appLifetime).ConfigureAwait(false); }
            catch (OperationCanceledException) { break; }
            // Another path may have moved the window on during the wait; this loop then leaves it
            // alone.
            if (Step != FlowStep.Loading) return;
            AccessState answer;
            try { answer = await _account.GetAccessStateAsync(BravelyEntitlementReadKind.Default, _appLifetime).ConfigureAwait(false); }
            catch (OperationCanceledException) { break; }
            catch (Exception ex)
            {
                TerminalTags.Diagnostics.DiagnosticLogBuffer.Shared.Add(
                    "warn", "commerce", "Re-reading access during the hold failed.", ex);
                // A failed read backs off just like a Hold answer.
                delay = NextHoldDelay(delay);
                continue;
            }
            if (Step != FlowStep.Loading) return;
            // Hold means access is still unanswered; the answer is not applied and the loop waits
            // longer.
            if (TerminalTagsExperience.DestinationFor(answer, _account.IsProCached) == FlowDestination.Hold)
            {
                delay = NextHoldDelay(delay);
                continue;
            }
            await BravelyAccountGtk.UiDispatcher.InvokeAsync(() => ApplyAccess(answer)).ConfigureAwait(false);
            await ResolveOfferScreensIfDueAsync().ConfigureAwait(false);
            await BravelyAccountGtk.UiDispatcher.InvokeAsync(() =>
            {
                // Checked again because the screen fetch above is awaited and the step may have
                // changed meanwhile.
                if (Step != FlowStep.Loading) return;
                RouteAfterExperience(freshSignIn: true);
            }).ConfigureAwait(false);
            return;
        }
    }

    /// <summary>
    /// Opens the onboarding store for the signed-in account and, unless it is already complete,
    /// saves it as completed with no current step; any failure is only logged.
    /// </summary>
    private async Task MarkExperienceSeenAsync()
    {
        if (_account is null) return;
        try
        {
            var store = new BravelyOnboardingStateStore(_account.SecretStore);
            await store.SetAccountAsync(_account.BravelyAccountId, _appLifetime).ConfigureAwait(false);
            var state = await store.LoadAsync(_appLifetime).ConfigureAwait(false);
            if (state.OnboardingCompleted)
            {
                return;
            }
            await store.SaveAsync(
                    state with { CurrentStep = null, OnboardingCompleted = true },
                    _appLifetime)
                .ConfigureAwait(false);
        }
        catch (Exception e)
        {
            TerminalTags.Diagnostics.DiagnosticLogBuffer.Shared.Add(
                "warn", "onboarding", "Marking the experience seen failed.", e);
        }
    }

    /// <summary>
    /// First delay of the hold loop; NextHoldDelay doubles it up to the 30-second cap below.
    /// </summary>
    private static readonly TimeSpan HoldFirstRetry = TimeSpan.FromSeconds(2);
    private static readonly TimeSpan HoldMaxRetry = TimeSpan.FromSeconds(30);

    /// <summary>
    /// × 2 capped at 30s.
    /// </summary>
    internal static TimeSpan NextHoldDelay(TimeSpan current)
    {
        var doubled = TimeSpan.FromTicks(current.Ticks * 2);
        return doubled > HoldMaxRetry ? HoldMaxRetry : doubled;
    }

    /// <summary>
    /// Raises property changes, so callers off the UI thread send it through UiDispatcher.
    /// </summary>
    private void ApplyAccess(AccessState access)
    {
        _access = access;
        RaiseAccessProps();
    }

    /// <summary>
    /// Order matters: Hold shows Loading and starts retries; an app destination or no surface
    /// completes; a non-fresh trial chooser returns to SignIn; a trial chooser whose screens open
    /// offers directly goes to Offers; otherwise the surface's step is shown and access is
    /// confirmed.
    /// </summary>
    private void RouteAfterExperience(bool freshSignIn)
    {
        var destination = TerminalTagsExperience.DestinationFor(_access, _account?.IsProCached == true);
        if (destination == FlowDestination.Hold)
        {
            EnterStep(FlowStep.Loading);
            _ = ReAskAfterHoldAsync();
            return;
        }
        var surface = MoneySurfaceRouter.For(_access);
        if (destination == FlowDestination.App || surface == MoneySurface.None)
        {
            Complete();
            return;
        }
        // A trial chooser is shown only right after sign-in; other callers land on SignIn.
        if (!freshSignIn && surface == MoneySurface.TrialChooser)
        {
            EnterStep(FlowStep.SignIn);
            return;
        }
        if (surface == MoneySurface.TrialChooser &&
            TerminalTagsOffers.OpensOffersDirectly(_offerScreens))
        {
            ShowOffers(OffersOrigin.Chooser);
            return;
        }
        // The origin makes OffersBack return to this surface later.
        _offersOrigin = MoneySurfaceRouter.OriginFor(surface);
        OnPropertyChanged(nameof(OffersOrigin));
        // For example, MoneySurface.ExpiryChooser shows TrialExpiry, and any other surface shows
        // TrialChooser.
        var step = surface switch
        {
            MoneySurface.ExpiryChooser => FlowStep.TrialExpiry,
            MoneySurface.FinalWall => FlowStep.FinalPaywall,
            _ => FlowStep.TrialChooser
        };
        EnterStep(step);
        ConfirmOnOpenAsync();
    }

    public void ChooseSeeOffers() => ShowOffers(OffersOrigin.Chooser);

    public void ChooseExpirySeeOffers() => ShowOffers(OffersOrigin.Expiry);

    public void KeepTryingForFree() => Complete();

    /// <summary>
    /// Records the origin for OffersBack, shows the step, emits one slot-viewed event per offer
    /// card when a flow and journey exist, and then confirms access on the server.
    /// </summary>
    public void ShowOffers(OffersOrigin origin)
    {
        _offersOrigin = origin;
        OnPropertyChanged(nameof(OffersOrigin));
        EnterStep(FlowStep.Offers);
        if (_flow is not null && Journey is { } journey)
            foreach (var card in _offerCards.Offers)
                journey.EmitSlotViewed(card);
        ConfirmOnOpenAsync();
    }

    /// <summary>
    /// Expiry returns to TrialExpiry, chip and in-app openings close the flow, and any other origin
    /// returns to TrialChooser.
    /// </summary>
    public void OffersBack()
    {
        switch (_offersOrigin)
        {
            case OffersOrigin.Expiry:
                EnterStep(FlowStep.TrialExpiry);
                break;
            case OffersOrigin.Chip:
            case OffersOrigin.InApp:
                Complete();
                break;
            default:
                EnterStep(FlowStep.TrialChooser);
                break;
        }
    }

    public void StartNoCardTrial() => _ = StartNoCardTrialAsync();

    /// <summary>
    /// Starts the trial on the server, reads the cached access, then shows an error for a null
    /// result, completes when already entitled or access is usable, and otherwise routes again.
    /// </summary>
    private async Task StartNoCardTrialAsync()
    {
        if (IsBusy || _account is null) return;
        IsBusy = true;
        ChooserError = null;
        try
        {
            var result = await _account.StartNoCardTrialAsync(_appLifetime).ConfigureAwait(false);
            await RefreshAccessAsync(force: false).ConfigureAwait(false);
            await UiDispatcher.InvokeAsync(() =>
            {
                if (result is null)
                {
                    ChooserError = "We couldn't start that just now. Please try again.";
                    return;
                }
                if (result.Status == TrialExtendInteraction.AlreadyEntitled || _access.IsUsable)
                {
                    Complete();
                    return;
                }
                RouteAfterExperience(freshSignIn: true);
            }).ConfigureAwait(false);
        }
        finally
        {
            await UiDispatcher.InvokeAsync(() => IsBusy = false).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Signed extension request for the expiry surface.
    /// </summary>
    public async Task<TrialExtensionResult> ExtendTrialAsync(CancellationToken ct) =>
        _account is null
            ? TrialExtensionResult.Refused("unavailable", new TrialStatus())
            : (await _account.ExtendNoCardTrialAsync(ct).ConfigureAwait(false)
               ?? TrialExtensionResult.Refused("unavailable", new TrialStatus()));

    /// <summary>
    /// Only an extension, or a refusal because the user is already entitled, moves the flow on;
    /// other refusals leave the current step in place.
    /// </summary>
    public async Task AfterExtendAsync(TrialExtensionResult result)
    {
        var resolved = string.Equals(
            result.RefusedReason, "already_entitled", StringComparison.Ordinal);
        if (!result.Extended && !resolved) return;
        await RefreshAccessAsync(force: false).ConfigureAwait(false);
        await UiDispatcher.InvokeAsync(() =>
        {
            if (_access.IsUsable) Complete();
            else RouteAfterExperience(freshSignIn: true);
        }).ConfigureAwait(false);
    }

    public void RequestPurchase(OfferSlotCopy copy) =>
        _ = RequestPurchaseAsync(copy);

    /// <summary>The resolved card for a rendered slot — exact match first,
    /// else a card on the same product, preferring the same card id.
    /// </summary>
    internal ResolvedOfferCard CardFor(OfferSlotCopy copy) => CardFor(_offerCards, copy);

    /// <summary>
    /// Exact match first. Otherwise Offers, Final and Nudge cards are searched for a store id equal
    /// to the copy's product. Ordering descending on the id test puts a same-id card ahead of other
    /// same-product cards. An empty product gives no fallback, so the result can be null.
    /// </summary>
    internal static ResolvedOfferCard CardFor(OfferCardSet cards, OfferSlotCopy copy) =>
        cards.CardFor(copy)
        ?? cards.Offers
               .Concat(cards.Final)
               .Concat(cards.Nudge)
               .Where(c => !string.IsNullOrEmpty(copy.OfferProduct) &&
                           string.Equals(c.Product.StoreId, copy.OfferProduct, StringComparison.Ordinal))
               .OrderByDescending(c => c.Id == copy.CardId)
               .FirstOrDefault();

    /// <summary>
    /// Resolves the card, records the selection and tracks the start, sets busy, then requires
    /// sign-in, cancels any earlier activation, runs checkout in the browser under a new linked
    /// token and hands the outcome to FinishPurchaseAsync.
    /// </summary>
    private async Task RequestPurchaseAsync(OfferSlotCopy copy)
    {
        if (IsBusy || _account is null) return;
        var card = CardFor(copy);
        // A rendered slot with no matching card is ignored.
        if (card is null) return;
        var slot = card.Slot;
        var wire = slot.WireValue();
        var plan = card.Product.StoreId; // applied `plan` token = StoreId verbatim
        _selectedSlot = slot;
        _selectedPlan = plan;
        // Tracked before the sign-in check, so this event also fires for users who are then asked
        // to sign in.
        _analytics.Track("checkout_started", new Dictionary<string, object?> { ["slot"] = wire, ["offer_slot"] = wire, ["app_slug"] = "terminaltags", ["plan"] = plan });

        IsBusy = true;
        BusySlot = slot;
        StatusMessage = "Opening secure checkout…";

        if (!_account.IsSignedIn)
        {
            await UiDispatcher.InvokeAsync(() =>
            {
                StatusMessage = "Please sign in first.";
                IsBusy = false;
                BusySlot = null;
            }).ConfigureAwait(false);
            return;
        }

        TerminalTags.Diagnostics.DiagnosticLogBuffer.Shared.Add(
            "info",
            "checkout",
            $"Checkout started: step=offer_purchase plan={plan} card={card.Id} setup={Journey?.OfferSetupContext.GetValueOrDefault("offer_setup") ?? "builtin"}");

        // Abort any stale activation task before the browser opens.
        var oldCts = _activationCts;
        oldCts?.Cancel();
        oldCts?.Dispose();
        // Linked to the app lifetime so that shutdown and a newer checkout can both end this run.
        var cts = CancellationTokenSource.CreateLinkedTokenSource(_appLifetime);
        _activationCts = cts;
        // Set only by the open-url callback; FinishPurchaseAsync uses it to tell a browser failure
        // from a failure to create the session.
        var browserFailed = false;
        var started = DateTimeOffset.UtcNow;

        var runner = new OfferPurchaseRunner(_account.Manager, (uri, ct) =>
        {
            // Throwing lets the runner see a failed browser launch as a failed checkout.
            if (!PlatformLauncher.OpenUrl(uri.ToString()))
            {
                browserFailed = true;
                throw new InvalidOperationException("The system browser did not open.");
            }
            return Task.CompletedTask;
        });
        // Comes from the runner's side, so it is posted to the UI; a run replaced by a newer one
        // ignores the event.
        runner.CheckoutOpened += (_, _) => BravelyAccountGtk.UiDispatcher.Post(() =>
        {
            if (_activationCts != cts) return;
            StatusMessage = "Complete your purchase in your browser. We'll unlock Terminal Tags automatically.";
            ActivatingRecoveryMessage = null;
            _activationElapsed = TimeSpan.Zero;
            OnPropertyChanged(nameof(ActivatingElapsedLabel));
            EnterStep(FlowStep.Activating);
            IsActivating = true;
            IsBusy = false;
            BusySlot = null;
            // Starts the one-second elapsed ticker for this run's token source.
            _ = TickActivationElapsedAsync(cts, started);
            CheckoutOpened?.Invoke();
        });

        OfferPurchaseOutcome outcome;
        // When the claim succeeds it is released in the finally block, and only then.
        var ownsPoll = ActivationPoller.TryClaimForExternalPoll();
        try
        {
            try
            {
                outcome = await runner.RunAsync(card, cts.Token).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                // A cancelled run resets the busy UI and stops without reporting an outcome.
                await UiDispatcher.InvokeAsync(() =>
                {
                    IsBusy = false;
                    BusySlot = null;
                    StatusMessage = null;
                }).ConfigureAwait(false);
                return;
            }
        }
        finally
        {
            if (ownsPoll)
            {
                ActivationPoller.ReleaseExternalPoll();
            }
        }
        await FinishPurchaseAsync(outcome, cts, wire, plan, browserFailed).ConfigureAwait(false);
    }

    /// <summary>
    /// A failure resets the UI with a message matched to the failing step. A superseded or
    /// cancelled run only clears busy. A purchase reads access and completes. Anything else counts
    /// as paid but still pending and shows the recovery message.
    /// </summary>
    private async Task FinishPurchaseAsync(OfferPurchaseOutcome outcome, CancellationTokenSource cts, string slotWire, string plan, bool browserFailed)
    {
        if (outcome is OfferPurchaseOutcome.Failed failed)
        {
            TerminalTags.Diagnostics.DiagnosticLogBuffer.Shared.Add(
                "warn",
                "checkout",
                $"Checkout failed: step={(browserFailed ? "open_url" : "session_create")} plan={plan} reason={failed.Reason}");
            await UiDispatcher.InvokeAsync(() =>
            {
                IsBusy = false;
                BusySlot = null;
                StatusMessage = browserFailed
                    ? "Couldn't open your browser. Please try again."
                    : "Checkout is unavailable right now. Please try again.";
                _analytics.Track("checkout_failed", new Dictionary<string, object?> { ["slot"] = slotWire, ["plan"] = plan });
            }).ConfigureAwait(false);
            return;
        }

        // A newer checkout or poll owns the window now, so this result is dropped.
        if (_activationCts != cts || cts.IsCancellationRequested)
        {
            await UiDispatcher.InvokeAsync(() => { IsBusy = false; BusySlot = null; }).ConfigureAwait(false);
            return;
        }

        if (outcome is OfferPurchaseOutcome.Purchased)
        {
            TerminalTags.Diagnostics.DiagnosticLogBuffer.Shared.Add(
                "info", "checkout", $"Checkout completed: plan={plan} outcome=purchased");
            await RefreshAccessAsync(force: false).ConfigureAwait(false);
            await UiDispatcher.InvokeAsync(() =>
            {
                // Checked again on the UI thread because the refresh above is awaited.
                if (_activationCts != cts) return;
                IsActivating = false;
                CompleteActivatedPurchase();
            })
            .ConfigureAwait(false);
            return;
        }

        TerminalTags.Diagnostics.DiagnosticLogBuffer.Shared.Add(
            "info", "checkout", $"Checkout still pending when the activation poll ran out: plan={plan}");
        await UiDispatcher.InvokeAsync(() =>
        {
            if (_activationCts != cts) return;
            IsActivating = false;
            _analytics.Track(
                "checkout_activation_delayed",
                new Dictionary<string, object?> { ["recoverable"] = true });
            ActivatingRecoveryMessage =
                "Your purchase is confirmed. We're still finishing activation. You can keep waiting, or come back later and we'll have it ready.";
        }).ConfigureAwait(false);
    }

    /// <summary>
    /// Posts the elapsed time once a second while this run is current, uncancelled, on the
    /// Activating step and still activating; cancellation or disposal of the source ends it
    /// quietly.
    /// </summary>
    private async Task TickActivationElapsedAsync(CancellationTokenSource cts, DateTimeOffset started)
    {
        try
        {
            while (_activationCts == cts &&
                   !cts.IsCancellationRequested &&
                   Step == FlowStep.Activating &&
                   IsActivating)
            {
                await Task.Delay(TimeSpan.FromSeconds(1), cts.Token).ConfigureAwait(false);
                PostActivationElapsed(started);
            }
        }
        catch (OperationCanceledException)
        {
        }
        catch (ObjectDisposedException)
        {
        }
    }

    /// <summary>
    /// Fetches only for a signed-in account whose access maps to a money surface or is an active
    /// trial.
    /// </summary>
    private async Task ResolveOfferScreensIfDueAsync()
    {
        if (_account is not { IsSignedIn: true })
        {
            return;
        }
        var current = MoneySurfaceRouter.For(_access);
        if (current == MoneySurface.None && _access.Kind != AccessStateKind.TrialActive) return;
        await ResolveOfferScreensAsync().ConfigureAwait(false);
    }

    /// <summary>
    /// The screens are rebuilt only when the fetched source differs from the current one.
    /// </summary>
    internal async Task ResolveOfferScreensAsync()
    {
        if (_account is null) return;
        var screens = await _account.OfferScreensAsync().ConfigureAwait(false);
        await UiDispatcher.InvokeAsync(() =>
        {
            if (screens.Source == _offerScreens.Source) return;
            UseOfferScreens(screens);
        }).ConfigureAwait(false);
    }

    /// <summary>
    /// Cards are rebuilt from the new screens, then all three dependent properties are announced.
    /// </summary>
    internal void UseOfferScreens(ResolvedOfferScreens screens)
    {
        ArgumentNullException.ThrowIfNull(screens);
        _offerScreens = screens;
        _offerCards = OfferCards.Build(screens);
        OnPropertyChanged(nameof(Screens));
        OnPropertyChanged(nameof(Cards));
        OnPropertyChanged(nameof(OfferSlots));
    }

    /// <summary>
    /// Asks the server whether the account is pro, reads cached access, then completes when pro or
    /// usable, asks the user to wait when the answer was unresolved, and otherwise reports no
    /// purchase; a 401 has its own message.
    /// </summary>
    private async Task SyncPurchasesAsync()
    {
        if (IsBusy || _account == null) return;
        IsBusy = true;
        StatusMessage = "Checking your account…";
        try
        {
            var (isPro, resolved) = await _account.ConfirmIsProAsync(_appLifetime).ConfigureAwait(false);
            await RefreshAccessAsync(force: false).ConfigureAwait(false);
            await UiDispatcher.InvokeAsync(() =>
            {
                if (isPro || _access.IsUsable)
                {
                    _analytics.Track("subscription_restored");
                    Complete();
                }
                else if (!resolved)
                {
                    StatusMessage = "Still checking. Please try again in a moment.";
                }
                else
                {
                    StatusMessage = "No purchase found on this account yet.";
                }
            }).ConfigureAwait(false);
        }
        catch (BravelyApiException apiEx) when (apiEx.StatusCode == 401)
        {
            await UiDispatcher.InvokeAsync(() =>
                StatusMessage = "Your session expired. Please sign in again to check your purchases.").ConfigureAwait(false);
        }
        catch (Exception)
        {
            await UiDispatcher.InvokeAsync(() =>
                StatusMessage = "We couldn't check your purchases just now. Please try again.").ConfigureAwait(false);
        }
        finally
        {
            await UiDispatcher.InvokeAsync(() => IsBusy = false).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Consumes a pending pay-first claim right after sign-in, then runs the
    /// activation poll.
    /// </summary>
    private async Task ConsumeClaimThenActivateAsync()
    {
        if (_account is null) return;
        // Activating is shown before the claim call so the user sees progress during it.
        await UiDispatcher.InvokeAsync(() => { EnterStep(FlowStep.Activating); IsActivating = true; }).ConfigureAwait(false);

        try
        {
            var result = await _account.ConsumePayFirstClaimAsync(
                _claims.PendingClaimToken, _appLifetime).ConfigureAwait(false);
            if (result.Bound)
            {
                _analytics.Track("account_linked", new Dictionary<string, object?> { ["offer_slot"] = _claims.PendingOfferSlot ?? string.Empty, ["status"] = result.Status ?? string.Empty });
            }
        }
        catch (Exception ex)
        {
            TerminalTags.Diagnostics.DiagnosticLogBuffer.Shared.Add(
                "error", "activation", "Pay-first claim consume failed.", ex);
            // A failed claim is logged and tracked, but the poll below still runs.
            _analytics.Track("checkout_activation_delayed", new Dictionary<string, object?> { ["reason"] = "consume_error" });
        }

        await StartActivationPollAsync().ConfigureAwait(false);
    }

    /// <summary>
    /// Replaces any current run with a new linked token source and polls. While another owner is
    /// already polling, it checks the cached access for Entitled, posts elapsed time, waits the
    /// handoff interval and asks again; the outcome either completes the purchase or shows
    /// recovery.
    /// </summary>
    private async Task StartActivationPollAsync()
    {
        if (_account is null) return;
        await UiDispatcher.InvokeAsync(() =>
        {
            ActivatingRecoveryMessage = null;
            _activationElapsed = TimeSpan.Zero;
            OnPropertyChanged(nameof(ActivatingElapsedLabel));
        }).ConfigureAwait(false);
        var oldCts = _activationCts;
        oldCts?.Cancel();
        oldCts?.Dispose();
        var cts = CancellationTokenSource.CreateLinkedTokenSource(_appLifetime);
        _activationCts = cts;
        var started = DateTimeOffset.UtcNow;
        var poller = new ActivationPoller(_account, _analytics);
        poller.Tick += elapsed => PostActivationElapsed(started);
        ActivationOutcome outcome;
        while (true)
        {
            outcome = await poller.PollAsync(cts.Token).ConfigureAwait(false);
            // Any answer other than AlreadyPolling, or a cancel, ends the wait loop.
            if (outcome != ActivationOutcome.AlreadyPolling || cts.IsCancellationRequested)
            {
                break;
            }
            // Another poller may have already activated the account; the cached access then counts
            // as active.
            if (_account.AccessState.Kind == AccessStateKind.Entitled)
            {
                outcome = ActivationOutcome.Active;
                break;
            }
            PostActivationElapsed(started);
            try
            {
                await Task.Delay(ResidentPurchaseWatch.PollHandoffWait, cts.Token).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                break;
            }
        }
        // A newer run or a cancel leaves the UI to whoever replaced this one.
        if (_activationCts != cts || cts.IsCancellationRequested) return;
        if (outcome == ActivationOutcome.Active)
        {
            await RefreshAccessAsync(force: false).ConfigureAwait(false);
        }
        await UiDispatcher.InvokeAsync(() =>
        {
            IsActivating = false;
            if (outcome == ActivationOutcome.Active)
            {
                CompleteActivatedPurchase();
            }
            else
            {
                _analytics.Track(
                    "checkout_activation_delayed",
                    new Dictionary<string, object?> { ["recoverable"] = true });
                ActivatingRecoveryMessage =
                    "Your purchase is confirmed. We're still finishing activation. You can keep waiting, or come back later and we'll have it ready.";
            }
        }).ConfigureAwait(false);
    }

    /// <summary>
    /// Tracks activation and purchase with the slot and plan, clears the pending claim, then
    /// completes the flow.
    /// </summary>
    private void CompleteActivatedPurchase()
    {
        // The slot comes from this session's checkout, else from the pending claim, else it is
        // empty.
        var slot = _selectedSlot?.WireValue() ?? _claims.PendingOfferSlot ?? string.Empty;
        // With no recorded plan, the canonical token for the selected slot is used; with neither,
        // it is empty.
        var plan = _selectedPlan ?? (_selectedSlot is { } selected ? CanonicalPlanToken(selected) : string.Empty);
        _analytics.Track("subscription_activated");
        _analytics.Track(
            "purchase_completed",
            new Dictionary<string, object?>
            {
                ["slot"] = slot,
                ["offer_slot"] = slot,
                ["sku"] = slot,
                ["product_id"] = slot,
                ["app_slug"] = "terminaltags",
                ["plan"] = plan,
                ["channel"] = "paddle"
            });
        _claims.ClearPendingPurchase();
        Complete();
    }

    /// <summary>
    /// Acts only on a money surface or on an idle Activating step, and applies the account's cached
    /// access. Unless that access is Entitled nothing more happens. A money surface with no
    /// checkout from here just completes; otherwise the poll is cancelled and the purchase is
    /// completed with tracking.
    /// </summary>
    internal void PurchaseRegistered()
    {
        if (_account is not { } account) return;
        var idle = Step == FlowStep.Activating && !IsActivating;
        if (!IsMoneySurface(Step) && !idle) return;
        var access = account.AccessState;
        ApplyAccess(access);
        if (access.Kind != AccessStateKind.Entitled)
        {
            return;
        }
        if (!idle && _selectedSlot is null)
        {
            Complete();
            return;
        }
        _activationCts?.Cancel();
        IsActivating = false;
        CompleteActivatedPurchase();
    }

    /// <summary>
    /// Posted rather than awaited so that pollers and tickers never block on the UI thread.
    /// </summary>
    private void PostActivationElapsed(DateTimeOffset started)
    {
        BravelyAccountGtk.UiDispatcher.Post(() =>
        {
            _activationElapsed = DateTimeOffset.UtcNow - started;
            OnPropertyChanged(nameof(ActivatingElapsedLabel));
        });
    }

    /// <summary>
    /// Cancels the current checkout or poll so its callbacks go quiet, then routes as after a fresh
    /// sign-in.
    /// </summary>
    private void ContinueInBackground()
    {
        _activationCts?.Cancel();
        IsActivating = false;
        StatusMessage = null;
        RouteAfterExperience(freshSignIn: true);
    }

    public void Quit() => QuitRequested?.Invoke();

    public void SignOut() => SignOutRequested?.Invoke();

    public static void OpenUrl(string url) => PlatformLauncher.OpenUrl(url);

    /// <summary>
    /// Treats the user as unentitled and announces both identity and access before showing SignIn.
    /// </summary>
    public void ResetToSignIn()
    {
        _access = AccessState.Unentitled;
        OnPropertyChanged(nameof(SignedInEmail));
        RaiseAccessProps();
        EnterStep(FlowStep.SignIn);
    }

    private void Complete() => Completed?.Invoke();

    /// <summary>
    /// Each step change clears the chooser error; entering SignIn also emits the login-screen event
    /// on the flow.
    /// </summary>
    private void EnterStep(FlowStep step)
    {
        ChooserError = null;
        Step = step;
        if (step == FlowStep.SignIn)
        {
            _flow?.EmitLoginScreenShown();
        }
    }

    /// <summary>
    /// A forced call reads the server; otherwise the account's cached state is used. Either way it
    /// is applied on the UI thread.
    /// </summary>
    private async Task RefreshAccessAsync(bool force)
    {
        if (_account is null) return;
        var access = force
            ? await _account.GetAccessStateAsync(BravelyEntitlementReadKind.Forced, _appLifetime).ConfigureAwait(false)
            : _account.AccessState;
        await UiDispatcher.InvokeAsync(() => ApplyAccess(access)).ConfigureAwait(false);
    }

    /// <summary>
    /// One server read when a surface opens; closes the flow once access is
    /// confirmed.
    /// </summary>
    private async Task ConfirmOnOpenAsync()
    {
        if (_account is null) return;
        var access = await _account.GetAccessStateAsync(BravelyEntitlementReadKind.SurfaceOpen, _appLifetime).ConfigureAwait(false);
        await UiDispatcher.InvokeAsync(() =>
        {
            ApplyAccess(access);
            if (access.Kind == AccessStateKind.Entitled)
                Complete();
        }).ConfigureAwait(false);
    }

    /// <summary>
    /// Re-confirms access when a money surface is shown again.
    /// </summary>
    internal void MoneySurfaceResumed()
    {
        // Does nothing unless a money surface is showing.
        if (!IsMoneySurface(Step)) return;
        ConfirmOnOpenAsync();
    }

    /// <summary>
    /// These five steps are where a purchase can happen; Activating and Loading are not among them.
    /// </summary>
    internal static bool IsMoneySurface(FlowStep step) =>
        step is FlowStep.TrialChooser
             or FlowStep.TrialExpiry
             or FlowStep.FinalPaywall
             or FlowStep.Nudge
             or FlowStep.Offers;

    private void RaiseStepProps()
    {
        OnPropertyChanged(nameof(IsLoading));
        OnPropertyChanged(nameof(IsWelcome));
        OnPropertyChanged(nameof(IsSignIn));
        OnPropertyChanged(nameof(IsExperience));
        OnPropertyChanged(nameof(IsTrialChooser));
        OnPropertyChanged(nameof(IsOffers));
        OnPropertyChanged(nameof(IsActivatingStep));
        OnPropertyChanged(nameof(IsTrialExpiry));
        OnPropertyChanged(nameof(IsFinalPaywall));
        OnPropertyChanged(nameof(IsNudge));
        OnPropertyChanged(nameof(IsLaunchHold));
    }

    private void RaiseAccessProps()
    {
        OnPropertyChanged(nameof(Access));
        OnPropertyChanged(nameof(TryNowAvailable));
        OnPropertyChanged(nameof(ExtensionAvailable));
        OnPropertyChanged(nameof(TrialRemaining));
        OnPropertyChanged(nameof(TrialAge));
    }

    /// <summary>
    /// Fixed plan token for each slot; any slot not listed maps to "onetime", the same as Hook.
    /// </summary>
    public static string CanonicalPlanToken(OfferSlot slot) =>
        slot switch
        {
            OfferSlot.Hook => "onetime",
            OfferSlot.Gso => "premium_annual",
            OfferSlot.FrontLtv => "premium_lifetime",
            _ => "onetime",
        };
}

/*
 * A GTK application window that hosts the onboarding and paywall flow as a Stack of named panels,
 * one per view-model step, inside an Overlay that the guided-tour host draws over. The constructor
 * builds the panels, routes view-model events to the window's own events and to the dependency
 * callbacks, sizes the window for the first step, and starts the onboarding engine without
 * awaiting it. View-model property changes are posted to the UI dispatcher, where SyncStep chooses
 * the visible panel and ApplyStepSize resizes the window. One cancellation source is cancelled on
 * destroy and stops engine creation and experience runs, and the _destroyed flag makes later
 * dispatcher callbacks return early.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Threading;
using System.Threading.Tasks;
using BravelyAccount;
using BravelyAccount.Offer;
using BravelyAccount.Onboarding;
using BravelyAccountGtk;
using Gdk;
using Gtk;
using GObject;
using Gio;
using Action = System.Action;
using Task = System.Threading.Tasks.Task;
using TerminalTags;
using TerminalTags.Diagnostics;
using TerminalTags.Services;
using TerminalTags.Settings;
using TerminalTags.ViewModels;
using Ui = TerminalTags.Gtk.TerminalTagsUi;

namespace TerminalTags.Gtk;

internal sealed class TerminalTagsFlowWindow : ApplicationWindow
{
    /// <summary>
    /// Callbacks supplied by the host application, so the window can start tagging, read session
    /// preflight, sign out and quit without owning those services.
    /// </summary>
    internal sealed class Deps
    {
        /// <summary>
        /// Reports whether the tagger could be started; StartExperiencePick calls BeginWindowPick
        /// only when this returns true.
        /// </summary>
        public required Func<bool> EnsureTagger { get; init; }

        public required Func<bool> BeginWindowPick { get; init; }

        /// <summary>
        /// Called again each time a value is needed: once when the engine config is built, and on
        /// every evaluation of the steps-optional predicate, so it reflects the current session.
        /// </summary>
        public required Func<TerminalTags.Onboarding.SessionPreflight> Preflight { get; init; }

        public required Func<Task> SignOut { get; init; }

        public required Action Quit { get; init; }
    }

    /// <summary>
    /// Passed to the rounded anchor host so the spotlight cutout matches the tag button's rounded
    /// corners.
    /// </summary>
    internal const int TagButtonCornerRadius = 8;

    private readonly Deps _deps;
    private readonly OnboardingFlowViewModel _vm;
    private readonly BravelyAccountService? _account;
    private readonly AppSettings _settings;
    private readonly global::Gtk.Overlay _overlay;
    private readonly global::Gtk.Stack _stack;
    private readonly Label _activatingHeadline;
    private readonly Label _activatingElapsed;
    private readonly Label _activatingRecovery;
    private readonly Button _activatingKeepWaiting;
    private readonly Button _tagNow;
    /// <summary>
    /// Guided-tour host drawn over _overlay; its "tag_a_window" anchor is the row that holds the
    /// tag button, not the button itself.
    /// </summary>
    private readonly BravelyGtkOnboardingHost _host;
    private readonly SpotlightCornerPainter _spotlightCorners;
    private readonly OnboardingSignals _signals;
    /// <summary>
    /// Set after StartFlowAsync tries to create the engine; stays null when there is no account or
    /// creation threw, and RunExperienceAsync then does nothing.
    /// </summary>
    private OnboardingFlow? _flow;
    /// <summary>
    /// Last step whose size was applied; repeated Step notifications for the same step skip the
    /// resize.
    /// </summary>
    private OnboardingFlowViewModel.FlowStep? _appliedSizeStep;
    /// <summary>
    /// Set by MarkCompleted and decides whether closing the window raises ClosedBeforeComplete.
    /// </summary>
    private bool _completed;
    /// <summary>
    /// Set by the destroy handler and checked by SyncStep, ApplyStepSize, the launch-hold callbacks
    /// and the public entry points, so they stop touching widgets and the view model after
    /// teardown.
    /// </summary>
    private bool _destroyed;

    public event Action? ClosedBeforeComplete;

    public event Action? Completed;

    public event Action? CheckoutOpened;

    public event Action? ReinitRequested;

    /// <summary>
    /// Its token goes to engine creation and to each experience run; the destroy handler cancels
    /// and disposes it.
    /// </summary>
    private readonly CancellationTokenSource _flowCts = new();

    public TerminalTagsFlowWindow(
        global::Gtk.Application app,
        BravelyAccountService? account,
        AnalyticsService analytics,
        AppSettings settings,
        OnboardingSignals signals,
        LaunchRoute initialRoute,
        OnboardingFlowViewModel.FlowEntry entry,
        CancellationToken appLifetime,
        Deps deps)
        : base()
    {
        Application = app;
        _deps = deps;
        _account = account;
        _settings = settings;
        _signals = signals;
        Title = "Terminal Tags";
        SetDefaultSize(520, 620);
        AddCssClass("terminaltags-root");

        // The view model is created before any panel because the views and several panel builders
        // read it or subscribe to it.
        _vm = new OnboardingFlowViewModel(account, analytics, initialRoute, entry, appLifetime);

        _stack = new global::Gtk.Stack { Hexpand = true, Vexpand = true };
        _stack.SetTransitionType(StackTransitionType.Crossfade);
        _stack.AddNamed(BuildLoadingPanel(), "loading");
        _stack.AddNamed(BuildLaunchHoldPanel(), "launchhold");
        _stack.AddNamed(new TerminalTagsWelcomeView(_vm), "welcome");
        _stack.AddNamed(new TerminalTagsSignInView(_vm), "signin");
        (Widget experiencePanel, Button tagNow, Widget experienceAnchor) = BuildExperiencePanel();
        _tagNow = tagNow;
        _stack.AddNamed(experiencePanel, "experience");
        _stack.AddNamed(new TerminalTagsTrialChooserView(_vm), "chooser");
        _stack.AddNamed(new TerminalTagsOffersView(_vm), "offers");
        (Box activatingPanel, Label activatingHeadline, Label activatingElapsed,
            Label activatingRecovery, Button activatingKeepWaiting) = BuildActivatingPanel();
        _activatingHeadline = activatingHeadline;
        _activatingElapsed = activatingElapsed;
        _activatingRecovery = activatingRecovery;
        _activatingKeepWaiting = activatingKeepWaiting;
        _stack.AddNamed(activatingPanel, "activating");
        _stack.AddNamed(new TerminalTagsTrialExpiryView(_vm), "expiry");
        _stack.AddNamed(new TerminalTagsFinalPaywallView(_vm), "finalwall");

        // The stack sits inside the overlay so guided-tour cards and the spotlight scrim can be
        // layered above whichever panel is visible.
        _overlay = new global::Gtk.Overlay { Hexpand = true, Vexpand = true };
        _overlay.SetChild(_stack);
        SetChild(_overlay);

        _host = new BravelyGtkOnboardingHost(_overlay, this, _vm.AppTheme);
        _host.RegisterAnchor("tag_a_window", experienceAnchor);
        // Scrim opacity is computed on each call, so it follows the current theme and the host's
        // light or dark detection, and falls back to GtkUi.IsLightSurface when the host reports
        // null.
        _spotlightCorners = new SpotlightCornerPainter(
            _overlay,
            () =>
            {
                OfferTheme theme = _vm.AppTheme;
                bool isLight = _host.HostIsLight ?? GtkUi.IsLightSurface;
                return GuidedCardPalette.For(theme, isLight).ScrimOpacity;
            });
        _vm.Completed += OnVmCompleted;
        _vm.ExperienceRequested += RunExperienceAsync;
        _vm.QuitRequested += () => _deps.Quit();
        _vm.CheckoutOpened += () => CheckoutOpened?.Invoke();
        // The returned task is discarded; SignOutAsync swallows sign-out errors itself, so its
        // reset to sign-in still runs.
        _vm.SignOutRequested += () => SignOutAsync();
        _vm.ReinitRequested += () => ReinitRequested?.Invoke();
        _vm.LaunchRetryRequested += () => LaunchRetryRequested?.Invoke();
        _vm.PropertyChanged += OnVmPropertyChanged;

        // Returning false lets the close go ahead; the handler only reports an early close and
        // never blocks it.
        OnCloseRequest += (_, __) =>
        {
            if (!_completed)
            {
                ClosedBeforeComplete?.Invoke();
            }

            return false;
        };

        // Reacts only to the is-active property, and only when the window has become active,
        // telling the view model the money surface resumed.
        OnNotify += (_, args) =>
        {
            if (args.Pspec.GetName() != "is-active")
            {
                return;
            }

            if (_destroyed || !IsActive)
            {
                return;
            }

            _vm.MoneySurfaceResumed();
        };

        // The flag is set first so queued callbacks return early; Cancel and Dispose are guarded
        // separately so a failure in one doesn't skip the other.
        OnDestroy += (_, _) =>
        {
            _destroyed = true;
            try { _flowCts.Cancel(); } catch { }
            try { _flowCts.Dispose(); } catch { }
        };

        // Sizing comes before SyncStep so the first panel appears at its step's size; the engine
        // start is fire-and-forget and logs its own failures.
        ApplyStepSize(_vm.Step);
        SyncStep();
        _ = StartFlowAsync();
    }

    public void MarkCompleted() => _completed = true;

    /// <summary>
    /// Ignored once the flow has completed or the window is destroyed.
    /// </summary>
    public void PurchaseRegistered()
    {
        if (_completed || _destroyed)
        {
            return;
        }

        _vm.PurchaseRegistered();
    }

    /// <summary>
    /// Creates the engine only when an account service exists, adds the nudge panel that needs it,
    /// then starts the view model. If any of this throws, the view model is started again with no
    /// engine so the user can still be routed.
    /// </summary>
    private async Task StartFlowAsync()
    {
        OnboardingFlow? flow = null;
        try
        {
            if (_account != null)
            {
                // Because of ConfigureAwait(false), the code after this await may run off the UI
                // thread, so the panel registration below goes through UiDispatcher.
                flow = await OnboardingFlow.CreateAsync(
                    TerminalTags.Onboarding.TerminalTagsExperience.Config(
                        _settings,
                        _deps.Preflight(),
                        null),
                    new RoundedAnchorOnboardingHost(
                        _host,
                        "tag_a_window",
                        TerminalTagsFlowWindow.TagButtonCornerRadius,
                        _spotlightCorners),
                    _signals,
                    _account.Manager,
                    _account.SecretStore,
                    _flowCts.Token).ConfigureAwait(false);
                // The engine evaluates this predicate, reading current access state and preflight
                // each time, so guided steps become skippable when access allows it or tagging
                // isn't possible in this session.
                flow.StepsOptionalWhen(
                    () => BravelyLaunchRouter.ExperienceStepsAreOptional(_account.AccessState)
                          || !_deps.Preflight().CanTag);
            }

            _flow = flow;

            // Register the Nudge step view on the UI thread.
            await UiDispatcher.InvokeAsync(() =>
            {
                // Added here rather than in the constructor because the view takes the engine.
                // Until this runs, SyncStep shows "loading" for a Nudge step, so SyncStep runs
                // again here to show a view model already on Nudge.
                _stack.AddNamed(new TerminalTagsTrialNudgeView(_vm, flow!), "nudge");
                SyncStep();
            }).ConfigureAwait(false);

            await _vm.StartAsync(flow).ConfigureAwait(false);
        }
        catch (Exception engineEx)
        {
            // Engine init failed; route without the engine.
            DiagnosticLogBuffer.Shared.Add("warn", "onboarding",
                "Onboarding flow start failed; routing without the engine.", engineEx);
            try
            {
                // A second failure is only logged, leaving the window on whatever panel the
                // current step maps to.
                await _vm.StartAsync(flow: null).ConfigureAwait(false);
            }
            catch (Exception fallbackEx)
            {
                DiagnosticLogBuffer.Shared.Add("error", "onboarding",
                    "Routing without the engine failed too.", fallbackEx);
            }
        }
    }

    /// <summary>
    /// Runs the engine's guided experience when the view model asks for it; with no engine it
    /// returns at once, and cancellation from destroying the window ends it quietly.
    /// </summary>
    private async Task RunExperienceAsync()
    {
        OnboardingFlow? flow = _flow;
        if (flow == null)
        {
            return;
        }

        try
        {
            await flow.RunAsync(_flowCts.Token).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
        }
    }

    /// <summary>
    /// Changes can arrive off the UI thread, so every update is posted to the dispatcher. A Step
    /// change resizes and switches panels, while the activating labels are updated in place. The
    /// recovery message and the show-recovery flag share one case, so a change to either refreshes
    /// the label text, the label's visibility and the keep-waiting button together.
    /// </summary>
    private void OnVmPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        UiDispatcher.Post(() =>
        {
            switch (e.PropertyName)
            {
                case nameof(OnboardingFlowViewModel.Step):
                    ApplyStepSize(_vm.Step);
                    SyncStep();
                    break;
                case nameof(OnboardingFlowViewModel.ActivatingElapsedLabel):
                    _activatingElapsed.SetText(_vm.ActivatingElapsedLabel);
                    break;
                case nameof(OnboardingFlowViewModel.ActivatingRecoveryMessage):
                case nameof(OnboardingFlowViewModel.ActivatingShowRecovery):
                    _activatingRecovery.SetText(_vm.ActivatingRecoveryMessage ?? string.Empty);
                    _activatingRecovery.SetVisible(_vm.ActivatingShowRecovery);
                    _activatingKeepWaiting.SetVisible(_vm.ActivatingShowRecovery);
                    break;
            }
        });
    }

    private void SyncStep()
    {
        if (_destroyed)
        {
            return;
        }

        // Unknown steps fall back to "signin". A name with no child yet falls back to "loading",
        // for example Step = Nudge before StartFlowAsync has added "nudge", so the spinner shows.
        string name = _vm.Step switch
        {
            OnboardingFlowViewModel.FlowStep.Loading => "loading",
            OnboardingFlowViewModel.FlowStep.Welcome => "welcome",
            OnboardingFlowViewModel.FlowStep.SignIn => "signin",
            OnboardingFlowViewModel.FlowStep.Experience => "experience",
            OnboardingFlowViewModel.FlowStep.TrialChooser => "chooser",
            OnboardingFlowViewModel.FlowStep.Offers => "offers",
            OnboardingFlowViewModel.FlowStep.Activating => "activating",
            OnboardingFlowViewModel.FlowStep.TrialExpiry => "expiry",
            OnboardingFlowViewModel.FlowStep.FinalPaywall => "finalwall",
            OnboardingFlowViewModel.FlowStep.Nudge => "nudge",
            OnboardingFlowViewModel.FlowStep.LaunchHold => "launchhold",
            _ => "signin",
        };

        if (_stack.GetChildByName(name) == null)
        {
            name = "loading";
        }

        _stack.SetVisibleChildName(name);

        // The headline is otherwise set only when the panel is built, so entering Activating
        // reloads it together with the other activating labels.
        if (_vm.Step == OnboardingFlowViewModel.FlowStep.Activating)
        {
            _activatingHeadline.SetText(_vm.ActivatingHeadline);
            _activatingElapsed.SetText(_vm.ActivatingElapsedLabel);
            _activatingRecovery.SetText(_vm.ActivatingRecoveryMessage ?? string.Empty);
            _activatingRecovery.SetVisible(_vm.ActivatingShowRecovery);
            _activatingKeepWaiting.SetVisible(_vm.ActivatingShowRecovery);
        }
    }

    /// <summary>
    /// Completion is marked before Completed is raised, so a close caused by a Completed handler
    /// doesn't also raise ClosedBeforeComplete.
    /// </summary>
    private void OnVmCompleted()
    {
        MarkCompleted();
        Completed?.Invoke();
    }

    /// <summary>
    /// Sign-out errors are swallowed, and the view model is reset to sign-in on the UI thread
    /// whether or not an account exists.
    /// </summary>
    private async Task SignOutAsync()
    {
        if (_account != null)
        {
            try
            {
                await _deps.SignOut().ConfigureAwait(false);
            }
            catch
            {
            }
        }

        await BravelyAccountGtk.UiDispatcher.InvokeAsync(() => _vm.ResetToSignIn()).ConfigureAwait(false);
    }

    /// <summary>
    /// The content is centred inside a scroller so it stays reachable when the window is small.
    /// </summary>
    private (Widget experience, Button tagNow, Widget tagNowArea) BuildExperiencePanel()
    {
        Box wrap = GtkUi.Box(Orientation.Vertical, 14);
        wrap.Halign = Align.Center;
        wrap.Valign = Align.Center;
        wrap.MarginStart = 32;
        wrap.MarginEnd = 32;
        wrap.MarginTop = 24;
        wrap.MarginBottom = 24;

        Button tag = Button.NewWithLabel("Tag a Window");
        tag.AddCssClass("cta-loud");
        tag.AddCssClass("terminaltags-tag-now");
        // The button is passed along so the pick can disable it while it starts.
        tag.OnClicked += (_, __) => StartExperiencePick(tag);

        Box anchorRow = GtkUi.Box(Orientation.Horizontal, 0);
        anchorRow.Halign = Align.Center;
        anchorRow.Append(tag);
        wrap.Append(anchorRow);

        // The keyboard hint appears only when a hotkey display string exists.
        string hotkey = TerminalTags.Onboarding.TerminalTagsExperience.HotkeyDisplay(_settings);
        if (!string.IsNullOrEmpty(hotkey))
        {
            var hint = new Label
            {
                Wrap = true,
                MaxWidthChars = 52,
                Justify = Justification.Center,
            };
            hint.AddCssClass("muted");
            hint.SetText($"Prefer the keyboard? {hotkey} starts a tag from anywhere.");
            wrap.Append(hint);
        }

        var scroller = ScrolledWindow.New();
        scroller.Hexpand = true;
        scroller.Vexpand = true;
        scroller.SetChild(wrap);
        return (scroller, tag, anchorRow);
    }

    /// <summary>
    /// Disables the trigger while the tagger and window pick start synchronously; a failure to
    /// start is only logged. Re-enabling the button and presenting the window is posted, so it runs
    /// after this handler returns and also runs when a dependency throws.
    /// </summary>
    private void StartExperiencePick(Button trigger)
    {
        trigger.Sensitive = false;
        try
        {
            bool beganCapture = _deps.EnsureTagger();
            // Short-circuits, so BeginWindowPick isn't called when the tagger could not start.
            bool beganPick = beganCapture && _deps.BeginWindowPick();
            if (!beganPick)
            {
                DiagnosticLogBuffer.Shared.Add(
                    "warn", "onboarding", "Onboarding pick unavailable in this session.");
            }
        }
        finally
        {
            UiDispatcher.Post(() =>
            {
                try
                {
                    trigger.Sensitive = true;
                    Present();
                }
                catch
                {
                }
            });
        }
    }

    private static Widget BuildLoadingPanel()
    {
        Box box = GtkUi.Box(Orientation.Vertical, 0);
        box.Halign = Align.Center;
        box.Valign = Align.Center;
        box.Hexpand = true;
        box.Vexpand = true;
        var spinner = new Spinner { WidthRequest = 28, HeightRequest = 28 };
        spinner.Start();
        box.Append(spinner);
        return box;
    }

    /// <summary>
    /// The message label and Try again button are captured by the subscription below, so this panel
    /// stays current without extra window fields.
    /// </summary>
    private Widget BuildLaunchHoldPanel()
    {
        Box box = GtkUi.Box(Orientation.Vertical, 14);
        box.Halign = Align.Center;
        box.Valign = Align.Center;
        box.Hexpand = true;
        box.Vexpand = true;

        var title = new Label();
        title.AddCssClass("h1");
        title.SetText("Terminal Tags");
        box.Append(title);

        var message = new Label
        {
            Wrap = true,
            MaxWidthChars = 44,
            Justify = Justification.Center,
        };
        message.AddCssClass("muted");
        message.SetText(_vm.LaunchHoldMessage);
        box.Append(message);

        var tryAgain = Button.NewWithLabel("Try again");
        tryAgain.AddCssClass("cta-default");
        tryAgain.Halign = Align.Center;
        tryAgain.MarginTop = 8;
        tryAgain.OnClicked += (_, __) => _vm.TryAgainFromLaunchHold();
        box.Append(tryAgain);

        var switchCode = Button.NewWithLabel("Use a different account");
        switchCode.AddCssClass("flat");
        switchCode.Halign = Align.Center;
        switchCode.OnClicked += (_, __) => _vm.SignOut();
        box.Append(switchCode);

        var quit = Button.NewWithLabel("Quit");
        quit.AddCssClass("flat");
        quit.Halign = Align.Center;
        quit.OnClicked += (_, __) => _vm.Quit();
        box.Append(quit);

        // The message label and the Try again enabled-state follow
        // view-model changes on the UI dispatcher.
        _vm.PropertyChanged += (_, e) => UiDispatcher.Post(() =>
        {
            if (_destroyed)
            {
                return;
            }
            if (e.PropertyName is nameof(OnboardingFlowViewModel.LaunchHoldMessage)
                or nameof(OnboardingFlowViewModel.LaunchHoldChecking))
            {
                message.SetText(_vm.LaunchHoldMessage);
                tryAgain.Sensitive = !_vm.LaunchHoldChecking;
            }
        });
        return box;
    }

    /// <summary>
    /// Becomes false once the window is destroyed, whatever step the view model is on.
    /// </summary>
    public bool IsOnLaunchHold =>
        !_destroyed && _vm.Step == OnboardingFlowViewModel.FlowStep.LaunchHold;

    /// <summary>
    /// Posted to the UI thread so callers on any thread can use it; dropped if the window is
    /// destroyed before the post runs.
    /// </summary>
    public void ResolveLaunchHold(LaunchRoute route) =>
        UiDispatcher.Post(() =>
        {
            if (!_destroyed)
            {
                _vm.ResolveLaunchHold(route);
            }
        });

    /// <summary>
    /// Uses the same posting and destroyed guard as ResolveLaunchHold.
    /// </summary>
    public void LaunchHoldStillUnanswered() =>
        UiDispatcher.Post(() =>
        {
            if (!_destroyed)
            {
                _vm.LaunchHoldStillUnanswered();
            }
        });

    public event Action? LaunchRetryRequested;

    /// <summary>
    /// Returns the labels and keep-waiting button so the window can update them in place; the
    /// recovery label and keep-waiting button start hidden until the view model sets
    /// ActivatingShowRecovery.
    /// </summary>
    private (Box panel, Label headline, Label elapsed, Label recovery, Button keepWaiting)
        BuildActivatingPanel()
    {
        Box box = GtkUi.Box(Orientation.Vertical, 16);
        box.Halign = Align.Center;
        box.Valign = Align.Center;
        box.Hexpand = true;
        box.Vexpand = true;

        var headline = new Label();
        headline.AddCssClass("h1");
        headline.SetText(_vm.ActivatingHeadline);
        box.Append(headline);

        var spinner = new Spinner { WidthRequest = 32, HeightRequest = 32 };
        spinner.Start();
        box.Append(spinner);

        var elapsedLabel = new Label();
        elapsedLabel.AddCssClass("muted");
        elapsedLabel.SetText(_vm.ActivatingElapsedLabel);
        box.Append(elapsedLabel);

        var recoveryLabel = new Label
        {
            Wrap = true,
            MaxWidthChars = 48,
            Justify = Justification.Center,
        };
        recoveryLabel.AddCssClass("muted");
        recoveryLabel.SetVisible(false);
        box.Append(recoveryLabel);

        var keepWaiting = Button.NewWithLabel("Keep waiting");
        keepWaiting.AddCssClass("cta-default");
        keepWaiting.Halign = Align.Center;
        keepWaiting.SetVisible(false);
        keepWaiting.OnClicked += (_, __) => _vm.ActivationKeepWaitingCommand.Execute(null);
        box.Append(keepWaiting);

        var background = Button.NewWithLabel("Continue in background");
        background.AddCssClass("flat");
        background.Halign = Align.Center;
        background.MarginTop = 4;
        background.OnClicked += (_, __) => _vm.ContinueInBackgroundCommand.Execute(null);
        box.Append(background);

        return (box, headline, elapsedLabel, recoveryLabel, keepWaiting);
    }

    // Window size per flow step. Activating keeps whatever size an earlier
    // step already applied.
    private void ApplyStepSize(OnboardingFlowViewModel.FlowStep step)
    {
        if (_destroyed)
        {
            return;
        }

        // The constructor sizes the first step, so this falls through only when Activating is that
        // first step, and it then gets the Setup size.
        if (step == OnboardingFlowViewModel.FlowStep.Activating &&
            _appliedSizeStep != null)
        {
            return;
        }

        if (_appliedSizeStep == step)
        {
            return;
        }

        _appliedSizeStep = step;

        // Steps map to five size classes, for example Offers, FinalPaywall and Nudge all share the
        // Offer size. Steps not listed here, such as Loading, SignIn and LaunchHold, use Setup.
        OfferWindowStep kind = step switch
        {
            OnboardingFlowViewModel.FlowStep.Offers => OfferWindowStep.Offer,
            OnboardingFlowViewModel.FlowStep.FinalPaywall => OfferWindowStep.Offer,
            OnboardingFlowViewModel.FlowStep.Nudge => OfferWindowStep.Offer,
            OnboardingFlowViewModel.FlowStep.TrialExpiry => OfferWindowStep.TrialPicker,
            OnboardingFlowViewModel.FlowStep.TrialChooser => OfferWindowStep.TrialPicker,
            OnboardingFlowViewModel.FlowStep.Experience => OfferWindowStep.Guided,
            OnboardingFlowViewModel.FlowStep.Welcome => OfferWindowStep.Welcome,
            _ => OfferWindowStep.Setup,
        };

        // Sizing is best-effort: any failure while reading the monitor or computing the size
        // leaves the current default size in place.
        try
        {
            (double workW, double workH) = WorkArea();
            OfferWindowSize size = BravelyOfferWindowSizer.Preferred(workW, workH, kind);
            SetDefaultSize((int)Math.Round(size.Width), (int)Math.Round(size.Height));
        }
        catch
        {
        }
    }

    /// <summary>
    /// Passes three sources, in this order, to WorkAreaChoice.Choose: the monitor showing the
    /// window's surface, the first monitor on the display, and the window's current size. Before
    /// the window has a surface, the first source returns null.
    /// </summary>
    private (double workW, double workH) WorkArea()
    {
        return TerminalTags.Onboarding.WorkAreaChoice.Choose(
            () =>
            {
                Gdk.Surface? surface = GetSurface();
                Gdk.Rectangle? geometry = surface == null
                    ? null
                    : GetDisplay()?.GetMonitorAtSurface(surface)?.Geometry;
                return geometry == null
                    ? null
                    : ((int Width, int Height)?)(geometry.Width, geometry.Height);
            },
            () =>
            {
                // The monitor list is indexed only when it is non-empty.
                ListModel? models = GetDisplay()?.GetMonitors();
                Gdk.Rectangle? first = models != null && models.GetNItems() > 0
                    ? (models.GetObject(0) as Gdk.Monitor)?.Geometry
                    : null;
                return first == null
                    ? null
                    : ((int Width, int Height)?)(first.Width, first.Height);
            },
            () => (GetWidth(), GetHeight()));
    }
}

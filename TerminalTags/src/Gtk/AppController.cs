using Gtk;
using Application = Gtk.Application;
using BravelyAccount;
using BravelyAccount.Onboarding;
using BravelyAccount.Offer;
using BravelyAccount.Diagnostics;
using BravelyAccountGtk;
using TerminalTags.Diagnostics;
using TerminalTags.Input;
using TerminalTags.Onboarding;
using TerminalTags.Overlay;
using TerminalTags.Platform.Linux;
using TerminalTags.ViewModels;
using TerminalTags.Services;
using TerminalTags.Services.Updates;
using TerminalTags.Services.PayFirst;
using TerminalTags.Settings;
using TerminalTags.Tagging;

namespace TerminalTags.Gtk;

/// <summary>
/// Composition root for the shipping Terminal Tags Gtk app.
/// </summary>
internal sealed class AppController
{
    private readonly Application _app;
    private TerminalTagsFlowWindow? _flowWindow;
    private TagListWindow? _tagListWindow;
    private SettingsWindow? _settingsWindow;
    private TrayController? _tray;
    private TagManager? _tags;
    private TagBackend? _backend;
    private GlobalHotkey? _hotkey;
    private VelopackUpdateProvider? _updates;
    private AnalyticsService? _analytics;
    private BravelyAccountService? _account;
    private uint _trialTimerId;
    private int _purchaseWatchRunning;
    private int _checkoutWatchRunning;
    private DateTimeOffset? _checkoutOpenedAt;
    private readonly OnboardingSignals _signals = new();
    private bool _nudgeCheckedThisSession;
    private OnboardingFlow? _nudgeFlow;
    private AppSettings? _settings;
    private BasAccessor? _bas;
    private DiagnosticUploader? _diagnostics;
    private AccessState _access = AccessState.Unknown;
    private readonly CancellationTokenSource _appLifetime = new();

    // The constants the launch hold's re-read cadence climbs, and the race the holding loop waits in.
    private static readonly TimeSpan[] LaunchHoldRereadDelays =
        [
            TimeSpan.FromSeconds(5),
            TimeSpan.FromSeconds(10),
            TimeSpan.FromSeconds(20),
            TimeSpan.FromSeconds(30),
            TimeSpan.FromSeconds(60),
        ];

    // The tray entitlement label. Written and read by the one UI thread.
    private volatile string? _trayTrialText;
    private TaskCompletionSource? _launchRetrySignal;
    private ErrorFirehoseClient? _firehose;
    private bool _trayUpdateCheckInFlight;

    public AppController(Application app) => _app = app;

    /// <summary>Composition root entry point from <see cref="Program"/>.</summary>
    public void Start()
    {
        // The offer chooser renders with the account library's theme, delivered as display-wide
        // CSS, plus the button floor below: GTK has no gradient class on a button and would
        // otherwise paint its stock buttons over the offer doors. The payload's own <style>
        // blocks stay the fallback if this ever fails.
        var offerTheme = OfferTheme.For("terminaltags");
        GtkUi.ApplyAppTheme(offerTheme);
        GtkUi.ApplyCssToDisplay(BuildButtonHardeningCss(offerTheme));

        _settings = new AppSettings();
        TagPalette.SetActivePalette(_settings.Palette);

        _analytics = new AnalyticsService(
            apiKey: "phc_YOUR_POSTHOG_PROJECT_KEY",
            host: "https://us.i.posthog.com");
        _analytics.SetConsent(_settings.AnalyticsEnabled);

        DiagnosticLogBuffer.Shared.Add("info", "lifecycle", $"App started (v{Constants.Version})");

        _bas = new BasAccessor();
        _diagnostics = new DiagnosticUploader(
            basAccessor: _bas.GetBasAsync,
            statsProvider: BuildDiagnosticStats,
            () => _settings!.DiagnosticsEnabled);
        // The diagnostics trail: the previous session's end and the manual report (the automatic
        // report's handler is set once the account facade exists).
        BravelyDiagnostics.Shared.Configure("terminaltags", null, Constants.ConfigDir, null, Constants.Version);
        BravelyDiagnostics.Shared.SetManualReportSender(_diagnostics.UploadManualAsync);

        _app.OnShutdown += (_, _) => Cleanup();

        _updates = new VelopackUpdateProvider(_settings.ResolveBetaUpdates(VelopackUpdateProvider.InstalledIsPrerelease()));
        EmitAppUpdatedIfNeeded(_analytics, _updates.InstalledVersionString());
        _updates.CheckAndApplyAsync();
        _updates.StartPeriodicChecks();

        StartLoginFirstAsync();
    }

    /// <summary>
    /// The GTK floor for buttons, popovers and dropdowns in the app's dark palette, applied
    /// display-wide next to the offer theme so stock theme buttons never show through.
    /// </summary>
    private static string BuildButtonHardeningCss(OfferTheme theme)
    {
        var accent = theme.Accent;
        var onAccent = "#0B0716";
        var surface = "#1A1A1F";
        var surfaceRaised = "#1F1F24";
        var text = "#FFFFFF";
        var keyline = "rgba(255,255,255,0.10)";
        var keylineStrong = "rgba(255,255,255,0.12)";
        var accentSoft = "rgba(255,255,255,0.08)";

        return $@"
        button.flat {{
            background-image: none;
            background-color: transparent;
            border: none;
            box-shadow: none;
        }}
        button.flat:not(.error-text):not(.muted):not(.accent):not(.ok-text) {{ color: {text}; }}
        button.flat:hover  {{ background-color: {accentSoft}; }}
        button.flat:active {{ background-color: {keylineStrong}; }}

        button:not(.flat):not(.cta-loud):not(.cta-default):not(.cta-ghost):not(.btn-secondary):not(:checked) {{
            background-image: none;
            background-color: {surface};
            border: 1px solid {keyline};
        }}
        button:not(.flat):not(.cta-loud):not(.cta-default):not(.cta-ghost):not(.btn-secondary):not(:checked):not(.error-text):not(.muted):not(.accent):not(.ok-text) {{ color: {text}; }}
        button:not(.flat):not(.cta-loud):not(.cta-default):not(.cta-ghost):not(.btn-secondary):not(:checked):hover {{ background-color: {surfaceRaised}; }}
        button:checked {{ background-color: {accent}; color: {onAccent}; }}

        /* TODO(ov2-lib): remove when the library fix lands
           The shared GTK chooser lays the tag beside the button instead of inside the door. */
        /* Onboarding chooser doors: the filled and outlined doors share the
           Windows/Mac door shape, a 13px corner, a 48px-tall button and bold text, so
           they read as a matched pair. min-height is the content box; the shared 10px
           vertical padding and the 1px border make up the rest. `button.` out-specifies
           the shared single-class .cta-loud / .cta-ghost 8px corner. Colours stay with
           the shared sheet. */
        button.terminaltags-door {{
            min-height: 26px;
            border-radius: 13px;
            font-weight: 700;
        }}

        /* The onboarding Tag a Window button. Its corner comes from the same
           constant the guided step rounds its spotlight with, so the highlight is the
           button's own shape. `button.` out-specifies the shared .cta-loud corner. */
        button.terminaltags-tag-now {{
            border-radius: 8px;
        }}

        popover, popover > contents {{ background-color: {surfaceRaised}; color: {text}; }}
        popover modelbutton, menuitem {{ color: {text}; }}
        popover modelbutton:hover, menuitem:hover {{ background-color: {accentSoft}; }}

        /* #723: a GtkDropDown's popup is a listview INSIDE the popover, and a
           listview carries its OWN background from the theme. The rules above
           only reach `popover` / `popover > contents`, so on a light-Adwaita box
           (Linux Mint's default) the list painted itself near-white while our
           white `color` inherited straight through it: white text on a white
           list, legible only on the selected row. Style the whole widget:
           closed button, popup surface, rows, hover, selection, the type-ahead
           search entry and the scrollbar, so it reads white-on-coal on every
           system theme. Written against the generic node names (not the font
           picker specifically) so any dropdown we add later is covered.
           KEEP THIS BLOCK ASCII-ONLY. The shared ApplyCssToDisplay hands GTK
           `css.Length` (a UTF-16 CHAR count) as a BYTE length, so one non-ASCII
           character silently truncates the stylesheet and every rule after the
           cut is dropped with only an Unterminated-block parser warning. */
        dropdown > button, combobox > box > button {{
            background-image: none;
            background-color: {surface};
            color: {text};
            border: 1px solid {keyline};
        }}
        dropdown > button:hover, combobox > box > button:hover {{ background-color: {surfaceRaised}; }}
        /* A dropdown button goes :checked while its popup is open, which is not a
           selection: keep it on the coal surface instead of letting the shared
           button:checked accent rule paint it amber. */
        dropdown > button:checked, combobox > box > button:checked {{
            background-color: {surface};
            color: {text};
        }}
        dropdown > button label, dropdown > button arrow,
        combobox > box > button label, combobox > box > button arrow {{ color: {text}; }}

        /* Every node between the popover and the text gets an EXPLICIT background
           AND foreground. Leaving any of them to `inherit` or to the theme is what
           produced the white-on-white: a theme is free to paint the list surface
           without also setting the text color (or the reverse), and either half
           alone is a contrast bug. Deterministic beats clever here. */
        popover.menu > contents, popover > contents scrolledwindow,
        popover > contents viewport, popover listview, popover list,
        popover > contents > box {{
            background-color: {surfaceRaised};
            color: {text};
        }}
        popover listview > row, popover list > row,
        popover listview > row box, popover list > row box {{
            background-color: transparent;
            color: {text};
        }}
        popover listview > row label, popover list > row label,
        popover listview > row image, popover list > row image {{ color: {text}; }}
        popover listview > row:hover, popover list > row:hover {{ background-color: {accentSoft}; }}
        popover listview > row:selected, popover list > row:selected {{
            background-color: {accent};
            color: {onAccent};
        }}
        popover listview > row:selected box, popover list > row:selected box,
        popover listview > row:selected image, popover list > row:selected image {{ color: {onAccent}; }}
        popover listview > row:selected label, popover list > row:selected label {{ color: {onAccent}; }}
        popover entry, popover entry text {{ background-color: {surface}; color: {text}; }}
        popover scrollbar, popover scrollbar trough {{ background-color: transparent; }}
        popover scrollbar slider {{ background-color: rgba(255,255,255,0.28); }}
    ";
    }

    /// <summary>Bring the flow window forward.</summary>
    public void Present()
    {
        if (_flowWindow is not null) _flowWindow.Present();
    }

    /// <summary>
    /// The login-first launch (LOGIN-FIRST-1): no tinted overlay exists until the user has an account
    /// and the offer. Account first, so the user lands at Welcome with an idle app, and the paid tag
    /// feature is armed only after sign-in plus entitlement succeed.
    /// </summary>
    private async Task StartLoginFirstAsync()
    {
        // Resident (bug 37): the launch holds the app running, so a decision that lands
        // mid-flow finds a process to act on. The flow window alone is not a lifeline.
        _app.Hold();
        // Hold and Release are paired around the whole launch, including every early return and
        // every exception from the core, so the GApplication use count always returns to its
        // previous level.
        try { await StartLoginFirstCoreAsync(); }
        finally { _app.Release(); }
    }

    private async Task StartLoginFirstCoreAsync()
    {
        try
        {
            _account = await BravelyAccountService.CreateAsync(_analytics!.DeviceId, default, LaunchGate.Ceiling);
            // Journey events reach the app's analytics; the diagnostics upload signs with the session.
            _account.Manager.JourneySink = new DelegateJourneySink((step, props) => _analytics.Track(step, new Dictionary<string, object>(props)));
            _bas!.Account = _account;
            // An automatic report found while the session restored waits for this handler, so its
            // upload can sign with the session.
            BravelyDiagnostics.Shared.SetAutoReportHandler(reason => _ = _diagnostics!.UploadAutoAsync(reason));
        }
        catch (Exception ex)
        {
            // An account facade we cannot build still hands the surface to sign-in.
            DiagnosticLogBuffer.Shared.Add("error", "onboarding", "Account facade init failed — showing the sign-in screen offline.", ex);
            _account = null;
        }

        // No account to sign in with (bad terminaltags.client.json): show sign-in anyway so
        // the user is never stranded.
        if (_account is null)
        {
            // Without an account facade, nothing after this point can run: no claim, no
            // entitlement and no firehose. Only the sign-in surface is shown.
            await BravelyAccountGtk.UiDispatcher.InvokeAsync(() => ShowFlow(LaunchRoute.SignIn, OnboardingFlowViewModel.FlowEntry.Route));
            return;
        }

        // The firehose is started off the launch path and not awaited. Its init swallows every
        // failure, so it cannot delay or break routing.
        _ = Task.Run(() => InitFirehoseAsync(_account));

        // The first-open check runs before the pending claim and the entitlement read, so that the
        // event reflects the install's first launch regardless of purchase state.
        await FireFirstOpenOnceAsync(_account);

        // A pending pay-first claim is consumed before the entitlement read below, so a purchase
        // completed in checkout can already count toward this launch's route.
        await ConsumePendingClaimAsync();

        if (_account.IsSignedIn)
            _analytics.Identify(_account.BravelyAccountId);
        var state = await LoadOnboardingStateAsync();

        // The route turns on entitlement. A restored session asks the server once, raced against
        // the ceiling, so the launch waits at most that ceiling and never on a hung network.
        // A stored session that did not restore, or a confirm still in flight, leaves the
        // question unanswered.
        var restored = false;
        var answered = true;
        Task<(bool pro, bool answered)>? currentTask = null;
        var hasSession = await _account.HasStoredSessionAsync(_appLifetime.Token);
        // A stored session that has not restored yet cannot be treated as an answered non-owner.
        // Leaving answered false lets the gate choose Hold over routing this install to the offer.
        if (hasSession && !_account.IsSignedIn)
            answered = false;
        if (_account.IsSignedIn)
        {
            currentTask = _account.ConfirmIsProAsync(_appLifetime.Token);
            // The confirm is raced against the ceiling rather than cancelled. When the delay wins,
            // currentTask keeps running and is handed to the hold watch, which awaits the same
            // task instead of issuing a second read.
            var raced = await Task.WhenAny(currentTask, Task.Delay(LaunchGate.Ceiling)) == currentTask;
            if (raced)
            {
                try
                {
                    (restored, answered) = await currentTask;
                }
                catch (Exception ex)
                {
                    answered = false;
                    DiagnosticLogBuffer.Shared.Add("warn", "commerce", "entitlement refresh failed during launch routing; using the cached entitlement", ex);
                }
            }
            else answered = false; // the confirm is still flying (its own window); no owner loop
        }
        // The access state is captured only after the confirm has had its chance, so the gate
        // decides on the freshest value available within the ceiling.
        _access = _account.AccessState;

        // The launch counts as entitled if the confirm said pro or the cache already did. Cached
        // ownership is not discarded just because the live read failed.
        var cached = restored || _account.IsProCached;
        var openNow = TerminalTagsExperience.AppEntryAllowed(_access, cached);
        var decision = LaunchGate.Decide(state.FirstRunCompleted, hasSession, _access, cached, answered);

        DiagnosticLogBuffer.Shared.Add("info", "onboarding",
            $"launch gate: decision={decision} answered={answered} session={hasSession} restored={_account.IsSignedIn} access={_access.Kind} cached={cached}");

        // The hold is home's own surface on a launch nothing has answered yet: it leads
        // nowhere until the watch below resolves where to go.
        if (decision == LaunchGateDecision.Hold)
        {
            await BravelyAccountGtk.UiDispatcher.InvokeAsync(() => ShowFlow(LaunchRoute.SignIn, OnboardingFlowViewModel.FlowEntry.LaunchHold));
            // The watch is deliberately not awaited. This method returns and releases the launch's
            // app hold, and from then on the flow window keeps the process alive.
            _ = WatchLaunchHoldAsync(currentTask);
            return;
        }

        var inputs = new LaunchInputs(state.FirstRunCompleted, _account.IsSignedIn, openNow, false, state.OnboardingCompleted, true);
        var route = BravelyLaunchRouter.Route(ref inputs);
        // A sign-in route still goes straight into the app when the user is entitled and has
        // finished onboarding. The router's sign-in answer is overridden only in that combination.
        var intoApp = BravelyLaunchRouter.IsSignIn(route) && openNow && state.OnboardingCompleted;

        if (intoApp)
            await BravelyAccountGtk.UiDispatcher.InvokeAsync(EnterApp);                                  // Completed → EnterApp()
        else if (route == LaunchRoute.App)
            await BravelyAccountGtk.UiDispatcher.InvokeAsync(EnterApp);                                  // owner → EnterApp() (P9)
        else
            await BravelyAccountGtk.UiDispatcher.InvokeAsync(() => ShowFlow(route, OnboardingFlowViewModel.FlowEntry.Route));
    }

    /// <summary>
    /// Watch home's own launch hold until a decision: restore the session where there is
    /// none, and while home is still showing the hold, ask the seam the launch could not answer
    /// yet, climbing the re-read cadence between attempts. The loop ends with the app lifetime,
    /// so the watch is never the thing keeping the app alive.
    /// </summary>
    private async Task WatchLaunchHoldAsync(Task<(bool pro, bool answered)>? inFlight)
    {
        if (_account is null) return;
        var ownerRead = inFlight;
        try
        {
            // The attempt counter only drives the delay cadence. The loop itself runs until a
            // route is taken, the hold disappears, or the app lifetime is cancelled.
            for (var attempt = 0; !_appLifetime.IsCancellationRequested; attempt++)
            {
                // There is no read in flight and no session, so a bounded restore comes first. Its
                // 40-second ceiling keeps one pass from waiting indefinitely, and cancellation
                // still ends it early on quit.
                if (ownerRead is null && !_account.IsSignedIn)
                {
                    await _account.RestoreWithinAsync(TimeSpan.FromSeconds(40), _appLifetime.Token).ConfigureAwait(false);
                    if (!LaunchHoldShowing) return;
                    // No stored session left to restore: route the hold as a non-owner.
                    if (!await _account.HasStoredSessionAsync(_appLifetime.Token).ConfigureAwait(false))
                    {
                        await RouteFromLaunchHoldAsync(false).ConfigureAwait(false);
                        return;
                    }
                }
                // Decide is asked with answered=false. A Proceed result means the cached
                // entitlement alone is enough to route, so no server read is needed.
                if (ownerRead is null && _account.IsSignedIn
                    && TerminalTags.Onboarding.LaunchGate.Decide(true, true, _account.AccessState, _account.IsProCached, false) == LaunchGateDecision.Proceed)
                {
                    DiagnosticLogBuffer.Shared.Add("info", "onboarding", "launch hold: the cache vouches for an owner");
                    await RouteFromLaunchHoldAsync(_account.IsProCached).ConfigureAwait(false);
                    return;
                }
                if (ownerRead is null && !_account.IsSignedIn)
                {
                    // A restore that could not answer, and the hold is still on screen: pitch
                    // the recovery, and greet it when the retry answers.
                    _flowWindow?.LaunchHoldStillUnanswered();
                    // RunContinuationsAsynchronously keeps the continuation after this await from
                    // running inline on the thread that calls TrySetResult, which may be the UI
                    // thread.
                    var retry = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
                    // Each wait installs a fresh signal. OnLaunchRetryRequested completes
                    // whichever wait is current, and an older, already-completed source is simply
                    // replaced.
                    _launchRetrySignal = retry;
                    // The delay index is clamped to the last entry, so the cadence climbs 5s, 10s,
                    // 20s, 30s, then stays at 60s. For example, attempt 7 uses index min(7, 4) =
                    // 4, which is 60s. A retry request completes the signal and cuts the wait
                    // short.
                    await Task.WhenAny(Task.Delay(LaunchHoldRereadDelays[Math.Min(attempt, LaunchHoldRereadDelays.Length - 1)], _appLifetime.Token), retry.Task).ConfigureAwait(false);
                    continue;
                }
                // The first pass reuses the confirm the launch started but could not wait for
                // (inFlight). Later passes start a new read only after the previous one was
                // consumed.
                ownerRead ??= _account.ConfirmIsProAsync(_appLifetime.Token);
                (bool pro, bool answered) answer;
                try { answer = await ownerRead.ConfigureAwait(false); }
                catch (Exception ex) { DiagnosticLogBuffer.Shared.Add("info", "onboarding", "launch hold: the read failed", ex); answer = (false, false); }
                // The read is cleared whatever its outcome, so an unanswered pass issues a new
                // ConfirmIsProAsync next time instead of awaiting an already-finished task.
                ownerRead = null;
                // Each await can outlast the hold screen, for example when the user moved on
                // through the flow. The watch re-checks after every await and leaves without
                // routing once the hold is gone.
                if (!LaunchHoldShowing) return;
                if (answer.answered)
                {
                    DiagnosticLogBuffer.Shared.Add("info", "onboarding", $"launch hold: the read answered (pro={answer.pro})");
                    await RouteFromLaunchHoldAsync(answer.pro).ConfigureAwait(false);
                    return;
                }
                DiagnosticLogBuffer.Shared.Add("info", "onboarding", "launch hold: still no answer");
                _flowWindow?.LaunchHoldStillUnanswered();
                var sleep = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
                _launchRetrySignal = sleep;
                await Task.WhenAny(Task.Delay(LaunchHoldRereadDelays[Math.Min(attempt, LaunchHoldRereadDelays.Length - 1)], _appLifetime.Token), sleep.Task).ConfigureAwait(false);
                if (!LaunchHoldShowing) return;
            }
        }
        catch (OperationCanceledException) { }
        catch (Exception ex)
        {
            DiagnosticLogBuffer.Shared.Add("warn", "onboarding", "the launch hold's watcher stopped", ex);
        }
    }

    private void OnLaunchRetryRequested() => _launchRetrySignal?.TrySetResult();

    /// <summary>Route the launch hold once it has an answer: into the app, or to the flow's next screen.</summary>
    private async Task RouteFromLaunchHoldAsync(bool pro)
    {
        if (_account is null) return;
        var state = await LoadOnboardingStateAsync().ConfigureAwait(false);
        _access = _account.AccessState;
        var entitled = TerminalTagsExperience.AppEntryAllowed(_access, pro || _account.IsProCached);
        var inputs = new LaunchInputs(state.FirstRunCompleted, _account.IsSignedIn, entitled, false, state.OnboardingCompleted, true);
        var route = BravelyLaunchRouter.Route(ref inputs);
        DiagnosticLogBuffer.Shared.Add("info", "onboarding", $"launch hold: route={route} access={_access.Kind} entitled={entitled}");
        var intoApp = route == LaunchRoute.App || (BravelyLaunchRouter.IsSignIn(route) && entitled && state.OnboardingCompleted);
        await BravelyAccountGtk.UiDispatcher.InvokeAsync(() =>
        {
            if (!LaunchHoldShowing) return;
            if (intoApp)
            {
                EnterApp();
                return;
            }
            _flowWindow?.ResolveLaunchHold(route);
        }).ConfigureAwait(false);
    }

    /// <summary>Whether home is still showing the launch hold. Private — hands no private type out.</summary>
    private bool LaunchHoldShowing => _flowWindow is { } window && window.IsOnLaunchHold;

    /// <summary>
    /// The onboarding ledger for this account. The flow ledger
    /// (<see cref="OnboardingStateMigration"/>) may seed it from the pre-v2 first-run flag or give
    /// the first-tag experience back; a migrated state is saved once. A read failure is treated
    /// as a fresh install.
    /// </summary>
    private async Task<OnboardingState> LoadOnboardingStateAsync()
    {
        if (_account is null) return new OnboardingState();
        try
        {
            var store = new BravelyOnboardingStateStore(_account.SecretStore);
            await store.SetAccountAsync(_account.BravelyAccountId, _appLifetime.Token).ConfigureAwait(false);
            var loaded = await store.LoadAsync(_appLifetime.Token).ConfigureAwait(false);
            var state = OnboardingStateMigration.Apply(loaded, _settings?.TagDemoComplete ?? false);
            // OnboardingStateMigration.Apply signals "nothing changed" by returning the same
            // instance. Only a new instance is persisted, so an unmigrated state is never
            // rewritten on each launch.
            if (ReferenceEquals(state, loaded)) return state;
            await store.SaveAsync(state, _appLifetime.Token).ConfigureAwait(false);
            // Apply either withdrew a completed onboarding, which means the first-tag experience
            // is given back, or seeded the state from the pre-v2 flag. The log line tells the two
            // apart by comparing before and after.
            DiagnosticLogBuffer.Shared.Add("info", "onboarding", loaded.OnboardingCompleted && !state.OnboardingCompleted
                ? "Gave the first-tag experience back to an install the pre-v2 seed had marked complete."
                : "Seeded onboarding v2 Welcome state from the pre-v2 first-run flag.");
            return state;
        }
        catch (Exception ex)
        {
            DiagnosticLogBuffer.Shared.Add("warn", "onboarding", "Reading onboarding state failed; treating this install as fresh.", ex);
            return new OnboardingState();
        }
    }

    // ---------------- error firehose (ERROR-FIREHOSE-1a) ----------------
    private async Task InitFirehoseAsync(BravelyAccountService account)
    {
        try
        {
            _firehose = new ErrorFirehoseClient(account.SecretStore, account.InstallId ?? string.Empty);
            await _firehose.InitAsync(_appLifetime.Token).ConfigureAwait(false);
        }
        catch
        {
            // Diagnostics must never block startup.
        }
    }

    /// <summary>
    /// Emit <c>app_first_opened</c> once per install, via BravelyAccount's shared
    /// marker-and-claim path. An install that already carries a prior build's
    /// <c>.app-first-opened</c> sentinel does not report again. The sentinel is then
    /// written on every launch.
    /// </summary>
    private async Task FireFirstOpenOnceAsync(BravelyAccountService account)
    {
        var sentinel = Path.Combine(Constants.ConfigDir, ".app-first-opened");
        // The sentinel is checked before the marker call. An install that already has the file
        // from an earlier build never emits the event again, even if the shared marker reports a
        // first open.
        var legacyMigration = File.Exists(sentinel);

        bool firstOpen = false;
        // If the marker call throws, firstOpen stays false and nothing is tracked this launch.
        try { firstOpen = await account.TryMarkFirstOpenAsync(); }
        catch { /* measurement must never block startup; no sentinel, retry later */ }

        if (firstOpen && !legacyMigration)
        {
            _analytics?.Track("app_first_opened", new Dictionary<string, object>
            {
                ["app_slug"] = "terminaltags",
                ["platform"] = "linux",
                ["install_id"] = account.InstallId,
            });
        }

        // The sentinel is rewritten on every launch, not only the first, so its presence keeps
        // marking this install as previously opened.
        try { Directory.CreateDirectory(Constants.ConfigDir); File.WriteAllText(sentinel, DateTimeOffset.UtcNow.ToString("O")); }
        catch { /* the durable marker already won; the file is only the pre-marker fallback link */ }
    }

    // ---------------- app_updated (APP-FUNNEL-1) ----------------
    /// <summary>
    /// Emit app_updated once per distinct installed version (parity with the
    /// Avalonia app's VersionChanged): the installed version is persisted to a
    /// sentinel; a launch whose version differs from the sentinel is an update.
    /// The sentinel always advances so each update emits exactly once; the event
    /// is skipped on the first-ever launch (nothing to compare). Independent of
    /// Velopack having actually applied a bundle: app_updated means "this
    /// install's version changed", whatever delivered it.
    /// </summary>
    private static void EmitAppUpdatedIfNeeded(AnalyticsService analytics, string installedFullVersion)
    {
        try
        {
            var current = string.IsNullOrWhiteSpace(installedFullVersion) ? Constants.Version : installedFullVersion.Trim();
            // A version of "0.0.0" or an empty version means there is nothing to compare, so no
            // sentinel is written and no event is sent.
            if (string.IsNullOrEmpty(current) || current == "0.0.0") return; // dev build / not installed — not an update

            Directory.CreateDirectory(Constants.ConfigDir);
            var lastVersionFile = Path.Combine(Constants.ConfigDir, ".last-version");
            // The stored version is trimmed, like the current one, so a trailing newline in the
            // file never reads as a version change.
            var previous = File.Exists(lastVersionFile) ? File.ReadAllText(lastVersionFile).Trim() : string.Empty;
            if (previous == current) return; // relaunch on the same version — already reported

            // Advance the sentinel BEFORE emitting so a crash mid-track cannot
            // re-report this version on every subsequent launch.
            File.WriteAllText(lastVersionFile, current);

            // With no prior version on record, this launch only establishes the baseline for the
            // next comparison.
            if (string.IsNullOrEmpty(previous)) return; // first launch post-install (or post-sentinel-introduction) — no from-version to compare

            // Two versions with the same base are a re-download or repair, so no event is sent,
            // but the sentinel above has already advanced to the exact string.
            if (UpdateVersioning.SameBase(previous, current)) return; // #347: re-download/repair of the same base version is not an update

            analytics.Track("app_updated", new Dictionary<string, object>
            {
                ["prior_version"] = previous,
                ["new_version"] = current,
                ["install_channel"] = "velopack",
            });
        }
        catch { /* telemetry must never affect UX or startup */ }
    }

    /// <summary>
    /// Consume the pending-claim marker the checkout handoff wrote, through the account
    /// seam's own claim call. The marker is kept until the purchase reads back as entitled.
    /// </summary>
    private async Task ConsumePendingClaimAsync()
    {
        if (_account is null || !_account.IsSignedIn) return;
        var claims = PendingClaimStore.Load();
        if (!claims.HasPendingPurchase) return;
        try
        {
            var consume = await _account.ConsumePayFirstClaimAsync(claims.PendingClaimToken, _appLifetime.Token);
            // An unbound result leaves the marker and token in place, so the next launch retries
            // the consume.
            if (!consume.Bound) return; // recoverable (network/auth/5xx): keep the marker + token for retry
            _analytics!.Track("account_linked", new Dictionary<string, object>
            {
                ["offer_slot"] = claims.PendingOfferSlot ?? string.Empty,
            });
            // The bound purchase must land as a verified activation BEFORE the claim is forgotten:
            // purchase_completed is emitted off the entitlement answer alone — never off the bind.
            var poll = await new ActivationPoller(_account, _analytics).PollAsync(_appLifetime.Token);
            // Binding alone does not clear the claim. Only a poll that reads back Entitled lets
            // the marker go, so a bind whose activation has not landed is retried on a later
            // launch.
            if (poll != ActivationOutcome.Active) return; // keep the marker + token: nothing verified yet

            var claimedSlot = claims.PendingOfferSlot ?? string.Empty;
            // The product id is built only when a slot was recorded. For example, slot "yearly"
            // gives "terminaltags_yearly", and an empty slot gives an empty id.
            var claimedProductId = claimedSlot.Length > 0 ? "terminaltags_" + claimedSlot : string.Empty;
            _analytics.Track("subscription_activated", null);
            _analytics.Track("purchase_completed", new Dictionary<string, object>
            {
                ["slot"] = claimedSlot,
                ["offer_slot"] = claimedSlot,
                ["sku"] = claimedSlot,
                ["product_id"] = claimedProductId,
                ["app_slug"] = "terminaltags",
                ["channel"] = "paddle",
            });
            // The marker is cleared last, after both events are tracked. An exception anywhere
            // above skips this line and keeps the claim for retry.
            claims.ClearPendingPurchase();
        }
        catch (BravelyApiException ex)
        {
            DiagnosticLogBuffer.Shared.Add("error", "activation", "Pay-first claim consume failed (BravelyApiException).", ex);
            _analytics.Track("checkout_activation_delayed", new Dictionary<string, object>
            {
                ["reason"] = "consume_error",
                ["status_code"] = ex.StatusCode,
                ["server_error"] = ex.ServerError,
            });
        }
        catch (Exception ex)
        {
            DiagnosticLogBuffer.Shared.Add("error", "activation", "Pay-first claim consume failed.", ex);
            _analytics.Track("checkout_activation_delayed", new Dictionary<string, object>
            {
                ["reason"] = "consume_error",
            });
        }
    }

    // ---------------- the onboarding flow (LOGIN-FIRST-1) ----------------
    private void ShowFlow(LaunchRoute route, OnboardingFlowViewModel.FlowEntry entry)
    {
        if (_analytics is null || _settings is null) return;
        // At most one flow window exists at a time. A second request only brings the current one
        // forward, and the route and entry asked for here are ignored.
        if (_flowWindow is not null) { _flowWindow.Present(); return; }

        var deps = new TerminalTagsFlowWindow.Deps
        {
            EnsureTagger = EnsureTagger,
            BeginWindowPick = BeginExperienceWindowPick,
            Preflight = CurrentPreflight,
            SignOut = SignOutAsync,
            Quit = () => _app.Quit(),
        };
        _flowWindow = new TerminalTagsFlowWindow(_app, _account, _analytics, _settings, _signals, route, entry, _appLifetime.Token, deps);
        GtkDiagnosticsDisplay.Attach(BravelyDiagnostics.Shared, _flowWindow);

        // Welcome has no exit in v2; EnterApp runs on the resident app's terms.
        _flowWindow.Completed += () => BravelyAccountGtk.UiDispatcher.Post(EnterApp);
        _flowWindow.CheckoutOpened += OnCheckoutOpened;
        _flowWindow.LaunchRetryRequested += OnLaunchRetryRequested;
        _flowWindow.ReinitRequested += () =>
        {
            // Hold across the close-and-reopen gap: the window closes before the
            // re-route shows its own, and a process with no window and no hold exits inside
            // that gap.
            _app.Hold();
            try { CloseFlowAsCompleted(); StartLoginFirstAsync(); }
            finally { _app.Release(); }
        };
        _flowWindow.ClosedBeforeComplete += () =>
        {
            // The field is cleared first, so a later ShowFlow builds a new window instead of
            // presenting the closed one.
            _flowWindow = null;
            // Bug 37: at Welcome nothing else keeps the process alive, so quit when the
            // resident surface is not there.
            if (_tagListWindow is null) _app.Quit();
        };
        _flowWindow.Present();
    }

    private void CloseFlowAsCompleted()
    {
        if (_flowWindow is not { } window) return;
        // The field is cleared before the window is closed, and the window is marked completed
        // before Close. A close that completes the flow is then not treated as the user abandoning
        // it.
        _flowWindow = null;
        window.MarkCompleted();
        window.Close();
    }

    /// <summary>Forget the account session before the docked account prompt (OFFER-V2-3c).</summary>
    private async Task SignOutAsync()
    {
        if (_account is null) return;
        try { await _account.SignOutAsync(_appLifetime.Token); } catch { /* local sign-out still ends the session */ }
        _access = AccessState.Unentitled;
    }

    /// <summary>
    /// The session preflight the tag step renders (ONBOARDING-V2-6): read from the running
    /// backend when it is up, otherwise inspected from the session.
    /// </summary>
    private SessionPreflight CurrentPreflight()
    {
        var b = _backend;
        return (b is not null && b.IsActive)
            ? SessionPreflight.From(b.Capability)
            : SessionPreflight.Inspect();
    }

    /// <summary>
    /// Create the tag manager and the overlay backend on first need — AFTER sign-in + the offer, never at startup.
    /// </summary>
    private bool EnsureTagger()
    {
        // Idempotent. Tagger setup runs once, whether the onboarding flow or EnterApp reaches it
        // first.
        if (_tags is not null && _backend is not null)
        {
            return true;
        }

        _tags = new TagManager();
        _tags.TagCreated += OnTagCreated;
        _backend = new TagBackend(_tags, BuildOverlayStyle);
        // The backend starts before the hotkey exists, so picking and overlays work even if the
        // hotkey fails to start below.
        _backend.Start(null);

        _hotkey = new GlobalHotkey();
        // The saved binding is applied before Start, so the hotkey begins listening with the
        // user's combination rather than a default.
        ApplyPersistedHotkeyBinding();
        // Hotkey events can arrive off the UI thread, so they are posted to the UI dispatcher
        // before any window is touched.
        _hotkey.Triggered += (_, _) => BravelyAccountGtk.UiDispatcher.Post(OnHotkeyTriggered);
        try { _hotkey.Start(); }
        catch (Exception ex)
        {
            // Hotkey failure is soft — the app keeps running without it.
            DiagnosticLogBuffer.Shared.Add("warn", "input", $"Global hotkey unavailable; hotkey will not function.", ex);
        }
        return true;
    }

    /// <summary>First-tag evidence for onboarding (ONBOARDING-V2-6).</summary>
    private void OnTagCreated(object? sender, Tag tag)
    {
        _analytics?.Track(
            "tag_created",
            new Dictionary<string, object>
            {
                ["app_slug"] = "terminaltags",
                ["has_label"] = !string.IsNullOrEmpty(tag.Label),
            });
        _signals.Fire("first_tag");
    }

    /// <summary>
    /// Arm the window pick behind the tour's tag step (TOUR-1 beat 2). False when the session
    /// cannot pick right now (no X11), so the step shows its fallback instead of a pick that
    /// never comes.
    /// </summary>
    private bool BeginExperienceWindowPick()
    {
        var b = _backend;
        if (b is null || !b.Capability.X11Available) return false;
        b.BeginWindowPick();
        return true;
    }

    /// <summary>
    /// Tear the flow down into the normal tagging UI (plan GUIDED-UI-2): the tag list plus the
    /// tray controller.
    /// </summary>
    private void EnterApp()
    {
        // Re-entry, for example from a later flow completion: the resident windows already exist,
        // so only the flow is closed and the idempotent clocks and watches are re-armed.
        if (_tagListWindow is not null) { CloseFlowAsCompleted(); StartTrialClock(); StartResidentPurchaseWatch(); EmitAppLandedOnceAsync(); return; }
        EnsureTagger();
        _tagListWindow = new TagListWindow(_app);
        // EnsureTagger above guarantees the backend, tags and hotkey are non-null here.
        _tagListWindow.Bind(_backend!, _tags!, _hotkey!.BindingDescription);
        _tagListWindow.UpdateHotkeyHint(_hotkey.BindingDescription, _hotkey.IsBindingEnabled);
        _tagListWindow.SettingsRequested += ShowSettingsWindow;
        // The gate is a lambda, so each locked action checks _access as it stands when the user
        // acts, not as it was at window creation.
        _tagListWindow.UnlockGate = () => TerminalTagsExperience.TagActionAllowed(_access);
        _tagListWindow.LockedActionAttempted += ShowMoneySurface;
        _tagListWindow.SeeOffersRequested += () => ShowFlow(LaunchRoute.ShowOffers, OnboardingFlowViewModel.FlowEntry.OffersFromChip);

        _tray = new TrayController();
        _tray.OpenRequested += (_, _) => BravelyAccountGtk.UiDispatcher.Post(() => NudgeThenAsync(ShowTagListWindow));
        _tray.ActivateRequested += (_, _) => StartTagFromTray();
        _tray.SettingsRequested += (_, _) => BravelyAccountGtk.UiDispatcher.Post(ShowSettingsWindow);
        _tray.QuitRequested += (_, _) => BravelyAccountGtk.UiDispatcher.Post(() => _app.Quit());
        // The tray reads its menu from here at pop-up time.
        _tray.MenuProvider = BuildTrayMenu;
        // Any change to the tag list invalidates the tray menu, so the tray re-reads BuildTrayMenu
        // at its next pop-up.
        _tags.TagsChanged += (_, _) => _tray?.NotifyMenuChanged();
        _tray.Start();

        // The flow is closed only after the tag list and tray exist, so the process always has a
        // surface during the switch.
        CloseFlowAsCompleted();
        StartTrialClock();
        StartResidentPurchaseWatch();
        EmitAppLandedOnceAsync();
        MaybeShowNudgeAsync();
    }

    private async Task EmitAppLandedOnceAsync()
    {
        if (_account is null) return; // analytics unavailable (bad terminaltags.client.json) — no event
        await _account.Manager.Journey.TryEmitAppLandedAsync(_account.AccessState, _account.SecretStore, _appLifetime.Token).ConfigureAwait(false);
    }

    /// <summary>
    /// The tags-tab trial pill + tray entry, refreshed once a minute while the trial runs.
    /// </summary>
    private void StartTrialClock()
    {
        RefreshAccessAndChip();
        // A timer is armed only once, and only while the access state is a trial. Other states
        // still get the one-off refresh above.
        if (_trialTimerId != 0) return;
        if (_access.Kind != AccessStateKind.TrialActive) return;
        // A GLib timeout at default priority (0) fires every 60 seconds on the main loop.
        // Returning false removes the source, and the id is zeroed first, so StopTrialClock never
        // removes an id GLib has already dropped.
        _trialTimerId = GLib.Functions.TimeoutAddSeconds(0, 60, () =>
        {
            RefreshAccessAndChip();
            if (_access.Kind == AccessStateKind.TrialActive) return true;
            _trialTimerId = 0;
            return false;
        });
    }

    private void StopTrialClock()
    {
        // An id of 0 means no timer is armed. GLib never hands out 0 as a source id.
        if (_trialTimerId == 0) return;
        try { GLib.Functions.SourceRemove(_trialTimerId); } catch { /* already gone */ }
        _trialTimerId = 0;
    }

    /// <summary>
    /// Start the resident purchase watch for an access state the watch covers. Idempotent: a
    /// second caller finds the watch already running and leaves.
    /// </summary>
    private void StartResidentPurchaseWatch()
    {
        if (_account is null || !ResidentPurchaseWatch.Watches(_access)) return;
        // Single-flight guard. Only the caller that flips the flag from 0 to 1 starts the loop,
        // and the loop's finally sets it back to 0. Any concurrent or repeated call while the
        // watch runs returns here without stacking a second loop.
        if (Interlocked.CompareExchange(ref _purchaseWatchRunning, 1, 0) != 0) return;
        RunResidentPurchaseWatchAsync(_account);
    }

    private async Task RunResidentPurchaseWatchAsync(BravelyAccountService account)
    {
        try
        {
            while (!_appLifetime.IsCancellationRequested)
            {
                try { await Task.Delay(ResidentPurchaseWatch.ReadInterval, _appLifetime.Token).ConfigureAwait(false); }
                catch (OperationCanceledException) { return; }
                // If a reset or re-route has replaced the account instance since this loop
                // started, this watch belongs to a stale account and stops. It never reads
                // entitlement for an account that is no longer current.
                if (!ReferenceEquals(account, _account)) return;
                // The access state is read on the UI thread because RefreshAccessAndChip writes
                // _access there. That keeps the read and the write on one thread without a lock.
                var watching = await BravelyAccountGtk.UiDispatcher.InvokeAsync(() =>
                    ResidentPurchaseWatch.Watches(_access)).ConfigureAwait(false);
                if (!watching) return;
                // The loop keeps running while signed out, so a sign-in that lands later is picked
                // up on the next tick instead of ending the watch.
                if (!account.IsSignedIn) continue; // nobody to ask; re-read on the timer
                try { await account.GetAccessStateAsync(default, _appLifetime.Token).ConfigureAwait(false); }
                catch (OperationCanceledException) { return; }
                // The fresh server read updates the account's state. The refresh then re-derives
                // _access from it, and any move to entitled is greeted inside
                // RefreshAccessAndChip. The loop ends once the access state is no longer one the
                // watch covers.
                var unlocked = await BravelyAccountGtk.UiDispatcher.InvokeAsync(() =>
                {
                    RefreshAccessAndChip();
                    return !ResidentPurchaseWatch.Watches(_access);
                }).ConfigureAwait(false);
                if (unlocked) return;
                // Still trial: the write has not reached the answer yet (the observed 4.6s write
                // lag); the fresh checkout_opened window holds the opening until it clears.
            }
        }
        catch (Exception ex)
        {
            // A dead watch would leave a paid user locked; the purchase is a native retry away.
            DiagnosticLogBuffer.Shared.Add("warn", "commerce", "Resident purchase watch stopped unexpectedly.", ex);
        }
        finally
        {
            Interlocked.Exchange(ref _purchaseWatchRunning, 0);
        }
    }

    /// <summary>Start the post-checkout activation watch — the paid surface remembers it was left.</summary>
    private void OnCheckoutOpened()
    {
        _checkoutOpenedAt = DateTimeOffset.UtcNow;
        StartResidentPurchaseWatch();
        if (_account is null || _analytics is null) return;           // bad terminaltags.client.json / no network
        if (Interlocked.CompareExchange(ref _checkoutWatchRunning, 1, 0) != 0) return;
        WatchPendingCheckoutAsync(_account, _analytics);
    }

    /// <summary>
    /// The post-checkout activation watch. The unlock is never granted here: the poller's real
    /// entitlement read decides, and the closing refresh greets a landed purchase. It waits
    /// again only while another poller is in flight. Guarded single-flight: a second opening
    /// never stacks a parallel poller.
    /// </summary>
    private async Task WatchPendingCheckoutAsync(BravelyAccountService account, AnalyticsService analytics)
    {
        try
        {
            while (true)
            {
                try { await Task.Delay(ResidentPurchaseWatch.PollHandoffWait, _appLifetime.Token).ConfigureAwait(false); }
                catch (OperationCanceledException) { return; }
                // The check is evaluated on the UI thread, where _checkoutOpenedAt is written. It
                // is pending only while the checkout window is still open by
                // ResidentPurchaseWatch's rule and the account is not yet entitled.
                var pending = await BravelyAccountGtk.UiDispatcher.InvokeAsync(() => ResidentPurchaseWatch.PurchasePending(_checkoutOpenedAt, DateTimeOffset.UtcNow) && account.AccessState.Kind != AccessStateKind.Entitled).ConfigureAwait(false);
                if (pending)
                {
                    var outcome = await new ActivationPoller(account, analytics).PollAsync(_appLifetime.Token).ConfigureAwait(false);
                    // On quit, the loop leaves before the closing refresh, so a cancelled poll is
                    // not reported as an activation outcome.
                    if (_appLifetime.IsCancellationRequested) return;                            // quit — not activation_timeout
                    // Another poller owns the read. This loop waits out one more handoff period
                    // and checks again instead of starting a parallel poll.
                    if (outcome == ActivationOutcome.AlreadyPolling) continue;                   // another poller in flight — wait, never stack a parallel one
                    if (outcome == ActivationOutcome.Active)
                        DiagnosticLogBuffer.Shared.Add("info", "commerce", "Post-checkout watch saw the purchase land.");
                }
                // Every other outcome, including a timeout and "not pending", ends the watch. The
                // refresh below then applies whatever state the account now holds.
                break;
            }
            await BravelyAccountGtk.UiDispatcher.InvokeAsync(RefreshAccessAndChip).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            // The notice's on-demand Sync purchases stays the manual recovery.
            DiagnosticLogBuffer.Shared.Add("warn", "commerce", "Post-checkout purchase watch stopped unexpectedly.", ex);
        }
        finally
        {
            Interlocked.Exchange(ref _checkoutWatchRunning, 0);
        }
    }

    /// <summary>The watch read the paid state (a poller or the resident watch): greet it where it lands.</summary>
    private void OnPurchaseRegistered(AccessState before)
    {
        // Leaving a checkout open is cleared once the purchase lands, so the post-checkout watch
        // stops treating it as pending.
        DiagnosticLogBuffer.Shared.Add("info", "commerce", "Access moved " + before.WireValue + " -> entitled; unlocking the resident app.");
        _checkoutOpenedAt = null;
        _tray?.NotifyMenuChanged();
        // The paid surface only exists when the experience was behind it (ONBOARDING-V2-7).
        _flowWindow?.PurchaseRegistered();
    }

    /// <summary>
    /// Re-derive access, the tags-tab trial chip and the tray's trial label from the account's
    /// access state. Called on each trial tick and by the purchase watches on the UI thread; a
    /// move to entitled greets the purchase (ONBOARDING-V2-7).
    /// </summary>
    private void RefreshAccessAndChip()
    {
        if (_account is null) return;
        var before = _access;
        // _access is compared before and after the overwrite. Only a move that
        // ResidentPurchaseWatch.Unlocked accepts greets the purchase, so repeated refreshes in the
        // same state do not greet again.
        _access = _account.AccessState;
        if (ResidentPurchaseWatch.Unlocked(before, _access)) OnPurchaseRegistered(before);
        var entitled = _access.Kind == AccessStateKind.TrialActive;
        var remaining = _access.Remaining(DateTimeOffset.UtcNow);
        _tagListWindow?.UpdateTrialChip(entitled, remaining, entitled ? _account.OfferScreensNow() : null);
        var text = entitled ? OnboardingCopy.TrialTooltip(remaining) : null;
        // The tray is only invalidated when its label text changes. Minute ticks that leave the
        // tooltip unchanged do not rebuild the menu.
        if (text == _trayTrialText) return;
        _trayTrialText = text;
        _tray?.NotifyMenuChanged();
    }

    private void ShowMoneySurface()
    {
        if (_account is null)
        {
            ShowFlow(LaunchRoute.SignIn, OnboardingFlowViewModel.FlowEntry.Route);
            return;
        }
        if (!_account.IsSignedIn)
        {
            ShowFlow(LaunchRoute.SignIn, OnboardingFlowViewModel.FlowEntry.Route);
            return;
        }
        ShowFlow(LaunchRoute.ShowOffers, OnboardingFlowViewModel.FlowEntry.MoneySurface);
    }

    /// <summary>
    /// Show the trial nudge at most once per run while it is due (TRIAL-ANNIVERSARY-NUDGE-1). The
    /// cadence comes from the offer screens and the trial start on record. Returns whether it showed.
    /// </summary>
    private async Task<bool> MaybeShowNudgeAsync()
    {
        // Once a nudge has shown, later checks this run return at once without reading the
        // cadence.
        if (_nudgeCheckedThisSession || _account is null) return false;
        // Cadence arms while a trial is running; not offered to paid, expired, or trial-ended receipts.
        if (_account.AccessState.Kind != AccessStateKind.TrialActive) return false;
        try
        {
            var flow = await BuildNudgeFlowAsync().ConfigureAwait(false);
            if (flow is null) return false;
            var cadence = TerminalTagsOffers.NudgeCadence(await _account.OfferScreensAsync().ConfigureAwait(false));
            if (!await flow.ShouldShowTrialNudgeAsync(_account.Manager.Trial?.StartedAt, cadence, _appLifetime.Token).ConfigureAwait(false))
                return false;
        }
        catch (Exception ex)
        {
            DiagnosticLogBuffer.Shared.Add("warn", "onboarding", "Nudge cadence check failed; skipping the nudge.", ex);
            return false;
        }
        // The flag is set only when the nudge actually shows. A failed or not-due check leaves
        // later triggers free to check again.
        _nudgeCheckedThisSession = true;
        await BravelyAccountGtk.UiDispatcher.InvokeAsync(() => ShowFlow(LaunchRoute.ShowOffers, OnboardingFlowViewModel.FlowEntry.Nudge));
        return true;
    }

    /// <summary>A read-only flow for the cadence check, without the flow window or local-app UI.</summary>
    private async Task<OnboardingFlow?> BuildNudgeFlowAsync()
    {
        if (_account is null || _settings is null) return null;
        // The headless flow is built once and cached. The reset path clears this field so a fresh
        // flow is built for the next session.
        _nudgeFlow ??= await OnboardingFlow.CreateAsync(
            TerminalTagsExperience.Config(_settings, CurrentPreflight()), new HeadlessOnboardingHost(), _signals,
            _account.Manager, _account.SecretStore, _appLifetime.Token).ConfigureAwait(false);
        return _nudgeFlow;
    }

    /// <summary>Throwaway host for nudge screen reads; nothing renders or prompts for input.</summary>
    private sealed class HeadlessOnboardingHost : IOnboardingHost
    {
        public void Resize(OnboardingStepSize size) { }
        /// <summary>
        /// Every step this host is asked to present reports SkipTile, so the cadence read can run
        /// the flow without drawing anything.
        /// </summary>
        public Task<ExperienceStepOutcome> PresentAsync(ExperienceStepContext context, CancellationToken ct)
            => Task.FromResult(ExperienceStepOutcome.Skipped);
        public Task ShowSuccessBeatAsync(ExperienceStepContext context, CancellationToken ct)
            => Task.CompletedTask;
        public AnchorRect? AnchorFrame(AnchorRef anchor) => null;
        public void Dismiss() { }
    }

    /// <summary>The hotkey path, nudge checked first (TA-KEY-1).</summary>
    private void OnHotkeyTriggered() => NudgeThenAsync(() => _tagListWindow?.OpenPicker());

    /// <summary>
    /// Check the nudge before running the hotkey or tray action (TA-KEY-1). If a nudge showed, it owns the next tap.
    /// </summary>
    private async Task NudgeThenAsync(Action action)
    {
        bool shown = false;
        try { shown = await MaybeShowNudgeAsync().ConfigureAwait(false); }
        catch (Exception ex) { DiagnosticLogBuffer.Shared.Add("warn", "onboarding", "Nudge check failed.", ex); }
        // A nudge that showed takes the place of the hotkey or tray action. The user's original
        // action is dropped, not queued.
        if (shown) return;
        await BravelyAccountGtk.UiDispatcher.InvokeAsync(action);
    }

    /// <summary>
    /// The visual customization choices as the backend's overlay style.
    /// </summary>
    private OverlayStyle BuildOverlayStyle()
    {
        var settings = _settings;
        if (settings is null) return OverlayStyle.Default;
        // Only the two named fonts map to CSS generic families. Any other stored name is passed
        // through unchanged.
        var font = settings.TagFont switch
        {
            "Monospace" => "monospace",
            "Sans" => "sans-serif",
            var other => other,
        };
        return new OverlayStyle(settings.TagShape, font, settings.BigTags);
    }

    private void ShowTagListWindow()
    {
        if (_tagListWindow is null) return;
        _tagListWindow.SetVisible(true);
        _tagListWindow.Present();
    }

    /// <summary>The tray's primary action — start a window pick.</summary>
    private void StartTagFromTray()
    {
        // The tray action can arrive off the UI thread, so it hops onto the UI dispatcher.
        BravelyAccountGtk.UiDispatcher.Post(() =>
        {
            if (_tagListWindow is null)
            {
                DiagnosticLogBuffer.Shared.Add("warn", "tray", "Tray tag action arrived before the resident tagger was up; ignored.");
                return;
            }
            DiagnosticLogBuffer.Shared.Add("info", "tray", "Tray tag action — starting a window pick.");
            NudgeThenAsync(() => _tagListWindow?.OpenPicker());
        });
    }

    /// <summary>
    /// The tray menu, drawn at pop-up time. Shape: tag a window, open, existing tags
    /// (a click focuses the window) and Remove All Tags, then settings, the account items, the docs,
    /// updates, the version and Quit.
    /// </summary>
    private IReadOnlyList<TrayMenuItem> BuildTrayMenu()
    {
        var items = new List<TrayMenuItem>();
        // Ids start at 100 and rise by one per row, separators included, so every row in one build
        // has a distinct id.
        var id = 100; // dense ids for the menu rows
        items.Add(TrayMenuItem.ActionItem(id++, "Tag a Window", StartTagFromTray));
        items.Add(TrayMenuItem.ActionItem(id++, "Open Terminal Tags", () => BravelyAccountGtk.UiDispatcher.Post(ShowTagListWindow)));

        // With no tagger yet, the tag section and its Remove All row are left out entirely.
        var tagList = _tags?.Tags ?? Array.Empty<Tag>();
        if (tagList.Count > 0)
        {
            items.Add(TrayMenuItem.SeparatorItem(id++));
            // Capture the id per item at build time so a click resolves the tag by id even if the
            // list changed since the menu opened. The colour swatch PNG is rendered here too; the
            // menu rebuilds on every TagsChanged.
            foreach (var tag in tagList)
            {
                // The id is copied into a local, so each row's closure holds its own tag id, not
                // the loop variable or the tag object.
                var tagId = tag.Id;
                var label = string.IsNullOrEmpty(tag.Label) ? "(no label)" : tag.Label;
                items.Add(TrayMenuItem.ActionItem(id++, label, () => BravelyAccountGtk.UiDispatcher.Post(() => FocusTagFromTray(tagId)), BuildSwatchPng(tag.BgColor)));
            }
            items.Add(TrayMenuItem.SeparatorItem(id++));
            items.Add(TrayMenuItem.ActionItem(id++, "Remove All Tags", () => BravelyAccountGtk.UiDispatcher.Post(RemoveAllTagsFromTray)));
        }

        items.Add(TrayMenuItem.SeparatorItem(id++));
        items.Add(TrayMenuItem.ActionItem(id++, "Settings…", () => BravelyAccountGtk.UiDispatcher.Post(ShowSettingsWindow)));

        // The account rows are chosen in priority order. A running trial shows first, then cached
        // ownership, then a plain session, then signed out.
        var signedIn = _account?.IsSignedIn == true;
        var pro = _account?.IsProCached == true;
        var trial = _trayTrialText;

        if (trial is not null)
        {
            items.Add(TrayMenuItem.DisabledItem(id++, trial));
            items.Add(TrayMenuItem.ActionItem(id++, "See offers", () => BravelyAccountGtk.UiDispatcher.Post(() => ShowFlow(LaunchRoute.ShowOffers, OnboardingFlowViewModel.FlowEntry.OffersFromChip))));
        }
        else if (pro)
        {
            var owner = _account!.SignedInEmail;
            items.Add(TrayMenuItem.DisabledItem(id++, string.IsNullOrEmpty(owner) ? "Unlocked" : $"Unlocked  {owner}"));
            // Re-read owner state only (PLAN.md #181, cross-6(c)).
            items.Add(TrayMenuItem.ActionItem(id++, "Sync purchases", () => BravelyAccountGtk.UiDispatcher.Post(() => SyncPurchasesFromTrayAsync())));
        }
        else if (signedIn)
        {
            items.Add(TrayMenuItem.ActionItem(id++, "Unlock Terminal Tags…", () => BravelyAccountGtk.UiDispatcher.Post(RequestUnlock)));
            items.Add(TrayMenuItem.ActionItem(id++, "Sync purchases", () => BravelyAccountGtk.UiDispatcher.Post(() => SyncPurchasesFromTrayAsync())));
        }
        else
        {
            items.Add(TrayMenuItem.ActionItem(id++, "Sign in…", () => BravelyAccountGtk.UiDispatcher.Post(() => ShowFlow(LaunchRoute.SignIn, OnboardingFlowViewModel.FlowEntry.Route))));
        }

        items.Add(TrayMenuItem.SeparatorItem(id++));
        items.Add(TrayMenuItem.ActionItem(id++, "Documentation", () => PlatformLauncher.OpenUrl("https://app-maker.example/terminaltags")));
        items.Add(TrayMenuItem.ActionItem(id++, "Report an Issue", () => PlatformLauncher.OpenUrl("https://app-maker.example/contact?app=terminaltags&platform=linux&topic=bug")));
        items.Add(TrayMenuItem.ActionItem(id++, "Privacy Policy", () => PlatformLauncher.OpenUrl("https://app-maker.example/privacy/terminaltags")));
        items.Add(TrayMenuItem.ActionItem(id++, "Terms of Service", () => PlatformLauncher.OpenUrl("https://app-maker.example/terms/terminaltags")));

        items.Add(TrayMenuItem.SeparatorItem(id++));
        items.Add(TrayMenuItem.ActionItem(id++, "Check for Updates…", () => BravelyAccountGtk.UiDispatcher.Post(() => CheckForUpdatesFromTrayAsync())));
        items.Add(TrayMenuItem.DisabledItem(id++, $"Terminal Tags {Constants.Version}"));

        items.Add(TrayMenuItem.SeparatorItem(id++));
        items.Add(TrayMenuItem.ActionItem(id++, "Quit Terminal Tags", () => BravelyAccountGtk.UiDispatcher.Post(() => _app.Quit())));

        return items;
    }

    private void FocusTagFromTray(string tagId)
    {
        // Only focus when the tag is still attached — a detached tag has no window to raise.
        if (_backend is null || _tags is null) return;
        var tag = _tags.Find(tagId);
        // Tags that are detached, or already removed since the menu was built, are ignored
        // silently.
        if (tag is { IsAttached: true }) _backend.ActivateTag(tagId);
    }

    private void RemoveAllTagsFromTray()
    {
        if (_tags is null) return;
        // Remove through the backend when it is up, so each tag's overlay goes with it.
        foreach (var tag in _tags.Tags)
        {
            // With the backend up, removal goes through it so the overlay is torn down with the
            // tag. Without it, only the model entry is removed.
            if (_backend is not null) _backend.RemoveTag(tag.Id);
            else _tags.Remove(tag.Id);
        }
    }

    private async Task SyncPurchasesFromTrayAsync()
    {
        if (_account is null) return;
        try { await _account.ConfirmIsProAsync(_appLifetime.Token); } catch (Exception ex) { DiagnosticLogBuffer.Shared.Add("warn", "commerce", "Sync purchases from tray failed.", ex); }
        await BravelyAccountGtk.UiDispatcher.InvokeAsync(RefreshAccessAndChip);
    }

    /// <summary>
    /// Tray → Check for Updates… — the same interactive prompt the Settings surface drives, so both
    /// surfaces say the same when you are already on the latest version (ENTITLEMENT-ACCESS-STATE-1).
    /// </summary>
    private async Task CheckForUpdatesFromTrayAsync()
    {
        var provider = _updates;
        // This flag keeps a second click from stacking another interactive check. It is reset in
        // finally, so a failed check does not block later ones.
        if (provider is null || _trayUpdateCheckInFlight) return;
        _trayUpdateCheckInFlight = true;
        UpdateCheckResult result;
        try { result = await provider.CheckInteractiveAsync(); }
        catch (Exception ex)
        {
            DiagnosticLogBuffer.Shared.Add("warn", "updates", "Interactive update check from tray failed.", ex);
            // A thrown check still produces a prompt, a Failed result at the lookup stage, so the
            // user always sees an answer.
            result = new UpdateCheckResult(UpdateCheckStatus.Failed,
                "Terminal Tags could not check for updates right now. Try again, or grab the latest build from app-maker.example/terminaltags.",
                null, UpdateFailureStage.Lookup);
        }
        finally { _trayUpdateCheckInFlight = false; }

        // Transient to the tag list window when it is open.
        BravelyAccountGtk.UiDispatcher.Post(() =>
        {
            // The prompt's retry re-enters this method through the dispatcher, so it is subject to
            // the same in-flight guard.
            var prompt = UpdatePromptWindow.ForResult(_app, result, provider, () => BravelyAccountGtk.UiDispatcher.Post(() => CheckForUpdatesFromTrayAsync()));
            if (_tagListWindow is not null)
                prompt.SetTransientFor(_tagListWindow);
            prompt.Present();
        });
    }

    /// <summary>
    /// A 16x16 filled-rounded-square swatch of a tag's bg colour, PNG-encoded for the tray menu
    /// (radius 4 on a 16px canvas), so the swatch reads as a colour chip at menu size. Null when
    /// the hex is invalid or the draw fails — the tray then shows an icon-less row.
    /// </summary>
    private static byte[]? BuildSwatchPng(string hex)
    {
        try
        {
            if (!TagPalette.TryParseHex(hex, out var r, out var g, out var b)) return null;
            using var bitmap = new SkiaSharp.SKBitmap(16, 16, isOpaque: false);
            using var canvas = new SkiaSharp.SKCanvas(bitmap);
            canvas.Clear(SkiaSharp.SKColors.Transparent);
            using var paint = new SkiaSharp.SKPaint { Color = new SkiaSharp.SKColor(r, g, b, 0xFF), IsAntialias = true, Style = SkiaSharp.SKPaintStyle.Fill };
            // The rectangle leaves a 1px transparent margin on each side of the 16px canvas. The
            // swatch is 14x14 with 4px corners.
            canvas.DrawRoundRect(new SkiaSharp.SKRect(1f, 1f, 15f, 15f), 4f, 4f, paint);
            using var image = SkiaSharp.SKImage.FromBitmap(bitmap);
            // For PNG, which is lossless, the quality of 100 has no effect. A null encode result
            // gives null, which means an icon-less row.
            using var data = image.Encode(SkiaSharp.SKEncodedImageFormat.Png, 100);
            return data?.ToArray();
        }
        catch
        {
            return null;
        }
    }

    private void ShowSettingsWindow()
    {
        if (_diagnostics is null || _settings is null || _analytics is null) return;
        if (_settingsWindow is null)
        {
            _settingsWindow = new SettingsWindow(_app, new SettingsWindow.Deps
            {
                Diagnostics = _diagnostics,
                Settings = _settings,
                Analytics = _analytics,
                Account = _account,
                Hotkey = _hotkey,
                Updates = () => _updates,
                SetBetaChannel = SetBetaChannel,
                RequestSignIn = () => ShowFlow(LaunchRoute.SignIn, OnboardingFlowViewModel.FlowEntry.Route),
                RequestUnlock = RequestUnlock,
                RequestReset = () => ResetAndClearLocalDataAsync(),
                RefreshOverlays = () => _backend?.RefreshOverlays(),
                HotkeyChanged = OnHotkeyBindingChanged,
            });
            // The field is cleared on close, and returning false lets the close go ahead. The next
            // request then builds a new window.
            _settingsWindow.OnCloseRequest += (_, _) => { _settingsWindow = null; return false; };
        }
        _settingsWindow.Present();
    }

    /// <summary>Settings' Unlock row: sign in when there is no session, otherwise the offer picker.</summary>
    private void RequestUnlock()
    {
        if (_account is null || !_account.IsSignedIn) { ShowFlow(LaunchRoute.SignIn, OnboardingFlowViewModel.FlowEntry.Route); return; }
        ShowFlow(LaunchRoute.ShowOffers, OnboardingFlowViewModel.FlowEntry.OffersInApp);
    }

    /// <summary>Applies the saved grab once; re-invoked when the Settings editor captures a new one.</summary>
    private void ApplyPersistedHotkeyBinding()
    {
        if (_hotkey is null || _settings is null) return;
        var b = _settings.Hotkey;
        // A disabled binding clears any active grab, so turning the hotkey off in settings takes
        // effect without a restart.
        if (b.Enabled) _hotkey.SetBinding(GlobalHotkey.ParseKeyCode(b.Key), b.Ctrl, b.Shift);
        else _hotkey.ClearBinding();
    }

    /// <summary>Settings' hotkey editor changed the binding — refresh the list caption.</summary>
    private void OnHotkeyBindingChanged()
    {
        if (_hotkey is null) return;
        _tagListWindow?.UpdateHotkeyHint(_hotkey.BindingDescription, _hotkey.IsBindingEnabled);
    }

    /// <summary>
    /// The Beta toggle's flip: persist the update channel and rebuild the update
    /// provider for it, then check right away.
    /// </summary>
    private void SetBetaChannel(bool beta)
    {
        if (_settings is null) return;
        var channel = beta ? "linux-beta" : "linux";
        // Re-selecting the current channel does nothing, so the provider is not rebuilt and no
        // redundant check runs.
        if (_settings.UpdateChannel == channel) return;
        _settings.UpdateChannel = channel;
        // Quiesce the old provider's periodic-check timeout before replacing it —
        // otherwise the orphaned timeout would keep firing CheckAndApplyAsync after the
        // channel flip.
        try { _updates?.StopPeriodicChecks(); } catch { /* teardown noise */ }
        _updates = new VelopackUpdateProvider(beta);
        _updates.CheckAndApplyAsync();
        _updates.StartPeriodicChecks();
    }

    private async Task ResetAndClearLocalDataAsync()
    {
        DiagnosticLogBuffer.Shared.Add("info", "settings", "Reset & clear local data requested.");
        // The hold keeps the process alive between destroying the tag list and showing the welcome
        // flow, when no window exists.
        _app.Hold();
        try
        {
            if (_settingsWindow is not null)
            {
                try { _settingsWindow.Close(); } catch { }
                _settingsWindow = null;
            }
            // Everything that fires on its own, such as the timer, hotkey, backend and tray, is
            // torn down before the data it reads is deleted.
            StopTrialClock();
            try { _hotkey?.Dispose(); } catch { }
            _hotkey = null;
            try { _backend?.Dispose(); } catch { }
            _backend = null;
            try { _tray?.Dispose(); } catch { }
            _tray = null;
            if (_tags is not null) _tags.TagCreated -= OnTagCreated;
            _tags = null;
            if (_tagListWindow is not null)
            {
                try { _tagListWindow.Destroy(); } catch { }
                _tagListWindow = null;
            }

            if (_account is not null)
            {
                // Sign-out runs before the config directory is wiped, so the account's own cleanup
                // can still touch its files.
                try { await _account.SignOutAsync(); } catch { }
            }

            try
            {
                if (Directory.Exists(Constants.ConfigDir))
                    Directory.Delete(Constants.ConfigDir, recursive: true);
            }
            catch (Exception ex)
            {
                DiagnosticLogBuffer.Shared.Add("warn", "settings", $"Recursive config wipe failed; clearing per-file.", ex);
                // Per-file fallback so a single in-flight log handle does not abort the whole wipe.
                try
                {
                    // If the directory itself cannot be removed, deleting file by file clears
                    // whatever is not locked. Subdirectories are left in place.
                    foreach (var file in Directory.EnumerateFiles(Constants.ConfigDir, "*", SearchOption.AllDirectories))
                    {
                        try { File.Delete(file); } catch { }
                    }
                }
                catch { }
            }

            // The onboarding state lives in the account's secret store, not in the config
            // directory, so it is cleared explicitly after the wipe.
            if (_account is not null)
            {
                // Clear the persisted onboarding state so the next launch re-renders the welcome
                // flow instead of jumping back into the app, and the claim-once sentinels.
                try
                {
                    var onboarding = new BravelyOnboardingStateStore(_account.SecretStore);
                    await onboarding.SetAccountAsync(_account.BravelyAccountId, _appLifetime.Token).ConfigureAwait(false);
                    await onboarding.SaveAsync(new OnboardingState(), _appLifetime.Token).ConfigureAwait(false);
                }
                catch (Exception ex) { DiagnosticLogBuffer.Shared.Add("warn", "settings", "Clearing onboarding state failed.", ex); }
                try { await _account.Manager.Journey.ResetClaimOnceAsync(_account.SecretStore, _appLifetime.Token); }
                catch (Exception ex) { DiagnosticLogBuffer.Shared.Add("warn", "settings", "Clearing the claim-once sentinels failed.", ex); }
            }

            // The config dir is gone: drop the in-memory settings and palette back to defaults.
            _settings?.ResetToDefaults();
            TagPalette.SetActivePalette(null);

            // Session state is reset so the next run through the flow re-checks the nudge and
            // re-derives access from scratch.
            _access = AccessState.Unentitled;
            _nudgeCheckedThisSession = false;
            _nudgeFlow = null;
            _signals.ResetAll();

            // With the flow window field already cleared, ShowFlow opens a new Welcome window
            // instead of presenting an old one.
            await BravelyAccountGtk.UiDispatcher.InvokeAsync(() => ShowFlow(LaunchRoute.Welcome, OnboardingFlowViewModel.FlowEntry.Route));
        }
        finally
        {
            _app.Release();
        }
    }

    private TerminalTags.Diagnostics.DiagnosticAppStats? BuildDiagnosticStats()
    {
        // Stats exist only once the tagger is up. Before that, diagnostics are sent without them.
        if (_tags is null || _backend is null) return null;
        try
        {
            var tags = _tags.Tags;
            var tagCount = tags.Count;
            var attached = 0;
            foreach (var t in tags)
            {
                if (t.IsAttached) attached++;
            }
            var capability = _backend.Capability;
            // Any session that does not report as Wayland is labelled "x11".
            var sessionType = capability.IsWayland ? "wayland" : "x11";
            return new TerminalTags.Diagnostics.DiagnosticAppStats(
                TagCount: tagCount,
                AttachedTagCount: attached,
                X11Available: capability.X11Available,
                BackendActive: _backend.IsActive,
                SessionType: sessionType);
        }
        catch { return null; }
    }

    private void Cleanup()
    {
        // Abandon every background lifetime before teardown: the firehose,
        // the launch hold's watch, the purchase watches.
        try { _appLifetime.Cancel(); } catch { }
        try { StopTrialClock(); } catch { }
        try { _updates?.StopPeriodicChecks(); } catch { /* teardown noise */ }
        try { _hotkey?.Dispose(); } catch { }
        try { _backend?.Dispose(); } catch { }
        try { _tray?.Dispose(); } catch { }
        try { if (_account is not null)
            _account.DisposeAsync().AsTask().Wait(TimeSpan.FromSeconds(2)); } catch { }
        // The diagnostics session ends clean, so the next start reads no unexpected exit.
        BravelyDiagnostics.Shared.MarkCleanExit();
    }
}

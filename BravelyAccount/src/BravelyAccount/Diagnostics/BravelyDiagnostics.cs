using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net.NetworkInformation;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace BravelyAccount.Diagnostics;

/// <summary>
/// Per-app diagnostics: breadcrumb trail, problem ring, and an optional per-launch
/// session trail. Reference implementation of DIAGNOSTICS_SPEC /
/// DIAGNOSTICS_LIBRARY_SPEC. Initialized at startup and configured at sign-in - no UI.
/// </summary>
public sealed partial class BravelyDiagnostics
{
    // ---- shared singleton -----------------------------------------------------
    private static readonly Lazy<BravelyDiagnostics> SharedInstance = new(() => new BravelyDiagnostics());
    public static BravelyDiagnostics Shared => SharedInstance.Value;

    private readonly object gate = new();
    private readonly object watchGate = new();   // watchdog state only
    // Serializes all record state (ring, boundary, sequence): the app thread, input
    // threads and background threads all append, and the report builder reads. Leaf
    // lock - never held while taking gate or watchGate.
    private readonly object recordGate = new();
    private readonly TimeProvider clock;
    private readonly RedactionContext machine;
    private readonly long startedTicks;

    private readonly BreadcrumbRing crumbs;
    private readonly ProblemRing problems;

    // app prefix (null or "<app_slug>_") stripped from event names; null accepts all
    // names as-is. Derived when Configure runs (app slug known) - never a constant.
    private volatile string? appPrefix;

    // vocabulary (gate for writes, lock-free snapshot for readers)
    private volatile IReadOnlyDictionary<string, IReadOnlySet<string>> vocabulary;

    // configuration
    private int configured;
    private volatile RedactionContext redaction;
    private DiagnosticsSessionFile? session;
    private PreviousSession? previous;

    // ui state
    private string screen = "unknown";
    private string network = "unknown";
    private Func<IReadOnlyDictionary<string, object>>? provider;
    private IUiThreadInvoker? invoker;
    private Func<IReadOnlyDictionary<string, object>>? displayEnvironment;
    internal int UiStateBudget = UiStateBudgetBytes;

    // sessions / auto-report (gate)
    private Action<string>? autoReportHandler;
    private string? pendingAutoReport;
    private Func<CancellationToken, Task<string?>>? manualReportSender;
    private WeakReference<BravelyAccountManager>? reportManager;
    private string? owner;
    private string? signedIn;
    private DateTimeOffset? signedOutAt;
    private long? signedOutSeq;
    private long sequence;     // record order: InterlockedIncrement
    private DateTimeOffset? lastAccountChangeBefore;
    private bool sessionRead, firstSignInChecked, unexpectedExitFired;

    // account wiring
    private Func<string?>? accountSource;
    private Func<string>? accessStateSource;
    private WeakReference<object>? accountFacade;

    // watchdog (watchGate)
    private ITimer? watchdog;
    private long? pingQueuedAt;
    private long lastTickAt;
    private bool stallReported;

    // display-input watchdog (watchGate)
    private ITimer? inputTimer;
    private Func<int?>? inputProbe;
    private long? unreadSince;
    private long lastInputLookAt;
    private int lastUnread;
    private int unreadLooks;
    private bool inputStallReported;

    public const int ReportVersion = 2;
    public const int UiStateBudgetBytes = 2 * 1024;
    public const int EnvBudgetBytes = 256;
    public const int MetadataBudgetBytes = 4 * 1024;

    public static readonly TimeSpan ProviderTimeout = TimeSpan.FromMilliseconds(500);
    public static readonly TimeSpan StallThreshold = TimeSpan.FromSeconds(5);
    public static readonly TimeSpan WatchdogInterval = TimeSpan.FromSeconds(1);
    public static readonly TimeSpan InputStallThreshold = TimeSpan.FromSeconds(5);
    public const int InputStallMinLooks = 30;
    public static readonly TimeSpan InputSampleInterval = TimeSpan.FromMilliseconds(100);

    private static readonly Regex CodePattern = new(@"\A[a-z0-9][a-z0-9._:+-]{0,39}\z", RegexOptions.CultureInvariant);
    private static readonly Regex DisplayPx = new(@"\A[1-9][0-9]{0,4}x[1-9][0-9]{0,4}\z", RegexOptions.CultureInvariant);
    private static readonly string[] Phases = { "start", "done", "failed" };

    // generic snapshot keys, serialization order
    private static readonly string[] GenericTokenKeys = { "modal", "focus_kind", "active_tool", "selection_kind", "sync_state", "device_slot" };
    private static readonly string[] GenericArrayKeys = { "modes", "open_windows" };
    private static readonly string[] GenericOrder =
    {
        "modal", "modes", "focus_kind", "active_tool", "selection_kind", "selection_count", "open_windows",
        "sync_state", "sync_pending", "sync_failed_items", "sync_remote_skipped", "sync_last_push_ok_s", "sync_last_pull_ok_s",
        "sync_pass_running_s", "sync_consecutive_failures", "sync_last_error", "sync_identity_ok", "device_slot",
        "hotkeys", "hotkey_last_event_s", "permissions",
    };
    // state libraries own - app snapshots cannot claim these keys
    private static readonly HashSet<string> LibraryKeys = new(StringComparer.Ordinal)
    { "screen", "network", "access_state", "uptime_s", "state_error", "truncated" };

    // exact reserved hotkey action namespace, producing module only (D4)
    private static readonly HashSet<string> HotkeyStates = new(StringComparer.Ordinal)
    { "registered", "via_desktop", "waiting", "failed_taken", "failed_permission", "not_installed", "disabled" };

    private static readonly HashSet<string> HotkeyModifiers = new(StringComparer.Ordinal)
    { "cmd", "ctrl", "alt", "opt", "shift", "fn", "win", "super", "globe" };

    private static readonly HashSet<string> HotkeyKeys = new(StringComparer.Ordinal)
    {
        "space", "tab", "enter", "esc", "delete", "backspace", "home", "end", "pageup", "pagedown", "up", "down",
        "left", "right", "insert", "printscreen", "pause", "capslock", "minus", "equal", "comma", "period", "slash",
        "backslash", "semicolon", "quote", "grave", "lbracket", "rbracket",
    };
    private static readonly HashSet<string> PermissionNames = new(StringComparer.Ordinal)
    {
        "accessibility", "input_monitoring", "screen_recording", "microphone", "camera", "full_disk_access",
        "automation", "notifications", "photos", "local_network", "input_group", "portal_screencast",
        "portal_remote_desktop", "portal_global_shortcuts", "speech_recognition", "exact_alarms",
    };
    private static readonly HashSet<string> PermissionStates = new(StringComparer.Ordinal)
    { "granted", "denied", "not_determined", "restricted", "needs_relaunch", "unknown" };

    private static readonly string[] Desktops =
    {
        "gnome", "kde", "cinnamon", "xfce", "mate", "lxqt", "budgie", "pantheon", "unity", "sway", "hyprland", "i3",
        "cosmic", "deepin",
    };

    // ---- members --------------------------------------------------------------
    public BravelyDiagnostics(TimeProvider? clock = null, RedactionContext? machine = null)
    {
        this.clock = clock ?? TimeProvider.System;
        this.startedTicks = this.clock.GetTimestamp();
        this.crumbs = new BreadcrumbRing(this.recordGate);
        this.problems = new ProblemRing(this.recordGate);
        this.vocabulary = DiagnosticsVocabulary.Merge(DiagnosticsVocabulary.Family(), null);
        this.machine = machine;
        this.redaction = machine ?? RedactionContext.ForThisMachine(null);
    }

    public bool IsConfigured => Volatile.Read(ref this.configured) != 0;
    public PreviousSession? PreviousSession { get { lock (this.gate) return this.previous; } }
    public string Screen { get { lock (this.gate) return this.screen; } }
    public string Network { get { lock (this.gate) return this.network; } }
    public string? SessionFilePath => this.session?.FilePath;

    // ---- configuration --------------------------------------------------------

    /// <summary>Configure diagnostics for one app, exactly once. Idempotent: repeated
    /// calls are no-ops, so CLI detection and per-window setup cannot restart the
    /// network monitor, session file or previous-session detection. A crashing
    /// diagnostics subsystem must not break the app - callees wrap in their own
    /// try/catch; the call itself is guarded so it stays a no-op on failure.</summary>
    public void Configure(
        string? appSlug,
        IEnumerable<KeyValuePair<string, IEnumerable<string>>>? appVocabulary,
        string? stateDir,
        IEnumerable<string>? fixedPaths = null,
        string? appVersion = null)
    {
        // Exchange sets the flag before any work runs, so a second caller returns at once even
        // while the first is still configuring, and a configuration that throws is never retried.
        if (Interlocked.Exchange(ref this.configured, 1) != 0) return;   // second call is a no-op
        try
        {
            var self = this;
            // A slug such as " Foo " becomes the prefix "foo_"; a null or blank slug leaves the
            // prefix null, so no event name is stripped.
            self.appPrefix = string.IsNullOrWhiteSpace(appSlug) ? null : appSlug!.Trim().ToLowerInvariant() + "_";
            this.vocabulary = DiagnosticsVocabulary.Merge(DiagnosticsVocabulary.Family(), appVocabulary);
            // An injected machine context keeps its own base and only gains the fixed paths;
            // otherwise the context is rebuilt for this machine with them.
            self.redaction = this.machine is null ? RedactionContext.ForThisMachine(fixedPaths) : this.machine.WithFixedPaths(fixedPaths);

            var emitFirstCheck = false;
            if (!string.IsNullOrEmpty(stateDir))
            {
                var version = BreadcrumbFilter.IsSemver(appVersion) ? appVersion : null;
                var file = new DiagnosticsSessionFile(stateDir!, version, this.clock, () =>
                {
                    lock (this.gate) return this.signedIn;
                });
                // Start returns the previous launch's record; it is published under gate together
                // with the file, so readers never see one without the other.
                var prev = file.Start();
                lock (this.gate)
                {
                    this.session = file;
                    this.previous = prev;
                }
            }
            lock (this.gate)
            {
                // sessionRead is set even when there is no state directory, so the first-sign-in
                // check can still run and simply finds no previous session.
                this.sessionRead = true;
                // The check runs under gate, but the report fires after the lock is released,
                // because FireAutoReport takes gate itself.
                emitFirstCheck = this.FirstSignInCheckLocked();
            }
            // First breadcrumb of the launch.
            Step("launch");
            this.StartNetworkObserver();
            // When no handler is registered yet, FireAutoReport parks "unexpected_exit" as pending
            // instead of dropping it.
            if (emitFirstCheck) this.FireAutoReport("unexpected_exit");
        }
        catch
        {
            // Diagnostics is never allowed to break the app's launch.
        }
    }

    public IReadOnlyDictionary<string, IReadOnlySet<string>> Vocabulary => this.vocabulary;

    // ---- recording: trail only (breadcrumbs) ----------------------------------

    public void RecordEvent<T>(string name, IEnumerable<KeyValuePair<string, T>>? props)
        => Record("app", this.StripPrefix(name), props?.Select(kv => new KeyValuePair<string, object?>(kv.Key, kv.Value)));

    public void RecordEvent(string name) => this.Record("app", this.StripPrefix(name), null);

    public void Mark(string name, params (string Key, object? Value)[] props)
        => Record("mark", name, props?.Select(p => new KeyValuePair<string, object?>(p.Key, p.Value)));

    public void Mark<T>(string name, IEnumerable<KeyValuePair<string, T>>? props)
        => Record("mark", name, props?.Select(kv => new KeyValuePair<string, object?>(kv.Key, kv.Value)));

    public void Step(string op, string? phase = null) => this.StepCore(op, phase, writeNow: false);

    // Libraries record through here, not through RecordEvent/Step. Those belong to
    // the app contract: a library must not couple itself to the trail's name
    // prefixing or its vocabulary, nor get a step appended to the session trail.
    internal void RecordLibraryEvent(string step, IEnumerable<KeyValuePair<string, object?>>? props)
        => this.Record("lib", step, props);

    public void SetScreen(string token)
    {
        try
        {
            var t = this.TokenFor("screen", token);
            string from;
            lock (this.gate)
            {
                if (this.screen == t) return;
                from = this.screen;
                this.screen = t;
            }
            this.Record("ui", "ui_screen", new KeyValuePair<string, object?>[]
            {
                new("from", from), new("to", t),
            });
        }
        catch { }
    }

    /// <summary>Records the session-file step too, for launch/network_* transitions.</summary>
    private void StepCore(string op, string? phase, bool writeNow)
    {
        try
        {
            var o = this.TokenFor("op", op);
            // Any phase outside start, done and failed is recorded as "other" rather than dropped;
            // a null phase leaves the phase property out entirely.
            var ph = phase is { } p ? (Array.IndexOf(Phases, p) >= 0 ? p : "other") : null;
            var now = this.clock.GetUtcNow();
            var props = ph is null
                ? new KeyValuePair<string, object?>[] { new("op", o) }
                : new KeyValuePair<string, object?>[] { new("op", o), new("phase", ph) };
            this.RecordAt(now, "mark", "step", props);

            DiagnosticsSessionFile? f;
            lock (this.gate) f = this.session;
            f?.Append(new SessionStep(now, o, ph));
            // WriteWhenIdle may already have started a worker that is still
            // waiting on the file lock; a coalesced request would then finish
            // before this breadcrumb. Write synchronously only for low-frequency
            // boundary events, not for every navigation or blocking call.
            if (writeNow) f?.WriteNow(false);
        }
        catch { }
    }

    // ---- recording: problems (captured always) --------------------------------

    private void Record(string src, string name,
        IEnumerable<KeyValuePair<string, object?>>? props)
    {
        try { this.RecordAt(this.clock.GetUtcNow(), src, name, props); } catch { }
    }

    private void RecordAt(DateTimeOffset now, string src, string name,
        IEnumerable<KeyValuePair<string, object?>>? props)
    {
        // Only Kept entries consume a sequence number; a rejection only bumps the ring's rejected
        // counter, so sequence gaps never come from filtered names.
        switch (BreadcrumbFilter.Filter(name, props, this.vocabulary, out var crumb))
        {
            case BreadcrumbVerdict.Rejected:
                this.crumbs.Rejected();
                break;
            case BreadcrumbVerdict.Kept:
                // The sequence number is taken before the entry is added and outside recordGate,
                // so a boundary read between the two steps can see a number whose entry is not in
                // the ring yet; the AfterRecordOrderTaken seam opens exactly that window.
                var seq = Interlocked.Increment(ref this.sequence);
                this.AfterRecordOrderTaken?.Invoke();
                this.crumbs.Add(now, src, crumb!, seq);
                break;
        }
    }

    /// <summary>Strip *this app's* "<slug>_" prefix; no prefix accepts all names as-is.
    /// Only the configured app's prefix may be stripped: stripping a foreign
    /// prefix would make the name slip past screening.</summary>
    private string StripPrefix(string name)
    {
        var prefix = this.appPrefix;
        // Matching is ordinal and case-sensitive: with prefix "foo_", "foo_save" becomes "save",
        // while "Foo_save" and "bar_save" pass unchanged.
        return name is not null && prefix is not null && name.StartsWith(prefix, StringComparison.Ordinal)
            ? name[prefix.Length..]
            : name;
    }

    public string TokenFor(string key, string? value)
    {
        // Values are never truncated or normalized: anything outside the key's vocabulary,
        // including null or an unknown key, becomes "other".
        if (value is not null && this.vocabulary.TryGetValue(key, out var set) && set.Contains(value)) return value;
        return "other";
    }

    public void RecordProblem(string level, string category, string message, string? code = null, Exception? error = null)
    {
        try
        {
            // Levels other than warn and error (info, debug, unknown text, null) return null and
            // are dropped entirely; problems are never recorded at info level.
            string? lv = level?.ToLowerInvariant() switch
            {
                "warn" or "warning" => "warn",
                "error" or "fatal" or "critical" => "error",
                _ => null,
            };
            if (lv is null) return;
            // The category is lowercased before the vocabulary lookup, so "Network" and "network"
            // map to the same token; an empty category becomes "app" without a lookup.
            var cat = string.IsNullOrEmpty(category) ? "app" : this.TokenFor("category", category.ToLowerInvariant());
            if (cat.Length > 32) cat = cat[..32];
            var msg = Cap(this.Redact(message), 1024);
            string? exType = null, exMsg = null;
            if (error is not null)
            {
                exType = error.GetType().FullName ?? error.GetType().Name;
                // Only the outermost and innermost exception types are kept, for example
                // "System.AggregateException/System.IO.IOException"; intermediate wrappers are
                // skipped.
                var root = error.InnerException;
                while (root?.InnerException is not null) root = root.InnerException;
                if (root is not null) exType += "/" + (root.GetType().FullName ?? root.GetType().Name);
                exType = Cap(exType, 128);
                exMsg = Cap(this.Redact(error.Message), 512);
                // A message that redacts to nothing is omitted from the entry rather than reported
                // as an empty string.
                if (exMsg.Length == 0) exMsg = null;
            }
            code ??= ProblemCodes.From(error);
            // A code that does not match the lowercase token pattern (1 to 40 characters) becomes
            // "other", so free text can never travel as a code.
            var codeOut = code is null ? null : (CodePattern.IsMatch(code) ? code : "other");
            var now = this.clock.GetUtcNow();
            // Problems share one sequence with breadcrumbs, so a single boundary number cuts both
            // rings consistently.
            var seq = Interlocked.Increment(ref this.sequence);
            this.AfterRecordOrderTaken?.Invoke();
            this.problems.Add(new ProblemEntry
            {
                Ts = now, Level = lv, Category = cat, Msg = msg,
                ExceptionType = exType, ExceptionMessage = exMsg, Code = codeOut, Seq = seq,
            });
        }
        catch { }
    }

    public string Redact(string text) => DiagnosticsRedactor.Redact(text, this.redaction);

    private static string Cap(string s, int max) => ProblemRing.Cap(s, max);

    // ---- session lifecycle ----------------------------------------------------

    public void RecordCrash()
    {
        DiagnosticsSessionFile? f;
        lock (this.gate) f = this.session;
        f?.WriteTerminal("crash");
    }

    public void MarkCleanExit()
    {
        DiagnosticsSessionFile? f;
        lock (this.gate) f = this.session;
        f?.WriteTerminal("clean");
        // Both timers are stopped and their stall flags cleared, so no stall notice can fire after
        // a clean exit has been written.
        lock (this.watchGate)
        {
            this.watchdog?.Dispose();
            this.watchdog = null;
            this.pingQueuedAt = null;
            this.stallReported = false;
            this.inputTimer?.Dispose();
            this.inputTimer = null;
            this.inputProbe = null;
            this.unreadSince = null;
            this.inputStallReported = false;
        }
    }

    public void SetAutoReportHandler(Action<string>? handler)
    {
        string? pending;
        lock (this.gate)
        {
            this.autoReportHandler = handler;
            // A pending reason is handed over at most once: it is cleared under the same lock that
            // installs the handler.
            pending = handler is not null ? this.pendingAutoReport : null;
            if (pending is not null) this.pendingAutoReport = null;
        }
        // Detection may run before a handler is registered; the pending reason is
        // delivered once one is.
        if (pending is not null) this.FireAutoReport(pending);
    }

    private void FireAutoReport(string reason)
    {
        Action<string>? handler;
        lock (this.gate)
        {
            handler = this.autoReportHandler;
            if (handler is null)
            {
                // Only "unexpected_exit" is kept for later delivery; stall reasons raised while no
                // handler is registered are dropped.
                if (reason == "unexpected_exit") this.pendingAutoReport = reason;
                return;
            }
        }
        // The handler runs on the thread pool, so a slow or throwing handler cannot block the
        // recording thread or the caller's lock.
        ThreadPool.QueueUserWorkItem(_ =>
        {
            try { handler(reason); }
            catch { }
        });
    }

    // ---- account --------------------------------------------------------------

    public void AttachAccount(Func<string?> accountId, Func<string>? accessState = null)
    {
        BravelyAccountManager? oldManager;
        lock (this.gate)
        {
            this.accountSource = accountId;
            this.accessStateSource = accessState;
            this.accountFacade = null;
            // The previous manager is released under gate, but its event is unsubscribed outside
            // the lock, so a handler raised during the switch cannot deadlock against gate.
            oldManager = this.reportManager is { } oldWeak && oldWeak.TryGetTarget(out var previousManager)
                ? previousManager
                : null;
            this.reportManager = null;
        }
        if (oldManager is not null)
            oldManager.CanSendDiagnosticReportChanged -= this.OnReportManagerAvailabilityChanged;
        // Detection must see a warm-start / synchronous-restore signed-in state
        // that happened before this call (IDENTITY_SPEC).
        ObserveAccountFromSource();
        this.RaiseManualReportAvailability();
    }

    /// <summary>Library wiring: the current signed-in id, settled by precedence, is read through
    /// the weak manager handle at every observe/report - never snapshotted, never a strong ref.
    /// Exactly one facade per configured app (IDENTITY facade binding).</summary>
    internal void AttachAccountFacade(BravelyAccountManager manager)
    {
        BravelyAccountManager? oldManager;
        lock (this.gate)
        {
            var weak = new WeakReference<BravelyAccountManager>(manager);
            this.accountFacade = new WeakReference<object>(manager);
            // The closures hold only the weak reference, so the facade never keeps the manager
            // alive; once it is collected the account reads as null, which counts as signed out.
            this.accountSource = () => weak.TryGetTarget(out var m) ? m.Account?.BravelyAccountId : null;
            this.accessStateSource = () => weak.TryGetTarget(out var m) ? m.DiagnosticsAccessState : null;
            oldManager = this.reportManager is { } oldWeak
                && oldWeak.TryGetTarget(out var previousManager)
                && previousManager != manager
                ? previousManager
                : null;
            this.reportManager = weak;
        }
        if (oldManager is not null)
            oldManager.CanSendDiagnosticReportChanged -= this.OnReportManagerAvailabilityChanged;
        // Unsubscribing before subscribing makes repeated attachment of the same manager
        // idempotent, with a single handler registered.
        manager.CanSendDiagnosticReportChanged -= this.OnReportManagerAvailabilityChanged;
        manager.CanSendDiagnosticReportChanged += this.OnReportManagerAvailabilityChanged;
        RaiseManualReportAvailability();
    }

    public void SetManualReportSender(Func<CancellationToken, Task<string?>>? sender)
    {
        lock (this.gate) this.manualReportSender = sender;
        RaiseManualReportAvailability();
    }

    public bool CanOfferManualReport
    {
        get
        {
            Func<CancellationToken, Task<string?>>? sender;
            WeakReference<BravelyAccountManager>? weak;
            Func<string?>? accountId;
            lock (this.gate)
            {
                sender = this.manualReportSender;
                weak = this.reportManager;
                accountId = this.accountSource;
            }
            if (sender is null) return false;
            // Once a manager is attached, its own availability decides; the account-source
            // fallback is used only when no manager is wired.
            if (weak is not null)
                return weak.TryGetTarget(out var manager) && manager.CanSendDiagnosticReport;

            try { return !string.IsNullOrEmpty(accountId?.Invoke()); }
            catch { return false; }
        }
    }

    public event EventHandler? ManualReportAvailabilityChanged;

    public async Task<string?> SendManualReportAsync(CancellationToken ct = default)
    {
        Func<CancellationToken, Task<string?>>? sender;
        lock (this.gate) sender = this.manualReportSender;
        return sender is null ? null : await sender(ct).ConfigureAwait(false);
    }

    private void OnReportManagerAvailabilityChanged(object? sender, EventArgs e) => RaiseManualReportAvailability();

    private void RaiseManualReportAvailability()
    {
        var handler = this.ManualReportAvailabilityChanged;
        if (handler is null) return;
        // Each subscriber is invoked separately, so one throwing observer cannot stop later ones
        // from being notified.
        foreach (EventHandler subscriber in handler.GetInvocationList().Cast<EventHandler>())
        {
            try { subscriber(this, EventArgs.Empty); }
            catch (Exception exception) when (exception is not OutOfMemoryException)
            {
                // Observers cannot cancel or break control-side availability updates.
            }
        }
    }

    /// <summary>Library call (⑨) while a BravelyAccountManager is attached: the facade settles
    /// sign-in state (warm-start restore, background re-auth) before returning - observe the id
    /// it settled, or detection reads signed_out and writes the hard record for a user whose
    /// re-auth completed a moment ago.</summary>
    internal void ObserveAccount(BravelyAccountManager manager, string? accountId)
    {
        lock (this.gate)
        {
            // Observations from any manager other than the attached facade are ignored, so a
            // second manager cannot move the owner or cut the rings.
            if (this.accountFacade is null
                || !this.accountFacade.TryGetTarget(out var attached)
                || attached != manager) return;   // not the app's facade
        }
        this.ObserveAccount(accountId);
    }

    private void ObserveAccountFromSource()
    {
        Func<string?>? source;
        lock (this.gate) source = this.accountSource;
        if (source is null) return;
        string? id;
        try { id = source(); } catch { return; }
        this.ObserveAccount(id);
    }

    public void ObserveAccount(string? accountId)
    {
        try
        {
            var id = string.IsNullOrEmpty(accountId) ? null : accountId;
            var now = this.clock.GetUtcNow();
            DateTimeOffset? prevSignedOutAt = null;
            DiagnosticsSessionFile? sessionFile;
            bool emitFirstCheck;
            lock (this.gate)
            {
                sessionFile = this.session;
                var old = this.signedIn;
                this.signedIn = id;
                // Signing out only stamps a boundary, and only the first time; the records stay in
                // place until a different account signs in, and are cut only then.
                if (id is null)
                {
                    if (this.owner is not null && this.signedOutAt is null)
                    {
                        this.signedOutAt = now;
                        this.signedOutSeq = this.SetBoundary();
                    }
                }
                else if (this.owner is null) { this.owner = id; this.signedOutAt = null; this.signedOutSeq = null; }
                else if (string.Equals(this.owner, id, StringComparison.Ordinal)) { this.signedOutAt = null; this.signedOutSeq = null; }
                else
                {
                    // Switching to a different account cuts at the recorded sign-out boundary, or
                    // at the current sequence when there was none, and drops the previous session,
                    // since it belongs to the old account.
                    prevSignedOutAt = this.signedOutAt ?? now;
                    this.BetweenAccountChangeAndCut?.Invoke();
                    this.Cut(this.signedOutSeq);
                    this.owner = id;
                    this.signedOutAt = null;
                    this.signedOutSeq = null;
                    this.previous = null;
                    this.lastAccountChangeBefore = prevSignedOutAt;
                }
                emitFirstCheck = id is not null && this.FirstSignInCheckLocked();
                // The session file is signalled only on an actual change of the signed-in id;
                // repeated observations of the same id write nothing.
                if (!string.Equals(old, id, StringComparison.Ordinal)) sessionFile?.Signal();
            }

            // The follow-up work runs outside gate: Mark, Step and the event handlers take other
            // locks or run foreign code.
            if (prevSignedOutAt is { } cut)
            {
                sessionFile?.ClearSteps();   // steps purged; screen/network persist
                this.Mark("account_changed");
                this.Step("account_changed");
                try { this.AccountChanged?.Invoke(cut); } catch { }
            }
            if (emitFirstCheck) this.FireAutoReport("unexpected_exit");
        }
        catch { }
    }

    public event Action<DateTimeOffset>? AccountChanged;

    /// <summary>Test seam: invoked after a record takes its sequence number, before its entry is added.</summary>
    internal Action? AfterRecordOrderTaken;

    /// <summary>Test seam: invoked inside ObserveAccount after the new generation owns
    /// diagnostic state but before the account-change surfaces are cut.</summary>
    internal Action? BetweenAccountChangeAndCut;

    /// <summary>Test seam: invoked by BuildReport after it has captured the supplied lifecycle
    /// instants and before it reads account-scoped memory.</summary>
    internal Action? BeforeReportReadsAccountData;

    public static DateTimeOffset AppLogCut(DateTimeOffset before)
    {
        var ticks = before.UtcTicks;
        // The instant is rounded up to the next whole millisecond; for example 12_345_678 ticks
        // becomes 12_350_000, and 12_340_000 is kept as is.
        var remainder = ticks % 10_000;   // 1 ms in .NET ticks
        return new DateTimeOffset(remainder == 0 ? ticks : ticks - remainder + 10_000, TimeSpan.Zero);
    }

    /// <summary>Boundary = the record's own sequence number (under the record lock).</summary>
    private long SetBoundary()
    {
        lock (this.recordGate)
        {
            // The boundary is read under recordGate, so it falls between two records' insertions
            // rather than inside one.
            var s = Interlocked.Read(ref this.sequence);
            this.crumbs.Boundary(s);
            this.problems.Boundary(s);
            return s;
        }
    }

    /// <summary>Drop retained pre-cut entries and stamp their counters; boundary = the
    /// cut's own sequence number, taken under the record lock so the cut is its exact line.</summary>
    private void Cut(long? signedOutAt)
    {
        lock (this.recordGate)
        {
            // A stored sign-out boundary takes precedence, so records made between sign-out and
            // the new sign-in are dropped along with the old account's.
            var s = signedOutAt ?? Interlocked.Read(ref this.sequence);
            this.crumbs.AccountChanged(s);
            this.problems.AccountChanged(s);
        }
    }

    private bool FirstSignInCheckLocked()
    {
        // The check runs at most once per launch, and only after the session file has been read
        // and someone is signed in.
        if (!this.sessionRead || this.firstSignInChecked || this.signedIn is null) return false;
        this.firstSignInChecked = true;
        if (this.previous is not null && !string.Equals(this.previous.Owner, this.signedIn, StringComparison.Ordinal))
            this.previous = null;   // account-scoped: another account's session says nothing
        var p = this.previous;
        // unexpectedExitFired guards against a second report even if the check is ever re-entered.
        if (p is null || !p.EndedBadly || this.unexpectedExitFired) return false;
        this.unexpectedExitFired = true;
        return true;
    }

    // ---- ui state -------------------------------------------------------------

    public void SetUiStateProvider(Func<IReadOnlyDictionary<string, object>> uiStateProvider, IUiThreadInvoker uiThread)
    {
        ArgumentNullException.ThrowIfNull(uiStateProvider);
        ArgumentNullException.ThrowIfNull(uiThread);
        lock (this.gate)
        {
            this.provider = uiStateProvider;
            this.invoker = uiThread;
        }
        // Watchdog starts timing from registration, not process launch.
        lock (this.watchGate)
        {
            this.lastTickAt = this.clock.GetTimestamp();
            // ??= keeps a single timer across re-registrations; re-registering only resets the
            // tick reference.
            this.watchdog ??= this.clock.CreateTimer(
                _ => this.WatchdogTick(), null,
                WatchdogInterval, WatchdogInterval);
        }
    }

    public void SetDisplayEnvironment(Func<IReadOnlyDictionary<string, object>>? displayFacts)
    {
        lock (this.gate) this.displayEnvironment = displayFacts;
    }

    /// <summary>Registers the app's display-input observer (LIVE_QUERY §8): a cheap GUI-thread
    /// probe returning an <c>int</c> p, or <c>null</c> (not measurable). Call from the main thread.
    /// <paramref name="probe"/> = <c>null</c> stops observation - counters clear, reports omit the
    /// object. Independent of the UI-Watchdog: its 100 ms sampler drives the stall detector and
    /// the first-look mark the watchdog's interval cannot carry.</summary>
    public void SetDisplayInputProbe(Func<int?>? probe)
    {
        lock (this.watchGate)
        {
            this.inputProbe = probe;
            // Counters restart per registration (one sample pass = one reading by definition).
            this.unreadSince = null;
            this.lastUnread = 0;
            this.unreadLooks = 0;
            this.inputStallReported = false;
            // First look stamps its queue time here, not when the timer first fires - otherwise
            // the opening stall credits a full sample interval of GUI idleness that predates it.
            this.lastInputLookAt = this.clock.GetTimestamp();
            // Clearing the probe stops the timer, but the counters reset above still apply, so a
            // later registration starts fresh.
            if (probe is null)
            {
                this.inputTimer?.Dispose();
                this.inputTimer = null;
                return;
            }
            this.inputTimer ??= this.clock.CreateTimer(
                _ => this.InputSampleTick(), null,
                InputSampleInterval, InputSampleInterval);
        }
    }

    internal void InputSampleTick()
    {
        Func<int?>? probe;
        lock (this.watchGate) probe = this.inputProbe;
        if (probe is null) return;
        int? p;
        try { p = probe(); } catch { p = null; }     // a crashing probe must not break the app
        if (p is null) return;                       // not measurable: no reading
        // Marks and steps are buffered for output after releasing watchGate, so
        // the leaf lock never waits on the bounded breadcrumb pipeline.
        bool begin = false;
        long? pingSeconds = null;
        lock (this.watchGate)
        {
            // A probe swapped out during the unlocked call is discarded, so its reading never
            // touches the new registration's counters.
            if (!ReferenceEquals(probe, this.inputProbe)) return;    // superseded mid-call
            var now = this.clock.GetTimestamp();
            // Sleep/resume flood (LIVE_QUERY §8.6): a look gap many sample intervals long
            // means the app was suspended - a fresh observation needs an unread>0 sample.
            var swallow = this.clock.GetElapsedTime(this.lastInputLookAt, now) > InputSampleInterval * 3;
            this.lastInputLookAt = now;
            // Negative readings count as zero, that is, no backlog.
            var u = Math.Max(0, p.Value);
            // A run continues only while the backlog stays at or above its previous value; any
            // drop restarts it.
            var restart = u == 0 || this.unreadSince is null || u < this.lastUnread;
            if (restart || swallow)
            {
                // Recovery mark measures time since p was last non-zero: only when the
                // backlog actually drained or shrank.
                if (this.inputStallReported && (u == 0 || u < this.lastUnread))
                {
                    pingSeconds = (long)Math.Round(this.clock.GetElapsedTime(this.unreadSince!.Value, now).TotalSeconds, MidpointRounding.AwayFromZero);
                    this.inputStallReported = false;
                }
                // While a stall is being reported the run's start time is kept, so the eventual
                // recovery mark measures from the original start.
                if (!this.inputStallReported)
                {
                    this.unreadSince = u != 0 ? now : null;   // restart the run
                    this.unreadLooks = u != 0 ? 1 : 0;
                }
                this.lastUnread = u;
            }
            else
            {
                // p > 0 and unchanged between two real looks (a flood gap is not one).
                this.lastUnread = u;
                this.unreadLooks++;
                // The two watchdogs must not claim the same incident (LIVE_QUERY §3.3): a
                // run longer than the sampler's betrayal threshold is the heartbeat's - its
                // ping has had ample time to queue. Past that, or once this detector has
                // begun, nothing more is credited here.
                var pingClaims = this.stallReported || (this.pingQueuedAt is { } q && this.clock.GetElapsedTime(q, now) >= WatchdogInterval);
                // Both thresholds must hold: at least 30 looks and at least 5 s since the run
                // began, so a short burst of frequent looks cannot trigger it.
                if (!this.inputStallReported && !pingClaims && this.unreadLooks >= InputStallMinLooks
                    && this.clock.GetElapsedTime(this.unreadSince!.Value, now) >= InputStallThreshold)
                {
                    this.inputStallReported = true;
                    begin = true;
                }
            }
        }
        // Stall begin: timeline step for the session trail plus the automatic report
        // at first confirmation; stall end: mark and step.
        if (begin)
        {
            // The boundary step is written synchronously so the session file holds the stall even
            // if the process dies next.
            this.StepCore("input_stalled", null, writeNow: true);
            this.FireAutoReport("input_stalled");
        }
        if (pingSeconds is { } seconds)
        {
            this.Mark("input_stall_ended", ("seconds", seconds));
            this.Step("stall_ended");
        }
    }

    private void Heartbeat()
    {
        long queued;
        bool wasStalled;
        lock (this.watchGate)
        {
            // The ping proves the main thread current again - but only its own ping. A
            // callback from a superseded epoch leaves the current board untouched: a
            // prior epoch's late reply must never silence a new stall notice.
            if (this.pingQueuedAt is not { } q) return;
            queued = q;
            this.pingQueuedAt = null;
            wasStalled = this.stallReported;
            this.stallReported = false;
        }
        if (!wasStalled) return;   // edge-triggered: only observed stalls produce a mark
        // Duration is measured from when the ping was queued, rounded half away from zero: 2.5 s
        // reports as 3.
        var seconds = (long)Math.Round(
            this.clock.GetElapsedTime(queued).TotalSeconds, MidpointRounding.AwayFromZero);
        this.Mark("ui_stall_ended", ("seconds", seconds));
        this.Step("stall_ended");
    }

    // ---- report ---------------------------------------------------------------

    public DiagnosticsReport BuildReport(string kind, bool analyticsOptedOut, string? terminateReason = null)
    {
        // Settle the account generation before freeze sections 1 and 2 choose snapshots.
        this.ObserveAccountFromSource();
        var createdAt = this.clock.GetUtcNow();

        // While the UI thread is known to be stalled, the provider is not called; ui_state reports
        // "timeout" instead of blocking for 500 ms.
        var stallFreeze = terminateReason is "ui_stalled" or "input_stalled";
        var uiState = this.BuildUiState(stallFreeze);          // §9.2
        var env = this.BuildEnvironment();                     // §9.3

        // Final account settle: an observation that outlasted the earlier settle
        // (ordering loss against MarkCleanExit / WriteTerminal("clean")) must be in
        // the snapshots below, never a dangling signed_out flag. Freeze (sections 1-2)
        // stays before this settle - it snapshots the bundle as-is.
        this.ObserveAccountFromSource();
        this.BeforeReportReadsAccountData?.Invoke();
        PreviousSession? prev = null;
        DateTimeOffset? priorSignedOutAt;
        long warn, error;
        string? lastProblem;
        IReadOnlyList<TrailEntry> reportedCrumbs;
        IReadOnlyList<ProblemEntry> reportedProblems;
        Dictionary<string, object?> reportedCounters;
        lock (this.gate)
        {
            // The previous session is attached only when it belongs to the current owner; with no
            // owner it is left out.
            if (this.previous is not null && this.owner is not null
                && string.Equals(this.previous.Owner, this.owner, StringComparison.Ordinal))
                prev = this.previous;
            priorSignedOutAt = this.lastAccountChangeBefore;
            // Counts, snapshots and counters are taken together under the record lock,
            // so they describe the same cut.
            lock (this.recordGate)
            {
                (warn, error) = this.problems.Counts();
                lastProblem = this.problems.LastProblem();
                // analytics opt-out (§8): report as if the trail were empty - every
                // counter stays a raw exact count; only the mode reason is added. Problems
                // are not analytics data and are never affected by the opt-out.
                reportedCrumbs = analyticsOptedOut ? Array.Empty<TrailEntry>() : this.crumbs.Snapshot();
                reportedProblems = this.problems.Snapshot();
                reportedCounters = this.crumbs.Counters(analyticsOptedOut ? "analytics_opt_out" : null);
            }
        }

        var problemCounts = new Dictionary<string, object?>(StringComparer.Ordinal) { ["warn"] = warn, ["error"] = error };
        var metadata = new Dictionary<string, object?>(StringComparer.Ordinal)
        {
            ["report_version"] = ReportVersion,
            ["ui_state"] = uiState,
            ["env"] = env,
            ["problem_counts"] = problemCounts,
        };
        if (lastProblem is not null) metadata["last_problem"] = lastProblem;
        if (prev is not null) metadata["prev_session"] = prev.ToJson(false);

        var logEntries = reportedCrumbs.Select(ToLogEntry).ToList();
        var errorEntries = reportedProblems.Select(ToErrorEntry).ToList();

        var sessionData = new Dictionary<string, object?>(StringComparer.Ordinal)
        {
            ["ui_state"] = uiState,
            ["env"] = env,
            ["problem_counts"] = problemCounts,
        };
        if (lastProblem is not null) sessionData["last_problem"] = lastProblem;
        sessionData["breadcrumbs"] = reportedCounters;
        // The metadata copy never includes previous-session steps; the session data includes them
        // only when analytics are allowed.
        if (prev is not null) sessionData["prev_session"] = prev.ToJson(!analyticsOptedOut);

        return new DiagnosticsReport(createdAt, metadata, logEntries, errorEntries, sessionData, priorSignedOutAt);
    }

    /// <summary>breadcrumb → log entry (DIAGNOSTICS_SPEC §7.2).</summary>
    private static Dictionary<string, object?> ToLogEntry(TrailEntry e)
    {
        var meta = new Dictionary<string, object?>(StringComparer.Ordinal)
        {
            ["name"] = e.Crumb.Name,
            ["src"] = e.Src,
            ["props"] = e.Crumb.Props.ToDictionary(p => p.Key, p => p.Value, StringComparer.Ordinal),
        };
        // Collapsed repeats carry their count and last timestamp; a single occurrence carries
        // neither.
        if (e.Repeat > 1)
        {
            meta["repeat"] = e.Repeat;
            meta["last_ts"] = ProblemRing.Iso(e.LastTs);
        }
        if (e.Crumb.Dropped > 0) meta["dropped"] = e.Crumb.Dropped;
        return new Dictionary<string, object?>(StringComparer.Ordinal)
        {
            ["ts"] = ProblemRing.Iso(e.Ts),
            ["level"] = "info",
            ["category"] = "event",
            ["msg"] = BreadcrumbFilter.Message(e.BaseMessage, e.Repeat),
            ["meta"] = meta,
        };
    }

    /// <summary>problem → error entry.</summary>
    private static Dictionary<string, object?> ToErrorEntry(ProblemEntry p)
    {
        var meta = new Dictionary<string, object?>(StringComparer.Ordinal)
        {
            ["ts"] = ProblemRing.Iso(p.Ts),
            ["level"] = p.Level,
            ["category"] = p.Category,
            ["msg"] = p.Msg,
        };
        if (p.ExceptionType is not null) meta["exception_type"] = p.ExceptionType;
        if (p.ExceptionMessage is not null) meta["exception_message"] = p.ExceptionMessage;
        if (p.Code is not null) meta["code"] = p.Code;
        if (p.Repeat > 1)
        {
            meta["repeat"] = p.Repeat;
            meta["last_ts"] = ProblemRing.Iso(p.LastTs);
            if (p.LastMsg is not null) meta["last_msg"] = p.LastMsg;
        }
        return meta;
    }

    /// <summary>§9.2 ui_state: screen/network plus declared fields, within 2 KiB.</summary>
    private Dictionary<string, object?> BuildUiState(bool freeze)
    {
        Func<IReadOnlyDictionary<string, object>>? p;
        IUiThreadInvoker? t;
        lock (this.gate) { p = this.provider; t = this.invoker; }

        IReadOnlyDictionary<string, object>? raw = null;
        string? stateError = null;
        // Without a registered provider and invoker the state error is "unset" and no declared
        // fields are sent.
        if (p is null || t is null)
            stateError = "unset";
        else if (freeze)
            stateError = "timeout";
        else
            (raw, stateError) = this.RunProvider(p, t);

        var provided = raw is null ? new List<KeyValuePair<string, object?>>() : this.ValidateProvided(raw);
        var lookup = provided.ToDictionary(kv => kv.Key, kv => kv.Value, StringComparer.Ordinal);

        string currentScreen, net;
        lock (this.gate) { currentScreen = this.screen; net = this.network; }
        var access = "unknown";
        try
        {
            Func<string>? src;
            lock (this.gate) src = this.accessStateSource;
            var accessValue = src?.Invoke();
            access = this.TokenFor("access_state", accessValue ?? "unknown");
        }
        catch { /* access source unavailable: report unknown */ }

        var generic = GenericOrder.Where(lookup.ContainsKey).ToList();
        // App keys keep the provider's order and follow the library's generic keys in the output.
        var appKeys = provided.Select(kv => kv.Key).Where(k => Array.IndexOf(GenericOrder, k) < 0).ToList();
        var truncated = false;

        Dictionary<string, object?> Build()
        {
            var d = new Dictionary<string, object?>(StringComparer.Ordinal) { ["screen"] = currentScreen };
            foreach (var k in generic) d[k] = lookup[k];
            d["network"] = net;
            d["access_state"] = access;
            d["uptime_s"] = (long)this.clock.GetElapsedTime(this.startedTicks).TotalSeconds;
            foreach (var k in appKeys) d[k] = lookup[k];
            if (stateError is not null) d["state_error"] = stateError;
            if (truncated) d["truncated"] = true;
            return d;
        }

        // Compaction stages, stopping as soon as the block fits the budget
        // (instrumentation must not dominate the inquiry's friction).
        var budget = this.UiStateBudget;
        var result = Build();
        if (JsonBytes(result) <= budget) return result;
        // Once any compaction runs, the result carries truncated=true, even if the first stage
        // alone makes it fit.
        truncated = true;
        generic.Remove("open_windows");
        if (JsonBytes(result = Build()) <= budget) return result;
        // App keys are removed from the last one backwards, rechecking the size after each
        // removal.
        for (var i = appKeys.Count - 1; i >= 0; i--)
        {
            appKeys.RemoveAt(i);
            if (JsonBytes(result = Build()) <= budget) return result;
        }
        if (lookup.TryGetValue("modes", out var modes) && modes is string[] ms && ms.Length > 4)
        {
            // Modes are cut to their first 4 entries before any generic key is removed.
            lookup["modes"] = ms.Take(4).ToArray();
            if (JsonBytes(result = Build()) <= budget) return result;
        }
        // Detail arrays last: filtered detail is lost only after every counter has gone.
        foreach (var (name, allowed) in new (string Name, string[] Allowed)[]
        {
            ("hotkeys", new[] { "registered", "via_desktop", "disabled" }),
            ("permissions", new[] { "granted" }),
        })
        {
            if (lookup.TryGetValue(name, out var value) && value is string[] arr)
                lookup[name] = arr.Where(t => !allowed.Any(s => t.EndsWith(":" + s, StringComparison.Ordinal))).ToArray();
        }
        if (JsonBytes(result = Build()) <= budget) return result;
        // Generic keys go last, in reverse serialization order; if even screen, network and the
        // library keys exceed the budget, the block is returned over budget.
        while (generic.Count > 0)
        {
            generic.RemoveAt(generic.Count - 1);
            if (JsonBytes(result = Build()) <= budget) return result;
        }
        return result;
    }

    /// <summary>ui_state() with a watchdog: declared synchronously on the main thread; never
    /// returns data that arrived later. "Timed out" means 500 ms without the callback having
    /// returned - callers then send stateError "timeout" and no fields.</summary>
    private (IReadOnlyDictionary<string, object>?, string?) RunProvider(
        Func<IReadOnlyDictionary<string, object>> p, IUiThreadInvoker uiThread)
    {
        bool onMain;
        // When the caller is already on the UI thread, the provider runs inline, because posting
        // and then waiting would block that same thread until the timeout.
        try { onMain = uiThread.CheckAccess(); } catch { onMain = false; }
        if (onMain)
        {
            try { return (p(), null); } catch { return (null, "exception"); }   // triggering thread IS the main thread
        }
        var box = new ProviderCall();
        bool posted;
        try
        {
            posted = uiThread.Post(() =>
            {
                try { box.Result = p(); }
                catch { box.Failed = true; }
                finally { box.Done.Set(); }
            });
        }
        catch { posted = false; }
        // A post that fails or a callback slower than 500 ms both report "timeout"; a result that
        // lands after the wait is never read, because the box is abandoned once Wait returns
        // false.
        if (!posted || !box.Done.Wait(ProviderTimeout)) return (null, "timeout");
        return box.Failed ? (null, "exception") : (box.Result, null);
    }

    private sealed class ProviderCall
    {
        public volatile IReadOnlyDictionary<string, object>? Result;
        public volatile bool Failed;
        public readonly ManualResetEventSlim Done = new();
    }

    /// <summary>Per-value JSON validation (§9.2.1): wrong type/vocabulary → dropped; the token
    /// arrays filter per element.</summary>
    private List<KeyValuePair<string, object?>> ValidateProvided(IReadOnlyDictionary<string, object> raw)
    {
        var result = new List<KeyValuePair<string, object?>>();
        // iterate the dictionary's own (deterministic App-SDK) order
        foreach (var (key, value) in raw)
        {
            if (key is null || value is null) continue;
            // Reserved keys are dropped silently rather than overwriting library-owned state.
            if (LibraryKeys.Contains(key)) continue;            // reserved: libraries own them
            if (!BreadcrumbFilter.IsKey(key)) continue;
            if (BreadcrumbFilter.IsDeniedKey(key)) continue;    // broad identifier-bearing fields
            object? coerced;
            switch (key)
            {
                case "hotkeys":
                    coerced = TokenArray(value, this.HotkeyToken);
                    break;
                case "permissions":
                    coerced = TokenArray(value, PermissionToken);
                    break;
                case "sync_last_error":
                    // Error codes only - never arbitrary text (may carry paths, URLs,
                    // account names or tokens).
                    coerced = value is string code
                        ? (CodePattern.IsMatch(code) ? code : "other")
                        : null;
                    break;
                default:
                    if (Array.IndexOf(GenericArrayKeys, key) >= 0)
                        coerced = TokenArray(value, t => this.TokenFor(key, t));
                    else if (Array.IndexOf(GenericTokenKeys, key) >= 0)
                        coerced = value is string s ? this.TokenFor(key, s) : null;
                    else
                        coerced = this.Scalar(key, value);
                    break;
            }
            if (coerced is not null) result.Add(new KeyValuePair<string, object?>(key, coerced));
        }
        return result;
    }

    /// <summary>Scalars allowed only for adapter/library-provided tokens and rounded numbers
    /// (§9.2.1 scalar rule): strings pass through vocabulary → other; bools stay; ints pass;
    /// integralized doubles are cast to long. An enumerable reaching a scalar key is a token
    /// list whose container type was lost on the way through (a Dictionary values view, say):
    /// accepting it once let an IP address straight into ui_state. Undeclared or
    /// sensitive-category keys are dropped (I15). Weight and length ints are identifiers or
    /// absolute byte sizes (I16) whatever the key - nothing they hold is reducible to a
    /// digit count.</summary>
    private object? Scalar(string key, object value)
    {
        switch (value)
        {
            case bool b:
                return b;
            case string s:
                // String and list values are accepted only for keys the vocabulary declares;
                // undeclared keys are dropped rather than reported as "other".
                if (!this.vocabulary.ContainsKey(key)) return null;
                return this.TokenFor(key, s);
            // A string sequence at a scalar key is filtered per element like a token list, never
            // passed through raw.
            case IEnumerable<string> list:
                if (!this.vocabulary.ContainsKey(key)) return null;
                return TokenArray(list, t => this.TokenFor(key, t));
            case int:
            case long:
            case short:
            case byte:
            case sbyte:
            case ushort:
            case uint:
                // ulong, decimal and float are not listed here, so they fall to the default branch
                // and are dropped.
                return BreadcrumbFilter.IsDeniedNumberKey(key) ? null : Convert.ToInt64(value, CultureInfo.InvariantCulture);
            case double d:
                // Only whole doubles under 1e15 in magnitude pass: 3.0 becomes 3, while 3.5, NaN
                // and infinity are dropped.
                if (double.IsFinite(d) && d == Math.Truncate(d) && Math.Abs(d) < 1e15)
                    return BreadcrumbFilter.IsDeniedNumberKey(key) ? null : (long)d;
                return null;
            default:
                return null;
        }
    }

    private static string[]? TokenArray(object? value, Func<string, string> check)
    {
        IEnumerable<string>? source = value switch
        {
            IEnumerable<string> a => a,
            _ => null,
        };
        if (source is null) return null;
        // Null elements are skipped and at most 8 entries are kept; entries that fail the check
        // become "other" rather than being removed.
        return source.Where(t => t is not null).Take(8).Select(check).ToArray();
    }

    /// <summary>Hotkey token shape: action_token:binding:state.</summary>
    private string HotkeyToken(string token)
    {
        var parts = token.Split(':');
        if (parts.Length != 3) return "other";
        var action = this.TokenFor("action", parts[0]);
        var binding = IsBinding(parts[1]) ? parts[1] : "other";
        var state = HotkeyStates.Contains(parts[2]) ? parts[2] : "other";
        var joined = $"{action}:{binding}:{state}";
        // The reassembled token is checked once more, so a combination of valid parts that breaks
        // the token grammar still becomes "other".
        return DiagnosticsVocabulary.IsToken(joined) ? joined : "other";
    }

    // reserved grammar NAME, or at most 5 '+' segments + at most one '_' (D4)
    private static bool IsBinding(string binding)
    {
        // "double_" and "hold_" are stripped once, so "double_ctrl+k" is checked as "ctrl+k".
        var body = binding.StartsWith("double_", StringComparison.Ordinal) ? binding[7..]
            : binding.StartsWith("hold_", StringComparison.Ordinal) ? binding[5..]
            : binding;
        var segs = body.Split('+');
        if (segs.Length < 1 || segs.Length > 5) return false;
        foreach (var seg in segs)
        {
            var key = seg.StartsWith("right_", StringComparison.Ordinal) ? seg[6..] : seg;
            if (HotkeyModifiers.Contains(key)) continue;
            // Only modifiers take "right_": "right_shift" is valid, while "right_a" rejects the
            // whole binding.
            if (seg.StartsWith("right_", StringComparison.Ordinal)) return false;   // right_ prefix valid for modifiers only
            if (seg.Length == 1 && (char.IsAsciiLetterLower(seg[0]) || char.IsAsciiDigit(seg[0]))) continue;
            // Function keys f1 to f24 are accepted; "f0", "f25" and "f+1" are not.
            if (seg.Length is 2 or 3 && seg[0] == 'f' && int.TryParse(seg.AsSpan(1), NumberStyles.None, CultureInfo.InvariantCulture, out var n) && n is >= 1 and <= 24) continue;
            if (!HotkeyKeys.Contains(seg)) return false;
        }
        return true;
    }

    private static string PermissionToken(string token)
    {
        var parts = token.Split(':');
        return parts.Length == 2 && PermissionNames.Contains(parts[0]) && PermissionStates.Contains(parts[1])
            ? token : "other";
    }

    // ---- environment ----------------------------------------------------------

    private Dictionary<string, object?> BuildEnvironment()
    {
        var env = new Dictionary<string, object?>(StringComparer.Ordinal);
        try
        {
            if (OperatingSystem.IsLinux())
            {
                var type = Environment.GetEnvironmentVariable("XDG_SESSION_TYPE")?.Trim().ToLowerInvariant();
                env["session_type"] = (type is "x11" or "wayland" or "tty") ? type : "other";
                // Only the first entry of a colon list counts, with any "x-" prefix removed:
                // "X-Cinnamon:GNOME" becomes "cinnamon".
                var desk = Environment.GetEnvironmentVariable("XDG_CURRENT_DESKTOP")?.Split(':')[0].Trim().ToLowerInvariant();
                if (desk is not null && desk.StartsWith("x-", StringComparison.Ordinal)) desk = desk[2..];
                if (!string.IsNullOrEmpty(desk))
                    env["desktop"] = Array.IndexOf(Desktops, desk) >= 0 ? desk : "other";
            }
            // Single source: the runtime's own Environment.Version.
            var v = Environment.Version;
            // This is the default toolkit value; a valid toolkit token from the display facts
            // replaces it.
            env["toolkit"] = $"dotnet:{v.Major}.{v.Minor}.{v.Build}";
            Func<IReadOnlyDictionary<string, object>>? display;
            lock (this.gate) display = this.displayEnvironment;
            if (display is not null)
            {
                IReadOnlyDictionary<string, object>? facts = null;
                try { facts = display(); } catch { }
                if (facts is not null)
                {
                    // This display core contributes toolkit identity only. Display
                    // topology and pixel geometry are not diagnostic facts.
                    if (facts.TryGetValue("toolkit", out var toolkit) && toolkit is string toolkitToken
                        && DiagnosticsVocabulary.IsToken(toolkitToken))
                        env["toolkit"] = toolkitToken;
                }
            }
            env["tz_offset_min"] = (int)Math.Round(TimeZoneInfo.Local.GetUtcOffset(this.clock.GetUtcNow().UtcDateTime).TotalMinutes);
        }
        catch { }
        // Keys are removed in insertion order until the block fits 256 bytes, so session facts go
        // first and the timezone offset is the last to go.
        while (JsonBytes(env) > EnvBudgetBytes && env.Count > 0)
            env.Remove(env.First().Key);
        return env;
    }

    // ---- network monitor ------------------------------------------------------

    private void StartNetworkObserver()
    {
        // The initial probe runs off-thread with record=false, so launch gets a baseline state
        // without a network breadcrumb; later changes are recorded.
        ThreadPool.QueueUserWorkItem(_ =>
        {
            try { this.SetNetwork(NetworkInterface.GetIsNetworkAvailable() ? "online" : "offline", record: false); }
            catch { }
        });
        try
        {
            NetworkChange.NetworkAvailabilityChanged += (_, e) =>
                this.SetNetwork(e.IsAvailable ? "online" : "offline", record: true);
        }
        catch { }
    }

    internal void SetNetwork(string state, bool record)
    {
        lock (this.gate)
        {
            // Repeated identical states are ignored, so duplicate availability events leave no
            // extra breadcrumbs.
            if (this.network == state) return;
            this.network = state;
        }
        if (record) this.Record("sys", "network", new KeyValuePair<string, object?>[] { new("state", state) });
    }

    private static int JsonBytes(object value) => JsonSerializer.SerializeToUtf8Bytes(value).Length;
}

/*
 * Runs a tray-resident WPF app that tags other windows and routes users between the app and an
 * ownership wall based on entitlement. Startup first consumes update-smoke and pending-update
 * launches, then diagnostic window switches, then enforces a single instance with a named mutex,
 * while a named pipe carries a second launch's arguments to the first. The first instance starts
 * update checks, the account observer, error reporting and entitlement refresh, then either enters
 * the app (tray icon, global hotkey, optional demo) or shows the wall until unlocked. Entitlement
 * events are marshalled onto the UI thread to rebuild the tray menu and close the wall, and OnExit
 * tears all of this down.
 */
using System;
using System.IO;
using System.Linq;
using System.Diagnostics;
using System.Drawing;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Runtime.InteropServices;
using System.Windows.Interop;
using System.Windows.Controls;
using System.Windows.Threading;
using System.Windows.Media;
using WinForms = System.Windows.Forms;
using BravelyAccount;
using BravelyAccount.Diagnostics;
using BravelyAccount.Wpf;
using NuGet.Versioning;
using TerminalTags.Services;

namespace TerminalTags
{
    public partial class App : Application
    {
        /// <summary>
        /// Stays null until EnterApp calls SetupTrayIcon, so several methods use a null check here
        /// to mean the app has not been entered yet.
        /// </summary>
        private WinForms.NotifyIcon _trayIcon;
        /// <summary>
        /// Replaced rather than reused on every RegisterHotkey call; the previous instance is
        /// disposed first.
        /// </summary>
        private HotkeyManager _hotkeyManager;
        private Mutex _singleInstanceMutex;
        /// <summary>
        /// True only when this process created the mutex, so OnExit calls ReleaseMutex only then;
        /// releasing a mutex the thread does not own throws.
        /// </summary>
        private bool _ownsSingleInstanceMutex;
        private IUpdateProvider _updateProvider;
        private BravelyAccountObserver _bravelyAccountObserver;
        internal BravelyAccountObserver BravelyAccountObserver => _bravelyAccountObserver;
        internal IPaywallProvider PaywallProvider => PaywallProviderRegistry.Current;
        /// <summary>
        /// Makes EnterApp run once, so the tray icon, hotkey and TagTextChanged subscription are
        /// not duplicated when the wall closes after the app was already entered.
        /// </summary>
        private bool _appEntered;
        /// <summary>
        /// Non-null only while the wall window is open; its Closed handler resets it, and
        /// OnEntitlementChanged closes it through this reference.
        /// </summary>
        private Window _ownershipWall;

        // Single-instance IPC: a second instance forwards its launch args over
        // this named pipe to the running instance and exits.
        private const string SingleInstancePipeName = "TerminalTagsSingleInstance";

        /// <summary>
        /// The Local\ prefix scopes the mutex to the current logon session, so only instances in
        /// the same session count as duplicates.
        /// </summary>
        private const string SingleInstanceMutexName = "Local\\TerminalTagsSingleInstanceMutex";
        private TagDemoWindow _tagDemoWindow;
        private readonly TagManager _tagManager = TagManager.Instance;

        /// <summary>
        /// Exception reporters are wired before anything else so failures during update handling
        /// are logged; update handling can end startup before base.OnStartup runs.
        /// </summary>
        protected override void OnStartup(StartupEventArgs e)
        {
            WireUnhandledExceptionReporters();
            UpdateProviderRegistry.HandleStartup();

            // A true result means the launch was consumed by update handling, so no window, tray
            // icon, mutex or pipe listener is created for it.
            if (TryHandleUpdateStartup(e.Args))
            {
                return;
            }

            base.OnStartup(e);

            Log.Info("lifecycle", "App started");

            // These diagnostic switches open one window before the mutex is taken, so they can run
            // beside a live instance; closing that window shuts the process down.
            if (e.Args.Contains("--show-activation"))
            {
                var onboarding = new LoginFirstOnboardingWindow();
                onboarding.Closed += (_, _) => Shutdown();
                onboarding.Show();
                return;
            }

            if (e.Args.Contains("--show-onboarding"))
            {
                var onboarding = new LoginFirstOnboardingWindow();
                onboarding.Closed += (_, _) => Shutdown();
                onboarding.Show();
                return;
            }

            if (e.Args.Contains("--show-settings"))
            {
                var settings = new SettingsWindow();
                settings.Closed += (_, _) => Shutdown();
                settings.Show();
                return;
            }

            if (e.Args.Contains("--show-demo") || e.Args.Contains("--show-demo-success"))
            {
                var demo = new TagDemoWindow();
                if (e.Args.Contains("--show-demo-success"))
                {
                    // Opens the demo directly in its success state instead of at the start.
                    demo.ShowSuccessState();
                }

                demo.Closed += (_, _) => Shutdown();
                demo.Show();
                return;
            }

            // With initiallyOwned true, ownership is granted only if this call created the mutex,
            // which createdNew reports.
            _singleInstanceMutex = new Mutex(true, SingleInstanceMutexName, out bool firstInstance);
            _ownsSingleInstanceMutex = firstInstance;

            // A later instance only forwards its arguments and exits; it never starts the pipe
            // listener or any services.
            if (!firstInstance)
            {
                TryForwardArgsToRunningInstance(e.Args);
                Shutdown();
                return;
            }
            // Started only after the mutex confirms this is the first instance, so a single
            // process serves the pipe name.
            StartSingleInstancePipeListener();

            if (_updateProvider == null)
            {
                _updateProvider = UpdateProviderRegistry.Create();
            }
            // Fire-and-forget; periodic checks start right away without waiting for this first
            // check.
            _ = _updateProvider.CheckAndApplyAsync();
            _updateProvider.StartPeriodicChecks();

            // Blocks the UI thread for up to eight seconds and must finish before
            // FireAppFirstOpenedOnce, which reads the observer field.
            InitializeBravelyAccountObserverBlocking();
            // Runs off the UI thread; any failure is logged inside and does not affect startup.
            _ = Task.Run(InitErrorFirehoseAsync);
            // Dispatcher.Invoke runs the handler synchronously on the UI thread because the event
            // can be raised from the background refresh.
            ActivationService.Instance.EntitlementChanged += () => Dispatcher.Invoke(OnEntitlementChanged);
            ActivationService.Instance.StartBackgroundRefresh();

            // Pump provider-driven session + entitlement events onto the UI thread.
            PaywallProvider.Changed += () => Dispatcher.Invoke(OnEntitlementChanged);
            _ = PaywallProvider.SyncIdentityWithBrokerAsync();

            FireAppFirstOpenedOnce();
            AnalyticsService.Instance.TrackAppLaunched();
            UpdateProviderRegistry.TrackInstalledUpdateIfNeeded();

            // NativeApp enters the app and handles deep links now; every other route shows the
            // wall, which keeps the launch arguments and replays them once the user is unlocked.
            switch (BravelyLaunchRouter.Route(ActivationService.Instance.IsSignedIn, ActivationService.Instance.IsUnlocked))
            {
                case LaunchRoute.NativeApp:
                    EnterApp();
                    HandleDeepLinkArgs(e.Args);
                    break;
                default:
                    ShowOwnershipWall(e.Args);
                    break;
            }
        }

        // Three hooks cover the UI thread, thread-pool background work, and
        // the unobserved-task scheduler event. Each one logs the exception.
        private void WireUnhandledExceptionReporters()
        {
            // These handlers only log: none marks the exception handled or observed, so the
            // default runtime behaviour for each case still follows.
            AppDomain.CurrentDomain.UnhandledException += (s, args) =>
            {
                try
                {
                    var ex = args.ExceptionObject as Exception;
                    Log.Error("crash", $"AppDomain.UnhandledException (terminating={args.IsTerminating})", ex);
                }
                catch { /* must not throw from the last-chance handler */ }
            };

            DispatcherUnhandledException += (s, args) =>
            {
                try
                {
                    Log.Error("crash", "Dispatcher.UnhandledException", args.Exception);
                }
                catch { /* must not throw from the last-chance handler */ }
            };

            TaskScheduler.UnobservedTaskException += (s, args) =>
            {
                try
                {
                    Log.Error("crash", "TaskScheduler.UnobservedTaskException", args.Exception);
                }
                catch { /* must not throw from the last-chance handler */ }
            };
        }

        /// <summary>
        /// Initializes the shared error client, resolves the consent region, then installs the Log
        /// bridge; an exception in initialization skips the bridge, so Log calls are not copied
        /// into the diagnostic buffer.
        /// </summary>
        private async Task InitErrorFirehoseAsync()
        {
            try
            {
                var storage = BravelyStorageFactory.CreateDefault("terminaltags");
                // A null device id is passed as an empty string rather than null.
                var deviceId = ActivationService.Instance.DeviceId ?? string.Empty;
                var appVersion = AppVersionString();
                var osVersion = Environment.OSVersion.VersionString;

                await ErrorFirehoseClient.InitializeSharedAsync(
                    storage,
                    deviceId,
                    "terminaltags",
                    "windows",
                    appVersion,
                    osVersion);

                // Region resolution for the EU-gate.
                try
                {
                    // Caps the region probe at six seconds so a slow network falls into the
                    // fallback below.
                    using var probeCts = new CancellationTokenSource(TimeSpan.FromSeconds(6));
                    var geo = await new GeoProbeClient().ProbeAsync(probeCts.Token);
                    await ErrorFirehoseClient.Shared.Consent.ResolveRegionAsync(geo);
                }
                catch (Exception geoEx)
                {
                    // The fallback resolves consent with an empty result flagged false so a region
                    // is still set; any exception from it is swallowed.
                    try { await ErrorFirehoseClient.Shared.Consent.ResolveRegionAsync(new GeoResult(string.Empty, false)); }
                    catch { /* non-fatal */ }
                    // Non-fatal — we default to non-EU if the probe fails.
                    Log.Warn("app", "Error firehose geo probe failed (non-fatal; defaulting to non-EU)", geoEx);
                }

                // Bridge Log warn/error calls into the diagnostic log buffer.
                Log.FirehoseBridge = (level, cat, msg, ex) =>
                {
                    // Any level other than "warn" is written as an error, so an unexpected level
                    // string is treated as an error.
                    try
                    {
                        var buf = DiagnosticLogBuffer.Shared;
                        if (level == "warn") buf.Warn(cat, msg, ex);
                        else buf.Error(cat, msg, ex);
                    }
                    catch { /* never throw from the bridge */ }
                };
            }
            catch (Exception ex)
            {
                // Non-fatal.
                Log.Warn("app", "ErrorFirehoseClient init failed (non-fatal)", ex);
            }
        }

        /// <summary>
        /// Waits synchronously on async creation with an eight-second limit; on timeout or failure
        /// the field stays null, and FireAppFirstOpenedOnce and OnExit both check for null.
        /// </summary>
        private void InitializeBravelyAccountObserverBlocking()
        {
            if (_bravelyAccountObserver != null) return;
            try
            {
                using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(8));
                _bravelyAccountObserver = BravelyAccountObserver.CreateAsync(
                    ActivationService.Instance.DeviceId,
                    cts.Token).GetAwaiter().GetResult();
            }
            catch (Exception ex)
            {
                Log.Error("auth", "BravelyAccountObserver init failed; running in degraded license state", ex);
            }
        }

        /// <summary>
        /// Reads the local flag before writing it, asks the broker to mark the first open, then
        /// sets the flag. Example: first run, broker returns true, flag false, event fires; next
        /// run, flag true, no event. If the observer is null the broker result stays false, the
        /// flag is still set, and the event never fires for that profile.
        /// </summary>
        private void FireAppFirstOpenedOnce()
        {
            try
            {
                var mgr = TagManager.Instance;
                var existingFlag = mgr.PayFirstAppFirstOpened;
                bool brokerJustMinted = false;

                if (_bravelyAccountObserver != null)
                {
                    try
                    {
                        // Synchronous wait on the UI thread; any exception leaves brokerJustMinted
                        // false.
                        brokerJustMinted = _bravelyAccountObserver.TryMarkFirstOpenAsync().GetAwaiter().GetResult();
                    }
                    catch
                    {
                        // Non-fatal, local flag remains source of truth for UI gating.
                    }
                }

                if (!existingFlag)
                {
                    mgr.PayFirstAppFirstOpened = true;
                    mgr.SavePalette();
                }

                // Fire the analytics event only when both the broker and the local flag
                // report this as the first open.
                if (brokerJustMinted && !existingFlag)
                {
                    AnalyticsService.Instance.Capture("app_first_opened");
                }
            }
            catch
            {
                // Non-fatal: no telemetry if we cannot read/write prefs.
            }
        }

        private void EnterApp()
        {
            if (_appEntered) return;
            _appEntered = true;

            // The tray icon is created before the hotkey because RegisterHotkey shows its conflict
            // balloon only when the tray icon exists.
            SetupTrayIcon();
            RegisterHotkey();

            // A new install (no completed demo, no tags) gets the tag-creation demo;
            // its Closed handler shows the tray notice, so return early here.
            if (!_tagManager.HasCompletedTagDemo && _tagManager.Tags.Count == 0)
            {
                ShowTagDemo();
                return;
            }

            MaybeShowFirstLaunchTrayNotice();
        }

        /// <summary>
        /// Only one demo window exists at a time; a repeat call brings the open one to the front.
        /// </summary>
        private void ShowTagDemo()
        {
            if (_tagDemoWindow != null)
            {
                _tagDemoWindow.Activate();
                return;
            }

            _tagDemoWindow = new TagDemoWindow();
            _tagDemoWindow.Closed += (_, _) =>
            {
                // The field is cleared before the notice so a later ShowTagDemo creates a fresh
                // window.
                _tagDemoWindow = null;
                MaybeShowFirstLaunchTrayNotice();
            };
            _tagDemoWindow.Show();
        }

        private void MaybeShowFirstLaunchTrayNotice()
        {
            if (_trayIcon == null) return;
            if (_tagManager.HasShownTrayNotice) return;
            // A null manager passes this check because null == false is false; only a manager that
            // failed to register skips the notice, leaving it for a later call.
            if (_hotkeyManager?.IsRegistered == false) return;

            // The flag is saved before the balloon is shown, so the notice appears once per saved
            // profile even if showing it fails.
            _tagManager.HasShownTrayNotice = true;
            _tagManager.SavePalette();

            _trayIcon.ShowBalloonTip(
                6000,
                "Terminal Tags is running in your tray",
                "Terminal Tags keeps running in the system tray. Click the tray icon any time to tag a window or open Settings.",
                WinForms.ToolTipIcon.Info);
        }

        /// <summary>
        /// A call while the wall is open only activates it, and the Closed handler replays the
        /// arguments captured by the first call.
        /// </summary>
        internal void ShowOwnershipWall(string[] deferredArgs = null)
        {
            if (_ownershipWall != null)
            {
                _ownershipWall.Activate();
                return;
            }

            _ownershipWall = new LoginFirstOnboardingWindow();
            _ownershipWall.Closed += (_, _) =>
            {
                _ownershipWall = null;
                // Unlocked: enter the app (a no-op if already entered), rebuild the menu so it
                // shows the new status, and replay deferred deep links. Locked and never entered:
                // quit. Locked after entering: the app stays in the tray.
                if (ActivationService.Instance.IsUnlocked)
                {
                    EnterApp();
                    if (_trayIcon != null)
                    {
                        RebuildContextMenu();
                    }

                    // Replay launch args that arrived while the wall was showing.
                    if (deferredArgs != null)
                    {
                        HandleDeepLinkArgs(deferredArgs);
                    }
                }
                else if (!_appEntered)
                {
                    Shutdown();
                }
            };
            _ownershipWall.Show();
        }

        /// <summary>
        /// Called on the UI thread through Dispatcher.Invoke; closing the wall here fires its
        /// Closed handler, which enters the app.
        /// </summary>
        private void OnEntitlementChanged()
        {
            if (_trayIcon != null)
            {
                RebuildContextMenu();
            }

            if (ActivationService.Instance.IsUnlocked && _ownershipWall != null)
            {
                _ownershipWall.Close();
            }
        }

        public void RunInteractiveUpdateCheck()
        {
            // Creates and caches a provider if startup did not; the interactive check itself is
            // fire-and-forget.
            IUpdateProvider provider = _updateProvider ?? UpdateProviderRegistry.Create();
            if (_updateProvider == null)
            {
                _updateProvider = provider;
            }
            _ = provider.CheckInteractiveAsync();
        }

        public IUpdateProvider RebuildUpdateProvider()
        {
            // Periodic checks on the old provider stop before it is replaced, so two schedules
            // never run together.
            _updateProvider?.StopPeriodicChecks();
            _updateProvider = UpdateProviderRegistry.Create();
            _updateProvider.StartPeriodicChecks();
            return _updateProvider;
        }

        /// <summary>
        /// Handles three cases in order: a smoke-complete argument writes "completed", a smoke
        /// argument runs the smoke flow, and a normal launch tries to apply a staged update and
        /// restart with no arguments. A true result ends startup.
        /// </summary>
        private bool TryHandleUpdateStartup(string[] args)
        {
            string completePathArgValue = GetArgumentValue(args, "--update-smoke-complete=");
            if (!string.IsNullOrWhiteSpace(completePathArgValue))
            {
                WriteUpdateSmokeResult(completePathArgValue, "completed");
                return true;
            }

            string smokePathArgValue = GetArgumentValue(args, "--update-smoke=");
            if (!string.IsNullOrWhiteSpace(smokePathArgValue))
            {
                return HandleUpdateSmokeStartup(smokePathArgValue);
            }

            _updateProvider = UpdateProviderRegistry.Create();
            return _updateProvider.TryApplyPendingUpdateAndRestart(Array.Empty<string>());
        }

        /// <summary>
        /// Always returns true, writing one of "applying", "staged", "no_update" or "failed" to the
        /// result file.
        /// </summary>
        private bool HandleUpdateSmokeStartup(string resultPath)
        {
            _updateProvider = UpdateProviderRegistry.Create();

            try
            {
                string alreadyPending = _updateProvider.PendingRestartVersion;
                if (!string.IsNullOrWhiteSpace(alreadyPending))
                {
                    // An update is already staged: record that, then apply it and restart
                    // with an argument that writes the "completed" result.
                    WriteUpdateSmokeResult(resultPath, "applying", pendingVersion: alreadyPending);
                    // The restart carries the result path in the complete argument, so the
                    // relaunched process takes the first branch of TryHandleUpdateStartup and
                    // writes "completed".
                    _updateProvider.TryApplyPendingUpdateAndRestart(new[] { "--update-smoke-complete=" + resultPath });
                    return true;
                }

                // Blocks until the check and staging finish; an empty result means nothing was
                // staged.
                string stagedVersion = _updateProvider.CheckAndStageAsync().GetAwaiter().GetResult();
                string status = string.IsNullOrWhiteSpace(stagedVersion) ? "no_update" : "staged";
                WriteUpdateSmokeResult(resultPath, status, stagedVersion, _updateProvider.PendingRestartVersion);
            }
            catch (Exception ex)
            {
                // The full exception chain goes into the smoke result file.
                WriteUpdateSmokeResult(resultPath, "failed", error: ex.ToString(), pendingVersion: _updateProvider.PendingRestartVersion);
            }

            return true;
        }

        /// <summary>
        /// Returns the text after the first argument matching the prefix, ignoring case, or null if
        /// none does; "--update-smoke=" alone yields an empty string, which callers treat as absent
        /// through IsNullOrWhiteSpace.
        /// </summary>
        private static string GetArgumentValue(string[] args, string prefix)
        {
            foreach (string arg in args)
            {
                if (arg.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                {
                    return arg.Substring(prefix.Length);
                }
            }

            return null;
        }

        private static void WriteUpdateSmokeResult(string path, string status, string stagedVersion = null, string pendingVersion = null, string error = null)
        {
            try
            {
                // A bare file name has no directory part, so nothing is created and the file is
                // written relative to the current directory.
                string directory = Path.GetDirectoryName(path);
                if (!string.IsNullOrWhiteSpace(directory))
                {
                    Directory.CreateDirectory(directory);
                }

                var payload = new
                {
                    status,
                    currentVersion = UpdateProviderRegistry.CurrentVersionString(),
                    stagedVersion,
                    pendingVersion,
                    error,
                    recordedAt = DateTimeOffset.UtcNow
                };
                // Property names come from the anonymous type as written, indented; any IO or
                // serialization failure is swallowed.
                File.WriteAllText(path, JsonSerializer.Serialize(payload, new JsonSerializerOptions { WriteIndented = true }));
            }
            catch
            {
                // The harness polls for the file; persistence failure should not mask test results.
            }
        }

        public void RegisterHotkey()
        {
            // Disposing first lets repeated calls, such as ReregisterHotkey after a settings
            // change, replace the binding instead of adding a second one.
            _hotkeyManager?.Dispose();
            _hotkeyManager = new HotkeyManager();
            // The callback is marshalled onto the UI thread because StartTagging opens windows and
            // rebuilds the menu.
            _hotkeyManager.OnHotkeyPressed = () => Dispatcher.Invoke(() => StartTagging());
            var (modifiers, key) = HotkeyManager.ParseHotkey(_tagManager.HotkeyString);
            _hotkeyManager.Register(modifiers, key);

            if (!_hotkeyManager.IsRegistered && _trayIcon != null)
            {
                AnalyticsService.Instance.TrackHotkeyConflictAlertShown();
                // Unsubscribing before subscribing keeps one handler attached, so repeated
                // conflicts open Settings once per click.
                _trayIcon.BalloonTipClicked -= OnHotkeyConflictBalloonClicked;
                _trayIcon.BalloonTipClicked += OnHotkeyConflictBalloonClicked;
                _trayIcon.ShowBalloonTip(
                    5000,
                    "Terminal Tags hotkey unavailable",
                    "Your hotkey (" + _tagManager.HotkeyString + ") is taken. Click Settings to pick another.",
                    WinForms.ToolTipIcon.Warning);
            }
        }

        /// <summary>
        /// Reports false when no manager has been created yet.
        /// </summary>
        public bool IsHotkeyRegistered => _hotkeyManager?.IsRegistered ?? false;

        private void OnHotkeyConflictBalloonClicked(object sender, EventArgs e)
        {
            AnalyticsService.Instance.TrackHotkeyConflictOpenSettings();
            SettingsWindow.ShowInstance(true);
        }

        public void ReregisterHotkey()
        {
            RegisterHotkey();
        }

        /// <summary>
        /// Called only through EnterApp, which runs once; a second call would add another
        /// TagTextChanged subscription and a second tray icon.
        /// </summary>
        private void SetupTrayIcon()
        {
            _trayIcon = new WinForms.NotifyIcon
            {
                Text = "Terminal Tags",
                Visible = true
            };

            // Create a simple icon programmatically
            using (var bmp = new System.Drawing.Bitmap(32, 32))
            using (var g = System.Drawing.Graphics.FromImage(bmp))
            {
                // Draws a 32x32 icon at runtime: a dark background, an orange chevron, and blue
                // and green bars beside it.
                g.Clear(System.Drawing.Color.FromArgb(30, 30, 35));
                using (var pen = new System.Drawing.Pen(System.Drawing.Color.FromArgb(217, 119, 6), 3))
                {
                    g.DrawLine(pen, 6, 8, 16, 16);
                    g.DrawLine(pen, 16, 16, 6, 24);
                    using var bluePen = new System.Drawing.SolidBrush(System.Drawing.Color.FromArgb(59, 155, 230));
                    g.FillRectangle(bluePen, 18, 12, 5, 8);
                    using var greenPen = new System.Drawing.SolidBrush(System.Drawing.Color.FromArgb(76, 201, 100));
                    g.FillRectangle(greenPen, 25, 12, 5, 8);
                }
                _trayIcon.Icon = System.Drawing.Icon.FromHandle(bmp.GetHicon());
            }

            // Tag text edits rebuild the whole menu so labels stay current.
            _tagManager.TagTextChanged += RebuildContextMenu;
            RebuildContextMenu();

            _trayIcon.MouseClick += (s, e) =>
            {
                // Left click starts tagging; right click opens the ContextMenuStrip, which
                // NotifyIcon handles on its own.
                if (e.Button == WinForms.MouseButtons.Left)
                {
                    StartTagging();
                }
            };
        }

        /// <summary>
        /// Builds a new menu on every call and swaps it in: account items, the tag action with its
        /// hotkey, one entry per tag, Settings, sync, updates and links, then Pro status or
        /// activation, the version, and Quit.
        /// </summary>
        private void RebuildContextMenu()
        {
            var menu = new WinForms.ContextMenuStrip();

            // Standard account tray items first, so the account surface stays consistent.
            TTTrayMenu.Apply(menu);

            menu.Items.Add("Tag a Window    " + _tagManager.HotkeyString, null, (s, e) => StartTagging());
            menu.Items.Add(new WinForms.ToolStripSeparator());

            // Tags list
            var tags = _tagManager.Tags;
            if (tags.Count > 0)
            {
                foreach (var tag in tags)
                {
                    var t = tag;
                    // Tags with empty text are listed under their process name.
                    var label = string.IsNullOrEmpty(t.Text) ? t.ProcessName : t.Text;
                    // The tag colour goes through "#RRGGBB" text and back; for R=255, G=128, B=0
                    // the string is "#FF8000", and alpha is dropped.
                    var dotIcon = CreateColorDot(ToWinFormsColor(WindowActivation.ParseColorHex(
                        $"#{t.BackgroundColor.R:X2}{t.BackgroundColor.G:X2}{t.BackgroundColor.B:X2}")));

                    var item = new WinForms.ToolStripMenuItem(label, dotIcon, (s, e) =>
                    {
                        WindowActivation.Focus(t.Hwnd);
                    });
                    item.Enabled = true;
                    menu.Items.Add(item);
                }
                menu.Items.Add(new WinForms.ToolStripSeparator());
                menu.Items.Add("Remove All Tags", null, (s, e) =>
                {
                    _tagManager.RemoveAll();
                    RebuildContextMenu();
                });
                menu.Items.Add(new WinForms.ToolStripSeparator());
            }

            menu.Items.Add("Settings...", null, (s, e) =>
            {
                // The refresh is fire-and-forget; Settings opens without waiting for it.
                _ = PaywallProvider.RefreshBothSourcesAsync();
                SettingsWindow.ShowInstance();
            });
            // Fires the purchase refresh on demand without opening Settings.
            menu.Items.Add("Sync purchases", null, async (s, e) =>
            {
                bool isPro = await PaywallProvider.RefreshBothSourcesAsync();
                if (_trayIcon != null)
                {
                    // Sign-in is read after the refresh finishes. Not signed in shows a warning;
                    // signed in shows info, with the text depending on whether the refresh
                    // returned Pro.
                    bool signedIn = ActivationService.Instance.IsSignedIn;
                    string title, body;
                    if (!signedIn) { title = "Couldn't sync your purchases"; body = "Sign in with your Bravely Account first."; }
                    else if (!isPro) { title = "Pro status refreshed"; body = "Signed in. No active Pro access found."; }
                    else { title = "Pro status refreshed"; body = "Pro access is active on this PC."; }
                    _trayIcon.ShowBalloonTip(3000, title, body,
                        signedIn ? WinForms.ToolTipIcon.Info : WinForms.ToolTipIcon.Warning);
                }
            });
            menu.Items.Add("Check for Updates...", null, (s, e) => RunInteractiveUpdateCheck());
            menu.Items.Add("Help", null, (s, e) => OpenUrl("https://vendor.example/terminaltags"));
            menu.Items.Add("Report an Issue", null, (s, e) => OpenUrl("https://vendor.example/contact?app=terminaltags&platform=windows&topic=bug"));
            menu.Items.Add("Privacy Policy", null, (s, e) => OpenUrl("https://vendor.example/privacy/terminaltags"));
            menu.Items.Add("Terms of Service", null, (s, e) => OpenUrl("https://vendor.example/terms/terminaltags"));
            menu.Items.Add("Send Feedback...", null, (s, e) => OpenUrl("https://vendor.example/contact?app=terminaltags&platform=windows"));
            menu.Items.Add(new WinForms.ToolStripSeparator());

            // The menu shows IsPro, a separate property from the IsUnlocked checks that gate
            // tagging and the wall.
            if (ActivationService.Instance.IsPro)
            {
                var perpetualItem = new WinForms.ToolStripMenuItem("Pro ✓");
                perpetualItem.Enabled = false;
                perpetualItem.Font = new System.Drawing.Font(perpetualItem.Font, System.Drawing.FontStyle.Italic);
                menu.Items.Add(perpetualItem);
            }
            else
            {
                menu.Items.Add("Activate Pro…", null, (s, e) =>
                {
                    AnalyticsService.Instance.TrackUpgradeClicked("tray");
                    ShowOwnershipWall();
                });
            }

            menu.Items.Add(new WinForms.ToolStripSeparator());
            var versionItem = new WinForms.ToolStripMenuItem($"Terminal Tags {AppVersionString()}");
            versionItem.Enabled = false;
            menu.Items.Add(versionItem);
            menu.Items.Add("Quit", null, (s, e) =>
            {
                // The tray icon is disposed before shutdown so it leaves the notification area at
                // once.
                _trayIcon.Dispose();
                Shutdown();
            });

            _trayIcon.ContextMenuStrip = menu;
        }

        private static System.Drawing.Bitmap CreateColorDot(System.Drawing.Color color)
        {
            // Returns a 16x16 bitmap with a 12-pixel circle inset by 2 pixels; the menu item that
            // receives it holds it.
            var bmp = new System.Drawing.Bitmap(16, 16);
            using (var g = System.Drawing.Graphics.FromImage(bmp))
            {
                g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
                using (var brush = new System.Drawing.SolidBrush(color))
                    g.FillEllipse(brush, 2, 2, 12, 12);
            }
            return bmp;
        }

        private static System.Drawing.Color ToWinFormsColor(System.Windows.Media.Color c)
        {
            return System.Drawing.Color.FromArgb(c.A, c.R, c.G, c.B);
        }

        private static string AppVersionString()
        {
            try
            {
                var v = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version;
                if (v != null)
                {
                    return $"{v.Major}.{v.Minor}.{v.Build}";
                }
            }
            catch
            {
                // Fall through to a stable fallback if version metadata is unavailable.
            }

            return "Unknown";
        }

        /// <summary>
        /// When locked, shows the wall and calls onCancelled right away. When unlocked, the
        /// picker's callback is marshalled to the UI thread to create the tag, record it and
        /// rebuild the menu; onCancelled goes to the picker.
        /// </summary>
        internal void StartTagging(Action onCancelled = null)
        {
            // Unlocked = full access; locked = route to the ownership wall.
            if (!ActivationService.Instance.IsUnlocked)
            {
                AnalyticsService.Instance.TrackTaggingLockedPaywall();
                ShowOwnershipWall();
                onCancelled?.Invoke();
                return;
            }

            WindowPicker.Pick(hwnd =>
            {
                Dispatcher.Invoke(() =>
                {
                    _tagManager.CreateTag(hwnd);
                    AnalyticsService.Instance.TrackTagCreated();
                    RebuildContextMenu();
                });
            }, onCancelled);
        }

        private static void OpenUrl(string url)
        {
            // UseShellExecute lets the shell open the URL in the default handler instead of
            // treating it as a program path.
            Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
        }

        private void StartSingleInstancePipeListener()
        {
            // Loops forever on a background thread, so it does not keep the process alive at exit.
            var thread = new Thread(() =>
            {
                while (true)
                {
                    try
                    {
                        // With one allowed server instance, each loop serves one client, then
                        // disposes the pipe so the next loop can create a new server under the
                        // same name.
                        using var pipe = new System.IO.Pipes.NamedPipeServerStream(
                            SingleInstancePipeName,
                            System.IO.Pipes.PipeDirection.In,
                            1,
                            System.IO.Pipes.PipeTransmissionMode.Byte,
                            System.IO.Pipes.PipeOptions.None);
                        pipe.WaitForConnection();
                        using var reader = new StreamReader(pipe);
                        var line = reader.ReadLine() ?? "";
                        if (!string.IsNullOrEmpty(line))
                        {
                            // The line holds tab-joined arguments from
                            // TryForwardArgsToRunningInstance; empty pieces are dropped.
                            var args = line.Split('\t', StringSplitOptions.RemoveEmptyEntries);
                            // BeginInvoke queues the work without waiting, so the listener returns
                            // to accepting connections at once.
                            Dispatcher.BeginInvoke(new Action(() => HandleDeepLinkArgs(args)));
                        }
                    }
                    catch
                    {
                        // Pause before retrying so a persistent failure does not spin the thread.
                        Thread.Sleep(1000);
                    }
                }
            })
            {
                IsBackground = true,
                Name = "TerminalTagsSingleInstancePipe"
            };
            thread.Start();
        }

        /// <summary>
        /// Sends nothing when there are no arguments. Otherwise it waits up to one second to
        /// connect and writes one line, e.g. arguments "a" and "b" become "a\tb"; every failure is
        /// swallowed and the caller exits anyway.
        /// </summary>
        private static void TryForwardArgsToRunningInstance(string[] args)
        {
            if (args == null || args.Length == 0) return;
            try
            {
                using var client = new System.IO.Pipes.NamedPipeClientStream(
                    ".",
                    SingleInstancePipeName,
                    System.IO.Pipes.PipeDirection.Out);
                client.Connect(1000);
                using var writer = new StreamWriter(client) { AutoFlush = true };
                writer.WriteLine(string.Join("\t", args));
            }
            catch
            {
            }
        }

        private void HandleDeepLinkArgs(string[] args)
        {
            if (args == null || args.Length == 0) return;
            foreach (var arg in args)
            {
                if (string.IsNullOrEmpty(arg)) continue;
                if (arg.StartsWith("terminaltags://", StringComparison.OrdinalIgnoreCase))
                {
                    HandleTerminalTagsUri(arg);
                }
            }
        }

        /// <summary>
        /// Any failure in URI construction is swallowed, so a malformed link still triggers the
        /// refresh; the refresh's exceptions are logged, and the wall is shown if the user is still
        /// locked.
        /// </summary>
        private async void HandleTerminalTagsUri(string uri)
        {
            try
            {
                _ = new Uri(uri);
            }
            catch
            {
            }

            // Refresh the entitlement state after a deep link; if still locked,
            // bring up the ownership wall.
            try
            {
                await PaywallProvider.RefreshBothSourcesAsync();
            }
            catch (Exception ex)
            {
                Log.Warn("auth", "Post-deeplink refresh failed", ex);
            }

            if (!ActivationService.Instance.IsUnlocked)
            {
                ShowOwnershipWall();
            }
        }

        /// <summary>
        /// Stops background work, disposes the hotkey and tray icon, disposes the account observer
        /// synchronously, then releases the mutex only if this instance owns it before disposing
        /// it.
        /// </summary>
        protected override void OnExit(ExitEventArgs e)
        {
            ActivationService.Instance.StopBackgroundRefresh();
            _updateProvider?.StopPeriodicChecks();
            _hotkeyManager?.Dispose();
            _trayIcon?.Dispose();
            try
            {
                if (_bravelyAccountObserver != null)
                {
                    // DisposeAsync is waited on synchronously because OnExit cannot await; a
                    // failure is logged and shutdown continues.
                    _bravelyAccountObserver.DisposeAsync().AsTask().GetAwaiter().GetResult();
                    _bravelyAccountObserver = null;
                }
            }
            catch (Exception ex)
            {
                Log.Warn("app", "BravelyAccountObserver dispose failed", ex);
            }
            if (_ownsSingleInstanceMutex)
            {
                try
                {
                    _singleInstanceMutex?.ReleaseMutex();
                }
                catch
                {
                }
            }
            _singleInstanceMutex?.Dispose();
            base.OnExit(e);
        }
    }
}

using System.Runtime.InteropServices;
using Velopack;
using Velopack.Locators;
using Velopack.Sources;
using TerminalTags.Diagnostics;
using BravelyAccount.Diagnostics;

namespace TerminalTags.Services.Updates;

/// <summary>
/// One Velopack channel's feed + UpdateManager. Release and Beta use the SAME
/// provider shape — the two channels differ only in the update-manager channel
/// marker, never in which APIs are called. Each channel gets its own instance
/// so neither can observe the other's staged state.
/// </summary>
public sealed class VelopackUpdateProvider
{
    // Shown verbatim whenever installing a downloaded update fails.
    private const string ApplyFailedMessage = "The update downloaded but could not be installed. Try again, or grab the latest build from downloads.example/terminaltags.";

    private const string FeedOverrideVariable = "TERMINALTAGS_UPDATE_FEED_URL";

    /// <summary>
    /// All Velopack work for this channel goes through this one manager, whose channel and
    /// downgrade setting are fixed in the constructor.
    /// </summary>
    private readonly UpdateManager _updateManager;
    /// <summary>
    /// Set by a successful download; RestartToApplyStaged prefers it over
    /// Velopack's pending record.
    /// </summary>
    private UpdateInfo? _stagedUpdate;
    private readonly bool _beta;
    private System.Threading.Timer? _periodicTimer;
    // One persistent log for update diagnostics, shared by this provider's own
    // logging and the startup hook. It lives in the config directory (NEVER the
    // working directory — Velopack may no longer own a stable CWD), and is
    // rotated so it stays small enough to always be writable.
    private static string UpdateLogPath => System.IO.Path.Combine(Constants.ConfigDir, "update.log");
    // The update entry paths are serialized: the periodic check and the manual
    // check otherwise race on the shared staged-update state. One
    // CheckAndStageAsync (or one CheckInteractiveAsync) runs at a time, so
    // check → stage → restart-apply stays one coherent pass.
    private readonly System.Threading.SemaphoreSlim _gate = new(1, 1);

    private static readonly TimeSpan RecheckInterval = TimeSpan.FromHours(12);

    /// <summary>
    /// The explicit channel string is the only difference between the beta and stable providers.
    /// </summary>
    public VelopackUpdateProvider(bool beta = false)
    {
        var source = new SimpleWebSource(ResolveFeedUri());
        var options = new UpdateOptions { ExplicitChannel = beta ? "linux-beta" : "linux", AllowVersionDowngrade = UpdateChannelPolicy.AllowVersionDowngrade };
        _updateManager = new UpdateManager(source, options);
        _beta = beta;
        Log($"Update channel = {(beta ? "linux-beta" : "linux")}");
    }

    /// <summary>
    /// Whether the build Velopack has THIS copy installed as is a prerelease.
    ///
    /// The settings dialog uses it to tell a 0.9.54-era build by the only
    /// record it has: its channel. Such a build predates the Beta toggle, so
    /// it records no choice, and its Beta=Off default would make a Beta
    /// install read as Stable on first open. Null when Velopack cannot read the
    /// install at all.
    /// </summary>
    public static bool? InstalledIsPrerelease()
    {
        try
        {
            var manager = new UpdateManager(new SimpleWebSource(ResolveFeedUri()));
            // An uninstalled copy yields null rather than a guess, so Resolve cannot mistake a
            // build-output run for either channel.
            return manager.IsInstalled ? manager.CurrentVersion?.IsPrerelease : null;
        }
        catch (Exception ex)
        {
            Log("Could not read the installed version.", ex); return null;
        }
    }

    /// <summary>Whether Velopack considers this copy to be installed via the updater. An unpublished build run straight from the build output has no install, so an update check can only ever report "no update".</summary>
    public bool IsInstalled => _updateManager.IsInstalled;

    /// <summary>Which channel this provider follows.</summary>
    public bool IsBeta => _beta;

    /// <summary>
    /// The version Velopack has ALREADY downloaded and is waiting to apply, or
    /// null when nothing is waiting. Derived from Velopack's own staged record
    /// (UpdatePendingRestart), NOT from this provider's _stagedUpdate field: a
    /// later check that stages nothing clears _stagedUpdate, but the earlier
    /// download is still sitting in the packages folder and will install on the
    /// next restart.
    /// </summary>
    public string? PendingRestartVersion
    {
        get
        {
            // UpdatePendingRestart loads the release feed from disk and can
            // throw on a corrupt or missing feed, so it is read through
            // TryGetPendingRestart and a failure reads as null.
            return TryGetPendingRestart(out var pending, out _) ? pending?.Version?.ToString() : null;
        }
    }

    /// <summary>
    /// THE ONE door to Velopack's staged-restart record. Wraps the member
    /// access that LOADS THE RELEASE FEED JSON (a corrupt or missing feed
    /// throws) so every read site sees a degraded answer instead of an
    /// exception. True only when the member access SUCCEEDED;
    /// <paramref name="pending"/> is the staged asset or null when Velopack
    /// confirms nothing is staged. Logs once per failure.
    /// </summary>
    private bool TryGetPendingRestart(out VelopackAsset? pending, out Exception? error)
    {
        try
        {
            // Reading this property loads the feed from disk and may throw on a corrupt or missing
            // feed.
            pending = _updateManager.UpdatePendingRestart;
            error = null;
            return true;
        }
        catch (Exception ex)
        {
            Log($"Could not read the pending-restart state — {ex.Message}");
            pending = null;
            error = ex;
            return false;
        }
    }

    public void StartPeriodicChecks()
    {
        // Disposing the old timer first means repeated calls never leave two periodic checks
        // running.
        _periodicTimer?.Dispose();
        _periodicTimer = new System.Threading.Timer(_ =>
        {
            // The task is discarded; CheckAndApplyAsync catches and logs its own failures, so none
            // escapes onto the timer thread.
            _ = CheckAndApplyAsync();
        }, null, RecheckInterval, RecheckInterval);
    }

    public void StopPeriodicChecks()
    {
        _periodicTimer?.Dispose();
        _periodicTimer = null;
    }

    /// <summary>
    /// Staged updates install on the NEXT restart, so there is no apply step
    /// to run here. Beta is a normal follow-up update line, not a prerelease
    /// switch, so it rides the ordinary periodic check just like Release —
    /// the installed build keeps working until its next staged update lands.
    /// </summary>
    public async Task CheckAndApplyAsync()
    {
        try
        {
            await CheckAndStageAsync();
        }
        catch (Exception ex)
        {
            Log("Background update check failed.", ex);
        }
    }

    public async Task<string?> CheckAndStageAsync()
    {
        // Serialized against the manual interactive check: see _gate. The
        // periodic path acquires normally (it must wait its turn behind an
        // in-flight manual check, not drop a due periodic check).
        await _gate.WaitAsync().ConfigureAwait(false);
        try
        {
            return await CheckAndStageCoreAsync().ConfigureAwait(false);
        }
        finally
        {
            _gate.Release();
        }
    }

    private async Task<string?> CheckAndStageCoreAsync()
    {
        // With no install record any check would just report no update, so the network call is
        // skipped.
        if (!_updateManager.IsInstalled) { Log("Not installed via the updater — skipping update check."); return null; }

        var updateInfo = await _updateManager.CheckForUpdatesAsync();
        if (updateInfo == null)
        {
            // No offer: report what Velopack already has staged, if anything.
            var alreadyStaged = TryGetPendingRestart(out var pending, out var probeError);
            if (!alreadyStaged)
            {
                // The feed could not be loaded. That is NOT evidence that
                // nothing is staged, so it is deliberately fail-CLOSED and
                // reports nothing; later checks re-read the staged state.
                Log("Could not confirm whether an update is waiting to install.", probeError);
                return null;
            }
            if (pending != null)
            {
                var waiting = pending.Version?.ToString();
                Log($"Update {waiting} already pending restart.");
                return waiting;
            }
            Log("No update available.");
            return null;
        }

        // A promoted build's own line offer is reported as no update. The
        // running version comes from Velopack's install record, never Constants.Version.
        var nextVersion = updateInfo.TargetFullRelease.Version.ToString();
        // For example a running 0.9.45-beta.13 offered 0.9.45 is skipped instead of downloading
        // the same release again.
        if (UpdateVersioning.SameBase(CurrentInstalledVersion(), nextVersion))
        {
            Log($"Offered same-base build {nextVersion} (promoted GA of the running beta) — already up to date, skipping.");
            return null;
        }

        Log($"Update found - {nextVersion}");

        // Passing the info keeps downloads scoped to that one version asset.
        await _updateManager.DownloadUpdatesAsync(updateInfo);
        _stagedUpdate = updateInfo;
        Log("Update staged, waiting for restart apply.");

        return nextVersion;
    }

    /// <summary>
    /// A user-initiated check for the Settings button - check, and if anything
    /// turns out to be there, download it. When
    /// <paramref name="restartWhenFound"/> is set, the downloaded update is
    /// applied and the app restarts into it straight away.
    ///
    /// Wording stays Updates-specific ("You're on the latest version"). Error
    /// strings still say "update" and name the stage they failed at.
    ///
    /// The result goes back as an UpdateCheckResult whose Status makes each
    /// outcome a first-class observable state.
    /// </summary>
    public async Task<UpdateCheckResult> CheckInteractiveAsync(bool restartWhenFound = true)
    {
        // Serialize the manual interactive check and the staged apply against
        // a concurrent periodic check and another concurrent manual check.
        await _gate.WaitAsync().ConfigureAwait(false);
        try
        {
            if (!_updateManager.IsInstalled)
            {
                return new UpdateCheckResult(UpdateCheckStatus.NotInstalled,
                    "Automatic updates are available when Terminal Tags is installed from the official build. Grab the latest build to enable in-app updates.");
            }

            // Each network-facing step is wrapped separately so the returned
            // status names the ACTUAL failure.
            UpdateInfo? updateInfo;
            try
            {
                // Lookup errors are caught here so the result names the lookup stage rather than
                // the outer catch's default.
                updateInfo = await _updateManager.CheckForUpdatesAsync();
            }
            catch (Exception ex)
            {
                return Failure(UpdateFailureStage.Lookup, ex);
            }

            if (updateInfo == null)
            {
                // A failed probe is a failure, not a negative answer about the world.
                if (!TryGetPendingRestart(out var pending, out var probeError))
                {
                    return Failure(UpdateFailureStage.PendingState, probeError);
                }
                if (pending != null)
                {
                    var waiting = pending.Version?.ToString();

                    // Clear the remembered staged info when a fresh check proves
                    // the actual pending download is a different version, so the
                    // apply path never installs a build other than the one waiting.
                    var remembered = _stagedUpdate?.TargetFullRelease?.Version?.ToString();
                    // A remembered record for a different version is dropped so a later restart
                    // installs only the build actually waiting.
                    if (_stagedUpdate != null && remembered != waiting)
                    {
                        Log($"Dropping superseded staged record {remembered ?? "(unknown)"} — {waiting ?? "the downloaded build"} is what is waiting to install.");
                        _stagedUpdate = null;
                    }

                    return new UpdateCheckResult(UpdateCheckStatus.AlreadyPending,
                        $"Update {waiting ?? "the downloaded build"} is ready. Restart Terminal Tags to finish installing it.",
                        waiting);
                }
                return new UpdateCheckResult(UpdateCheckStatus.UpToDate,
                    $"You're on the latest version ({CurrentVersionString()}).");
            }

            // A promoted build's OWN line offer is reported as no update. The
            // running version comes from Velopack's own install record, never Constants.Version.
            var offeredVersion = updateInfo.TargetFullRelease.Version.ToString();
            if (UpdateVersioning.SameBase(CurrentInstalledVersion(), offeredVersion))
            {
                Log($"Offered same-base build {offeredVersion} (promoted GA of the running beta) — reporting up to date.");
                return new UpdateCheckResult(UpdateCheckStatus.UpToDate,
                    $"You're on the latest version ({CurrentVersionString()}).");
            }

            try
            {
                await _updateManager.DownloadUpdatesAsync(updateInfo);
            }
            catch (Exception ex)
            {
                return Failure(UpdateFailureStage.Download, ex);
            }

            // Recorded before any restart so RestartToApplyStaged can install exactly this build
            // later when restartWhenFound is false.
            _stagedUpdate = updateInfo;
            Log($"Interactive update staged - {CurrentVersionString()} -> {offeredVersion}");

            if (restartWhenFound)
            {
                try
                {
                    // On success this restarts the process, so the return below is reached only if
                    // Velopack returns without exiting.
                    _updateManager.ApplyUpdatesAndRestart(updateInfo);
                }
                catch (Exception ex)
                {
                    return Failure(UpdateFailureStage.Apply, ex, offeredVersion);
                }
                return new UpdateCheckResult(UpdateCheckStatus.UpdateStaged,
                    $"Updating Terminal Tags to {offeredVersion}...",
                    offeredVersion);
            }

            return new UpdateCheckResult(UpdateCheckStatus.UpdateStaged,
                $"Updating Terminal Tags to {offeredVersion}...",
                offeredVersion);
        }
        catch (Exception ex)
        {
            // Anything unforeseen falls back to the lookup-stage wording, and the finally still
            // releases the gate.
            return Failure(UpdateFailureStage.Lookup, ex);
        }
        finally
        {
            _gate.Release();
        }
    }

    private UpdateCheckResult Failure(UpdateFailureStage stage, Exception ex, string? version = null)
    {
        Log($"Interactive update failed at stage {stage}.", ex);
        DiagnosticLogBuffer.Shared.Add("warn", "updates", $"Update {stage} failed.", ex);

        // Connectivity lives in the TAIL of the exception chain regardless of
        // stage — a download can die at its last chunk. Declared before the
        // switch: used by both Lookup and Download.
        var network = IsConnectivityFailure(ex);

        var text = stage switch
        {
            UpdateFailureStage.Download when network =>
                "The update started downloading but the connection dropped. Check your internet connection and try again.",

            UpdateFailureStage.Download =>
                "An update is available, but downloading it did not finish. Try again, or grab the latest build from downloads.example/terminaltags.",

            UpdateFailureStage.Apply => ApplyFailedMessage,

            UpdateFailureStage.PendingState =>
                "Terminal Tags could not confirm whether an update is waiting to install. Try again in a moment, or grab the latest build from downloads.example/terminaltags.",

            _ when network =>
                "Terminal Tags could not reach the update service. Check your internet connection and try again.",

            _ =>
                "Terminal Tags could not check for updates right now. Try again, or grab the latest build from downloads.example/terminaltags.",
        };

        return new UpdateCheckResult(UpdateCheckStatus.Failed, text, version, stage);
    }

    /// <summary>
    /// True when the failure chain bottoms out in the network. Velopack can
    /// raise its OWN exception with the SocketException attached as
    /// InnerException, so the whole chain is walked rather than deciding on
    /// the outer type alone. An HTTP failure counts only when it carries no
    /// status code, i.e. no response arrived at all.
    /// </summary>
    private static bool IsConnectivityFailure(Exception ex)
    {
        for (var cur = ex; cur != null; cur = cur.InnerException)
        {
            if (cur is System.Net.Sockets.SocketException)
            {
                return true;
            }

            // Timeouts surface from HttpClient as cancellation, so they count as connectivity
            // failures too.
            if (cur is System.Threading.Tasks.TaskCanceledException ||
                cur is OperationCanceledException)
            {
                return true;
            }

            // A non-null StatusCode means the server answered, so that case is a service error
            // rather than lost connectivity.
            if (cur is System.Net.Http.HttpRequestException http && http.StatusCode is null)
            {
                return true;
            }
        }

        return false;
    }

    public static void HandleStartup(string[] args)
    {
        try
        {
            // A failing startup hook is logged rather than rethrown so the app can still open its
            // window.
            VelopackApp.Build().Run();
        }
        catch (Exception ex)
        {
            Log("Startup hook failed.", ex);
        }
    }

    /// <summary>Constants.Version, exposed so the window can report the actual shipped version.</summary>
    public static string CurrentVersionString() => Constants.Version;

    /// <summary>
    /// The version the update manager says it has INSTALLED — not the version
    /// this binary believes it ships (Constants.Version, compiled into the
    /// build rather than read off the install). Falls back to
    /// Constants.Version only when Velopack cannot report one, which should
    /// not happen on an installed copy.
    /// </summary>
    public string InstalledVersionString()
        => _updateManager.CurrentVersion?.ToString() ?? Constants.Version;

    /// <summary>
    /// The installed version exactly as Velopack reports it, or null when it
    /// cannot report one. Build metadata (0.9.48-beta.11+abc123) is kept here;
    /// UpdateVersioning.SameBase ignores it when comparing.
    /// </summary>
    private string? CurrentInstalledVersion()
        => _updateManager.CurrentVersion?.ToString();

    /// <summary>
    /// Restarts into the staged update. With <paramref name="expectedVersion"/>
    /// only that exact build is installed — from this provider's own stage
    /// record first, then from Velopack's pending-restart record — and a
    /// different build is never installed in its place.
    /// </summary>
    public UpdateCheckResult RestartToApplyStaged(string? expectedVersion = null)
    {
        try
        {
            var staged = _stagedUpdate;
            var stagedVersion = staged?.TargetFullRelease?.Version?.ToString();
            // The result is ignored; a failed read leaves pending null, which counts as nothing
            // staged.
            TryGetPendingRestart(out var pending, out _);
            var pendingVersion = pending?.Version?.ToString();

            if (expectedVersion != null)
            {
                // The provider's own record wins; Velopack's pending record is used only when it
                // names the same expected version.
                if (staged != null && stagedVersion == expectedVersion)
                {
                    _updateManager.ApplyUpdatesAndRestart(staged);
                    return Applying(expectedVersion);
                }

                if (pending != null && pendingVersion == expectedVersion)
                {
                    _updateManager.ApplyUpdatesAndRestart(pending);
                    return Applying(expectedVersion);
                }

                // When the expected build is gone, nothing is installed in its place, even if
                // another build is staged.
                return ApplyFailed(expectedVersion,
                    $"Install of {expectedVersion} requested but it is no longer staged (staged={stagedVersion ?? "none"}, pending={pendingVersion ?? "none"}) — not installing a different build.");
            }

            // With no expected version, whichever build is staged is installed, with this
            // provider's record first.
            if (staged != null)
            {
                _updateManager.ApplyUpdatesAndRestart(staged);
                return Applying(stagedVersion);
            }

            if (pending != null)
            {
                _updateManager.ApplyUpdatesAndRestart(pending);
                return Applying(pendingVersion);
            }

            return ApplyFailed(null, "Install requested with no staged update.");
        }
        catch (Exception ex)
        {
            return ApplyFailed(expectedVersion, "Applying the staged update failed.", ex);
        }
    }

    private static UpdateCheckResult Applying(string? version)
        => new UpdateCheckResult(UpdateCheckStatus.UpdateStaged,
            version == null ? "Updating Terminal Tags..." : $"Updating Terminal Tags to {version}...",
            version);

    private UpdateCheckResult ApplyFailed(string? version, string reason, Exception? ex = null)
    {
        Log(reason, ex);
        DiagnosticLogBuffer.Shared.Add("warn", "updates", reason, ex);
        return new UpdateCheckResult(UpdateCheckStatus.Failed, ApplyFailedMessage, version, UpdateFailureStage.Apply);
    }

    /// <summary>
    /// The update feed: an absolute http(s) override from the environment when
    /// one is set and valid, otherwise the default feed.
    /// </summary>
    private static Uri ResolveFeedUri()
    {
        var overrideValue = Environment.GetEnvironmentVariable(FeedOverrideVariable);
        if (!string.IsNullOrWhiteSpace(overrideValue))
        {
            overrideValue = overrideValue.Trim();
            if (Uri.TryCreate(overrideValue, UriKind.Absolute, out var uri)
                && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps))
            {
                Log($"Using feed override from {FeedOverrideVariable}: {uri}");
                return uri;
            }

            Log($"Invalid {FeedOverrideVariable} value '{overrideValue}', using default feed.");
        }

        return new Uri("https://downloads.example/appcast/terminaltags-linux/");
    }

    private static void Log(string message, Exception? ex = null)
    {
        // Timestamps are UTC in round-trip ISO 8601, so lines from different sessions sort in
        // order.
        var line = $"{DateTime.UtcNow:O} {message}";
        try
        {
            // The config directory may not exist yet on a fresh install, and a failed write must
            // never break an update check.
            Directory.CreateDirectory(Constants.ConfigDir);
            RotatingAppendLine(UpdateLogPath, line);
            if (ex != null)
            {
                RotatingAppendLine(UpdateLogPath, ex.ToString());
            }
        }
        catch { /* logging is best-effort */ }
    }

    /// <summary>
    /// Appends one line, then moves the log aside to "&lt;path&gt;.1" and starts
    /// it over once it passes 10 MiB or was last written more than a week ago.
    /// </summary>
    private static void RotatingAppendLine(string path, string line)
    {
        try
        {
            File.AppendAllText(path, line + Environment.NewLine);
            // This check guards against the file vanishing between the append and the size read.
            if (!File.Exists(path))
            {
                return;
            }

            var info = new FileInfo(path);
            // Rotation triggers above 10 × 1024 × 1024 = 10,485,760 bytes, or when the last write
            // is more than 7 days old.
            if (info.Length > 10 * 1024 * 1024 || (DateTime.UtcNow - info.LastWriteTimeUtc).TotalDays > 7)
            {
                // Overwriting the .1 copy keeps at most two generations: the live log and one
                // older one.
                File.Copy(path, path + ".1", true);
                File.WriteAllText(path, string.Empty);
            }
        }
        catch { /* logging is best-effort */ }
    }
}

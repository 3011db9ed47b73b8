/*
 * Keeps the app current through Velopack. The constructor picks the beta or win channel and a feed
 * address, and one UpdateManager then serves both the silent flow and the user-driven flow. The
 * timer-driven CheckAndApplyAsync only stages a download. CheckInteractiveAsync asks through
 * dialogs and can download, apply and relaunch in one go. Each download saves a small JSON marker
 * with the from and to versions; on a later start, TrackInstalledUpdateIfNeeded reports that
 * marker to analytics once the running version matches it, then deletes it. Progress and failures
 * are appended to a single log file.
 */
using System.Text.Json;
using Velopack;
using Velopack.Sources;

namespace TerminalTags;

public class VelopackUpdateProvider : IUpdateProvider
{
    private const string DefaultUpdateUrl = "https://vendor.example/appcast/terminaltags-win/";
    private const string UpdateUrlOverrideEnvironmentVariable = "TERMINALTAGS_UPDATE_FEED_URL";
    /// <summary>
    /// Used as both the first delay and the repeat period, so the first timed check runs 12 hours
    /// after StartPeriodicChecks, not at once.
    /// </summary>
    private static readonly TimeSpan RecheckInterval = TimeSpan.FromHours(12);
    private static readonly string UpdateLogPath = AppPaths.UpdateLogFile;
    private static readonly string UpdateMarkerDirectory = AppPaths.AppDataDirectory;
    /// <summary>
    /// Links a download to a later start; written by WritePendingUpdateMarker and consumed by
    /// TrackInstalledUpdateIfNeeded.
    /// </summary>
    private static readonly string UpdateMarkerPath = AppPaths.UpdateMarkerFile;
    private readonly UpdateManager _updateManager;
    /// <summary>
    /// Null until StartPeriodicChecks runs, and null again after StopPeriodicChecks.
    /// </summary>
    private System.Threading.Timer? _periodicTimer;

    public VelopackUpdateProvider()
    {
        // The setting is read only here, so changing it affects only providers built afterward.
        var useBeta = TagManager.Instance.InstallBetaUpdates;
        var channel = useBeta ? "beta" : "win";
        var options = new UpdateOptions
        {
            ExplicitChannel = channel,
            AllowVersionDowngrade = true,
        };
        _updateManager = new UpdateManager(new SimpleWebSource(ResolveUpdateFeedUri()), options);
        // The log calls the win channel "stable".
        Log($"Velopack: update channel = {(useBeta ? "beta" : "stable")}");
    }

    public bool IsInstalled => _updateManager.IsInstalled;

    /// <summary>
    /// Null when nothing is staged; otherwise the staged release version as text.
    /// </summary>
    public string? PendingRestartVersion => _updateManager.UpdatePendingRestart?.Version?.ToString();

    public void StartPeriodicChecks()
    {
        // Disposing any earlier timer first keeps repeated calls from leaving several timers
        // running.
        _periodicTimer?.Dispose();
        // The returned Task is discarded, but CheckAndApplyAsync catches its own exceptions, so a
        // failed check does not escape onto the timer thread.
        _periodicTimer = new System.Threading.Timer(_ => CheckAndApplyAsync(), null, RecheckInterval, RecheckInterval);
    }

    public void StopPeriodicChecks()
    {
        _periodicTimer?.Dispose();
        _periodicTimer = null;
    }

    /// <summary>Unattended background check - stages the update silently, applied on next natural restart.</summary>
    public async Task CheckAndApplyAsync()
    {
        try
        {
            // The returned version is ignored; the staged update waits for a restart.
            await CheckAndStageAsync();
        }
        catch (Exception ex)
        {
            Log("Velopack update check failed.", ex);
        }
    }


    /// <summary>
    /// Returns the newly staged or already pending version, or null when the app is not installed
    /// or nothing is new; check and download errors propagate to the caller.
    /// </summary>
    public async Task<string?> CheckAndStageAsync()
    {
        if (!_updateManager.IsInstalled)
        {
            Log("Velopack: not installed via Setup, skipping update check.");
            return null;
        }

        // Checked before going online so that a build already staged is not downloaded again; its
        // version is returned as if it had just been found.
        if (_updateManager.UpdatePendingRestart != null)
        {
            Log($"Velopack: update {PendingRestartVersion} already pending restart.");
            return PendingRestartVersion;
        }

        var update = await _updateManager.CheckForUpdatesAsync();
        if (update == null)
        {
            Log("Velopack: no update available.");
            return null;
        }

        var currentVersion = CurrentVersionString();
        var nextVersion = update.TargetFullRelease.Version.ToString();
        Log($"Velopack: update found - {nextVersion}");
        await _updateManager.DownloadUpdatesAsync(update);
        // Reached only after the download returns without throwing; a failed marker write is
        // logged and swallowed, so the version is still returned.
        WritePendingUpdateMarker(currentVersion, nextVersion);
        Log("Velopack: update staged, waiting for restart apply.");
        return nextVersion;
    }


    /// <summary>
    /// Applies any pending update and restarts the app. Rethrows to the caller on failure
    /// so the UI can surface the error.
    /// </summary>
    public bool TryApplyPendingUpdateAndRestart(params string[] restartArgs)
    {
        try
        {
            if (!_updateManager.IsInstalled)
            {
                Log("Velopack: not installed via Setup, skipping pending update apply.");
                return false;
            }

            var pending = _updateManager.UpdatePendingRestart;
            // Nothing staged gives false without any error; any exception in this method is logged
            // and rethrown.
            if (pending == null)
            {
                return false;
            }

            Log($"Velopack: applying pending update {pending.Version} and restarting.");
            // The restart arguments are handed to Velopack for the relaunch; true is returned if
            // this call comes back without throwing.
            _updateManager.ApplyUpdatesAndRestart(pending, restartArgs);
            return true;
        }
        catch (Exception ex)
        {
            Log("Velopack pending update apply failed.", ex);
            throw; // surface to caller for UI
        }
    }


    /// <summary>
    /// Attended update check.
    /// Four outcomes:
    ///   1. Not installed via Setup → soft "only available when installed" notice.
    ///   2. A new version is online → confirm dialog; download + apply + relaunch on OK.
    ///   3. No new version online BUT an update is already pending restart from an
    ///      earlier check → offer to apply it now instead of falsely saying "latest".
    ///   4. No new version and nothing pending → "you're on the latest" alert.
    /// </summary>
    public async Task CheckInteractiveAsync()
    {
        try
        {
            if (!_updateManager.IsInstalled)
            {
                TTDialog.Alert(null,
                    "Updates unavailable",
                    "Automatic updates are only available when Terminal Tags is installed via the official installer. Grab the latest build at https://vendor.example/terminaltags.");
                return;
            }

            // The feed is queried before any pending update is considered, so a newer online
            // release takes priority over one staged earlier.
            var updateInfo = await _updateManager.CheckForUpdatesAsync();
            if (updateInfo == null)
            {
                var pendingVersion = PendingRestartVersion;
                if (_updateManager.UpdatePendingRestart != null)
                {
                    // A prior check already downloaded an update. Offer to finish it.
                    var versionLabel = pendingVersion ?? "the downloaded build";
                    if (!TTDialog.Confirm(null,
                        "Update ready",
                        $"A downloaded update ({versionLabel}) is ready to install.\n\nRestart Terminal Tags now to finish applying it?",
                        "Restart now",
                        "Cancel"))
                    {
                        return;
                    }
                    // No second download — Velopack already staged it.
                    TryApplyPendingUpdateAndRestart();
                    return;
                }

                // Reached only when the feed has nothing newer and nothing is staged.
                TTDialog.Alert(null, "Terminal Tags", $"You're on the latest version ({CurrentVersionString()}).");
                return;
            }

            var currentVersion = CurrentVersionString();
            var newVersion = updateInfo.TargetFullRelease.Version.ToString();

            var proceed = TTDialog.Confirm(
                null,
                "Update available",
                $"A new version of Terminal Tags is available:\n\n    Available: {newVersion}\n\nDownload and install now? The app will restart automatically.",
                "Download & install",
                "Cancel");

            if (!proceed)
            {
                return;
            }

            await _updateManager.DownloadUpdatesAsync(updateInfo);
            // The marker is written before ApplyUpdatesAndRestart so the relaunched build can
            // report the update through TrackInstalledUpdateIfNeeded.
            WritePendingUpdateMarker(currentVersion, newVersion);
            Log($"Velopack: interactive update staged - {currentVersion} -> {newVersion}");
            _updateManager.ApplyUpdatesAndRestart(updateInfo);
        }
        catch (Exception ex)
        {
            // Failures from the check, the download, the apply, or a rethrow from
            // TryApplyPendingUpdateAndRestart all land here and are shown to the user with the
            // exception message.
            Log("Velopack interactive check failed.", ex);
            TTDialog.Alert(null, "Update check failed", $"Could not check for updates right now. Please try again later.\n\nDetails: {ex.Message}");
        }
    }

    // -------------------------------------------------------------------
    // FIRST-RUN HOOK - gives Setup.exe a chance to run its hooks and
    // exit before the app starts normally.
    // -------------------------------------------------------------------
    public static void HandleStartup()
    {
        try
        {
            VelopackApp.Build().Run();
        }
        catch (Exception ex)
        {
            Log("Velopack startup hook failed.", ex);
            // Swallowed on purpose so the app still starts normally.
        }
    }

    /// <summary>
    /// Example: a marker of 1.4.0 -&gt; 1.5.0 read by a 1.5.0 build is reported and deleted; read
    /// by a 1.4.0 build, it is left in place for a later start. A marker that is missing or that
    /// deserializes to null just returns.
    /// </summary>
    public static void TrackInstalledUpdateIfNeeded()
    {
        try
        {
            if (!File.Exists(UpdateMarkerPath))
            {
                return;
            }

            var marker = JsonSerializer.Deserialize<PendingUpdateMarker>(File.ReadAllText(UpdateMarkerPath));
            var currentVersion = CurrentVersionString();
            if (marker?.ToVersion != currentVersion)
            {
                return;
            }

            // Both events get the same from/to pair; a missing FromVersion is sent as an empty
            // string.
            AnalyticsService.Instance.TrackUpdateInstalled(marker.FromVersion ?? "", marker.ToVersion ?? currentVersion);
            AnalyticsService.Instance.TrackAppUpdated(marker.FromVersion ?? "", marker.ToVersion ?? currentVersion);
            // Deleted only after both events are tracked, so if tracking throws, the file stays
            // and is tried again on the next start.
            File.Delete(UpdateMarkerPath);
            Log($"Velopack: tracked installed update {marker.FromVersion} -> {marker.ToVersion}");
        }
        catch (Exception ex)
        {
            Log("Velopack update marker read failed.", ex);
        }
    }

    public static string CurrentVersionString()
    {
        var v = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version;
        return $"{v?.Major ?? 0}.{v?.Minor ?? 0}.{v?.Build ?? 0}";
    }

    private static Uri ResolveUpdateFeedUri()
    {
        var overrideUrl = Environment.GetEnvironmentVariable(UpdateUrlOverrideEnvironmentVariable);
        if (string.IsNullOrWhiteSpace(overrideUrl))
        {
            return new Uri(DefaultUpdateUrl);
        }

        overrideUrl = overrideUrl.Trim();
        if (Uri.TryCreate(overrideUrl, UriKind.Absolute, out var overrideUri) &&
            (overrideUri.Scheme == Uri.UriSchemeHttp || overrideUri.Scheme == Uri.UriSchemeHttps))
        {
            Log($"Velopack: using feed override from {UpdateUrlOverrideEnvironmentVariable}: {overrideUri}");
            return overrideUri;
        }

        Log($"Velopack: invalid {UpdateUrlOverrideEnvironmentVariable} value '{overrideUrl}', using default feed.");
        return new Uri(DefaultUpdateUrl);
    }

    private static void WritePendingUpdateMarker(string fromVersion, string toVersion)
    {
        try
        {
            // Ensures the folder exists before writing; a folder that already exists is left as it
            // is.
            Directory.CreateDirectory(UpdateMarkerDirectory);
            var marker = new PendingUpdateMarker
            {
                FromVersion = fromVersion,
                ToVersion = toVersion
            };
            // Overwrites any earlier marker, so only the most recent download is remembered.
            File.WriteAllText(UpdateMarkerPath, JsonSerializer.Serialize(marker));
            Log($"Velopack: wrote pending update marker {fromVersion} -> {toVersion}");
        }
        catch (Exception ex)
        {
            Log("Velopack update marker write failed.", ex);
        }
    }

    private static void Log(string message, Exception? ex = null)
    {
        // Timestamps are UTC in the round-trip "O" format.
        var line = $"{DateTime.UtcNow:O} {message}";
        try
        {
            var dir = Path.GetDirectoryName(UpdateLogPath);
            if (!string.IsNullOrWhiteSpace(dir))
            {
                Directory.CreateDirectory(dir);
            }

            File.AppendAllText(UpdateLogPath, line + Environment.NewLine);
            if (ex != null)
            {
                // The exception's full text, including any stack trace, is appended after the
                // message line.
                File.AppendAllText(UpdateLogPath, ex + Environment.NewLine);
            }
        }
        catch
        {
            // Logging failures should never break update flow.
        }
    }


    /// <summary>
    /// Serialized with default System.Text.Json settings, so these property names become the JSON
    /// keys.
    /// </summary>
    private sealed class PendingUpdateMarker
    {
        public string? FromVersion { get; set; }
        public string? ToVersion { get; set; }
    }
}

namespace TerminalTags.Services.Updates;

/// <summary>
/// Guards the process against a dead inherited working directory on Linux only —
/// the environment Velopack's lockless shortcut-drift healing runs in.
///
/// Velopack doctor can launch the skimmed executable from a directory that no
/// longer exists (for example an AppImage mount torn down before a rejected
/// update is reconciled). Velopack's drift fixup then calls GetCurrentDirectory.
/// The .NET runtime threw
/// DirectoryNotFoundException from Environment.GetCurrentDirectory(), and
/// VelopackApp.Run() re-threw it from its catch block, so the process crashed
/// before a GTK window existed, the update could never be accepted, and the
/// self-heal looped until velopack.log failed to open.
///
/// This makes GetCurrentDirectory() succeed under Linux: a process whose
/// inherited directory still exists is left completely untouched, and only a
/// dead inherited directory is corrected to the invoking user's HOME. Nothing on
/// supported Windows or macOS is affected.
/// </summary>
internal static class StartupDirectoryGuard
{
    /// <summary>
    /// Ensures the process working directory exists, correcting a dead Linux
    /// inherited directory to the invoking user's HOME (falling back to "/").
    /// Returns the correction target, or null when nothing needed fixing.
    /// </summary>
    public static string? Apply()
    {
        // Every other platform returns before the directory is touched, so a live or dead working
        // directory there is never changed.
        if (!OperatingSystem.IsLinux())
        {
            return null;
        }

        string? current = null;
        try
        {
            // GetCurrentDirectory can throw when the inherited directory has been removed, so the
            // read is wrapped and a throw leaves current null.
            current = Directory.GetCurrentDirectory();
        }
        catch (Exception)
        {
            // The inherited directory is gone. current stays null and we repair.
        }

        // A path that is still returned but no longer exists on disk is treated the same as a
        // throw, so only a live directory is left alone.
        if (current is not null && Directory.Exists(current))
        {
            return null;
        }

        string target;
        var home = Environment.GetEnvironmentVariable("HOME");
        // An unset, empty or missing HOME falls through to "/" rather than being passed to
        // SetCurrentDirectory.
        if (!string.IsNullOrEmpty(home) && Directory.Exists(home))
        {
            target = home;
        }
        else
        {
            // Last resort when the invoking user has no HOME. "/" exists on every
            // supported platform and is a safe, predictable fallback.
            target = "/";
        }

        // SetCurrentDirectory can still throw here; nothing catches it, so a failure propagates to
        // the caller.
        Directory.SetCurrentDirectory(target);
        return target;
    }
}

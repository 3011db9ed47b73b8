/*
 * Decides whether the app should start through the fixed /opt launcher script. It does so only
 * when that file exists and the install looks deb-managed. The public Resolve overloads read the
 * real environment and file system and pass them to the internal overload, which takes the paths
 * and the existence check as parameters.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace TerminalTags.Platform.Linux;

internal static class DebLauncher
{
    internal const string LauncherPath = "/opt/terminaltags/terminaltags-launcher";

    internal static readonly string SeededAppImageRelativePath =
        Path.Combine("terminaltags", "TerminalTags.AppImage");

    internal const string SystemDesktopFileName = "dev.bravely.terminaltags.desktop";

    internal static readonly string[] SystemApplicationsDirs =
    { "/usr/share/applications", "/usr/local/share/applications" };

    public static string Resolve() =>
        Resolve(Environment.GetEnvironmentVariable("APPIMAGE"));

    public static string Resolve(string appImageEnv) =>
        Resolve(appImageEnv,
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            SystemApplicationsDirs,
            File.Exists);

    /// <summary>
    /// Returns LauncherPath or null, and turns any exception from the existence check or the
    /// directory list into null.
    /// </summary>
    internal static string Resolve(
        string appImageEnv,
        string localAppDataDir,
        IEnumerable<string> systemAppDirs,
        Func<string, bool> fileExists)
    {
        try
        {
            if (!fileExists(LauncherPath))
                return null;
            return IsDebManagedInstall(appImageEnv, localAppDataDir, systemAppDirs, fileExists)
                ? LauncherPath
                : null;
        }
        catch (Exception)
        {
            return null;
        }
    }

    /// <summary>
    /// An install counts as deb-managed when APPIMAGE points at the seeded AppImage under local app
    /// data, or when the system desktop file exists in any of the given directories.
    /// </summary>
    internal static bool IsDebManagedInstall(
        string appImageEnv,
        string localAppDataDir,
        IEnumerable<string> systemAppDirs,
        Func<string, bool> fileExists)
    {
        if (!string.IsNullOrWhiteSpace(appImageEnv) && !string.IsNullOrWhiteSpace(localAppDataDir))
        {
            string seeded = Path.Combine(localAppDataDir, SeededAppImageRelativePath);
            try
            {
                // Both sides are normalized first, so with localAppDataDir "/x", an APPIMAGE of
                // "/x/terminaltags/../terminaltags/TerminalTags.AppImage" matches. A malformed
                // path throws ArgumentException and falls through to the desktop-file check.
                if (string.Equals(
                        Path.GetFullPath(appImageEnv),
                        Path.GetFullPath(seeded),
                        StringComparison.Ordinal))
                {
                    return true;
                }
            }
            catch (ArgumentException)
            {
            }
        }

        // An empty directory list gives false.
        return systemAppDirs.Any(dir => fileExists(Path.Combine(dir, SystemDesktopFileName)));
    }
}

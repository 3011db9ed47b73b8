/*
 * Works out which supported terminal programs are present by probing fixed install locations and
 * every directory on PATH, and turns the result into a verdict. DetectInstalled and
 * VerifyLaunchPath run the same per-terminal probes, and Preflight wraps DetectInstalled with a
 * CMD fallback. Every probe goes through FileExistsSafe and PathContains, which catch exceptions
 * and return false, so an unreadable path counts as absent instead of throwing. No state is kept
 * between calls, so each call reads the file system and PATH again.
 */
namespace TerminalTags.Services;

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

public static class TerminalCompatibility
{
    public static List<SupportedTerminal> DetectInstalled()
    {
        var installed = new HashSet<SupportedTerminal>();

        // Windows Terminal has a single known location, with wt.exe on PATH as the alternative.
        if (FileExistsSafe(AppPaths.WindowsTerminalExecutable) ||
            PathContains("wt.exe"))
        {
            installed.Add(SupportedTerminal.WindowsTerminal);
        }

        // WezTerm counts if the GUI executable sits under Program Files or the per-user Programs
        // folder, or if either of its executable names is on PATH.
        if (new[]
            {
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "WezTerm", "wezterm-gui.exe"),
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", "WezTerm", "wezterm-gui.exe")
            }.Any(FileExistsSafe) ||
            PathContains("wezterm-gui.exe") ||
            PathContains("wezterm.exe"))
        {
            installed.Add(SupportedTerminal.WezTerm);
        }

        if (new[]
            {
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "Alacritty", "alacritty.exe"),
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", "Alacritty", "alacritty.exe")
            }.Any(FileExistsSafe) ||
            PathContains("alacritty.exe"))
        {
            installed.Add(SupportedTerminal.Alacritty);
        }

        // Both the system-directory PowerShell and pwsh under Program Files map to the one
        // PowerShell value, so callers cannot tell which was found.
        if (new[]
            {
                Path.Combine(Environment.SystemDirectory, "WindowsPowerShell", "v1.0", "powershell.exe"),
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "PowerShell", "7", "pwsh.exe")
            }.Any(FileExistsSafe) ||
            PathContains("powershell.exe") ||
            PathContains("pwsh.exe"))
        {
            installed.Add(SupportedTerminal.PowerShell);
        }

        // Enums sort by underlying value, so finding WezTerm and WindowsTerminal yields
        // [WindowsTerminal, WezTerm] no matter which check ran first.
        return installed.OrderBy(t => t).ToList();
    }

    /// <summary>
    /// Preflight check for installed terminals.
    /// Returns Supported if any supported terminal is installed,
    /// NoSupportedTerminals if none but CMD.exe exists,
    /// or Inconclusive otherwise and on unexpected errors.
    /// </summary>
    public static CompatVerdict Preflight()
    {
        try
        {
            var installed = DetectInstalled();
            // Any supported terminal decides the verdict, and CMD is not checked at all.
            if (installed.Count > 0)
                return new CompatVerdict { Type = CompatVerdictType.Supported, Installed = installed };

            // CMD is consulted only when nothing supported was found; its presence separates a
            // definite "none supported" from a machine the probes could not read.
            if (FileExistsSafe(AppPaths.CmdExecutable))
                return new CompatVerdict { Type = CompatVerdictType.NoSupportedTerminals };

            return new CompatVerdict { Type = CompatVerdictType.Inconclusive };
        }
        catch
        {
            // Any exception here gives Inconclusive rather than NoSupportedTerminals, so errors
            // never read as a firm negative.
            return new CompatVerdict { Type = CompatVerdictType.Inconclusive };
        }
    }

    /// <summary>
    /// Checks whether the specific terminal can be found at its launch location or on the PATH.
    /// </summary>
    public static bool VerifyLaunchPath(SupportedTerminal terminal)
    {
        // The probe lists must stay in step with DetectInstalled, or Preflight and launch checks
        // will disagree about the same terminal.
        try
        {
            // As in DetectInstalled, each terminal is checked in its install folders and on PATH.
            return terminal switch
            {
                SupportedTerminal.WindowsTerminal =>
                    FileExistsSafe(AppPaths.WindowsTerminalExecutable) || PathContains("wt.exe"),
                SupportedTerminal.WezTerm =>
                    new[]
                    {
                        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "WezTerm", "wezterm-gui.exe"),
                        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", "WezTerm", "wezterm-gui.exe")
                    }.Any(FileExistsSafe) ||
                    PathContains("wezterm-gui.exe") || PathContains("wezterm.exe"),
                SupportedTerminal.Alacritty =>
                    new[]
                    {
                        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "Alacritty", "alacritty.exe"),
                        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", "Alacritty", "alacritty.exe")
                    }.Any(FileExistsSafe) ||
                    PathContains("alacritty.exe"),
                SupportedTerminal.PowerShell =>
                    new[]
                    {
                        Path.Combine(Environment.SystemDirectory, "WindowsPowerShell", "v1.0", "powershell.exe"),
                        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "PowerShell", "7", "pwsh.exe")
                    }.Any(FileExistsSafe) ||
                    PathContains("powershell.exe") || PathContains("pwsh.exe"),
                _ => false
            };
        }
        catch
        {
            // An enum value outside the four named ones reaches the default arm and also yields
            // false.
            return false;
        }
    }

    private static bool FileExistsSafe(string path)
    {
        try
        {
            // Null or blank paths return false before File.Exists is called.
            return !string.IsNullOrWhiteSpace(path) && File.Exists(path);
        }
        catch
        {
            return false;
        }
    }

    private static bool PathContains(string executableName)
    {
        try
        {
            // A missing PATH becomes an empty string, whose single empty segment is skipped below,
            // so the result is false.
            var path = Environment.GetEnvironmentVariable("PATH") ?? string.Empty;
            // Empty segments are kept and skipped later, e.g. "C:\a;;C:\b" gives three entries
            // with the middle one ignored.
            var directories = path.Split(Path.PathSeparator, StringSplitOptions.None);

            foreach (var directory in directories)
            {
                if (string.IsNullOrWhiteSpace(directory))
                {
                    continue;
                }

                // Trimming turns an entry such as " C:\Tools " into C:\Tools before the executable
                // name is appended.
                var candidate = Path.Combine(directory.Trim(), executableName);
                if (FileExistsSafe(candidate))
                {
                    return true;
                }
            }

            return false;
        }
        catch
        {
            return false;
        }
    }
}

/// <summary>
/// Declaration order sets the order of the list DetectInstalled returns.
/// </summary>
public enum SupportedTerminal
{
    WindowsTerminal,
    WezTerm,
    Alacritty,
    PowerShell
}

public enum CompatVerdictType
{
    Supported,
    NoSupportedTerminals,
    Inconclusive
}

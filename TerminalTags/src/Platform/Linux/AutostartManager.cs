/*
 * Turns launch at login on and off by writing or deleting a desktop entry in the XDG autostart
 * folder, and reports whether it is on. Enable copies the installed launcher entry from the data
 * home if one exists, otherwise it builds one from the resolved executable, and makes sure the
 * GNOME autostart key is present. Enable and Disable log to the shared diagnostic buffer and
 * return false on failure instead of throwing.
 */
using System;
using System.IO;
using System.Text;

namespace TerminalTags.Platform.Linux;

internal static class AutostartManager
{
    private const string DesktopId = "terminaltags.desktop";

    /// <summary>
    /// An unset or blank XDG_CONFIG_HOME falls back to the ApplicationData folder.
    /// </summary>
    private static string ConfigHome
    {
        get
        {
            string env = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
            if (!string.IsNullOrWhiteSpace(env))
                return env;
            return Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
        }
    }

    private static string DataHome
    {
        get
        {
            string env = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
            if (!string.IsNullOrWhiteSpace(env))
                return env;
            // This is the XDG default data home, ~/.local/share, used when XDG_DATA_HOME is unset
            // or blank.
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".local", "share");
        }
    }

    private static string AutostartFile => Path.Combine(ConfigHome, "autostart", DesktopId);
    private static string InstalledLauncher => Path.Combine(DataHome, "applications", DesktopId);

    /// <summary>
    /// Only the file's presence counts, so an entry that holds X-GNOME-Autostart-enabled=false
    /// still reads as enabled; any I/O error reads as disabled.
    /// </summary>
    public static bool IsEnabled
    {
        get
        {
            try
            {
                return File.Exists(AutostartFile);
            }
            catch
            {
                return false;
            }
        }
    }

    public static bool Enable()
    {
        try
        {
            // The autostart folder may not exist yet on a fresh profile, and the write below would
            // fail without it.
            Directory.CreateDirectory(Path.GetDirectoryName(AutostartFile)!);
            string content;
            if (File.Exists(InstalledLauncher))
            {
                content = File.ReadAllText(InstalledLauncher);
            }
            else
            {
                content = BuildDesktopEntry();
            }
            // The key is added only when no value for it exists at all, so an existing false is
            // kept. A newline is added first so the key does not join the last line.
            if (!content.Contains("X-GNOME-Autostart-enabled=", StringComparison.Ordinal))
            {
                if (!content.EndsWith("\n", StringComparison.Ordinal))
                    content += "\n";
                content += "X-GNOME-Autostart-enabled=true\n";
            }
            File.WriteAllText(AutostartFile, content);
            Diagnostics.DiagnosticLogBuffer.Shared.Add("info", "settings", "Launch at login enabled (autostart entry written).");
            return true;
        }
        catch (Exception ex)
        {
            Diagnostics.DiagnosticLogBuffer.Shared.Add("warn", "settings", "Failed to enable launch at login.", ex);
            return false;
        }
    }

    public static bool Disable()
    {
        try
        {
            // A missing file still counts as success, so calling Disable twice returns true both
            // times.
            if (File.Exists(AutostartFile))
                File.Delete(AutostartFile);
            Diagnostics.DiagnosticLogBuffer.Shared.Add("info", "settings", "Launch at login disabled (autostart entry removed).");
            return true;
        }
        catch (Exception ex)
        {
            Diagnostics.DiagnosticLogBuffer.Shared.Add("warn", "settings", "Failed to disable launch at login.", ex);
            return false;
        }
    }

    private static string BuildDesktopEntry()
    {
        // Exec is chosen in this order: the deb launcher, then APPIMAGE, then the running process
        // path, then the bare name.
        string exec = DebLauncher.Resolve()
                      ?? Environment.GetEnvironmentVariable("APPIMAGE");
        if (string.IsNullOrWhiteSpace(exec))
            exec = Environment.ProcessPath ?? "TerminalTags";

        var sb = new StringBuilder();
        sb.AppendLine("[Desktop Entry]");
        sb.AppendLine("Type=Application");
        sb.AppendLine("Name=Terminal Tags");
        sb.AppendLine("Comment=Pin a colored, named tag onto any window");
        // The value is quoted so that paths with spaces stay one argument.
        sb.AppendLine($"Exec=\"{exec}\"");
        sb.AppendLine("Icon=terminaltags");
        sb.AppendLine("Terminal=false");
        sb.AppendLine("Categories=Utility;");
        sb.AppendLine("X-GNOME-Autostart-enabled=true");
        return sb.ToString();
    }
}

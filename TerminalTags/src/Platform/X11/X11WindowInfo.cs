/*
 * Describes an X11 window and derives a display name and a terminal guess from its fields.
 */
namespace TerminalTags.Platform.X11;

public readonly record struct X11WindowInfo(
    nint Xid,
    string Title,
    string WmClass,
    string WmInstance,
    int Pid)
{
    /// <summary>
    /// A blank title falls back to the class, then to the hex id, so Xid 0x3a00007 gives "Window
    /// 0x3a00007".
    /// </summary>
    public string DisplayName => string.IsNullOrWhiteSpace(Title)
        ? string.IsNullOrWhiteSpace(WmClass)
            ? $"Window 0x{Xid.ToInt64():x}"
            : WmClass
        : Title;

    public bool LooksLikeTerminal
    {
        get
        {
            ReadOnlySpan<string> known = ["term", "konsole", "kitty", "alacritty", "wezterm", "tilix",
                "xterm", "rxvt", "foot", "ghostty", "terminator", "guake", "yakuake", "st-256color", "console"];
            var cl = WmClass.ToLowerInvariant();
            var ins = WmInstance.ToLowerInvariant();
            // Case-insensitive substring match on class or instance, so "term" also catches
            // "gnome-terminal".
            foreach (var k in known)
                if (cl.Contains(k) || ins.Contains(k)) return true;
            return false;
        }
    }
}

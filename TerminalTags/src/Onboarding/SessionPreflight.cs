using TerminalTags.Platform.X11;

namespace TerminalTags.Onboarding;

/// <summary>
/// Session facts for TerminalTags' onboarding — the X11 probe's facts, named instead of
/// passed around as loose bools.
///
/// On a Wayland session the picker sees only XWayland windows; a native-Wayland terminal
/// can never carry a tag, and the onboarding says so.
/// </summary>
internal readonly record struct SessionPreflight(
    bool IsWayland,
    bool X11Available,
    bool CanTag)
{
    /// <summary>Probes the current session via <see cref="WaylandDetection"/>.</summary>
    public static SessionPreflight Inspect()
    {
        SessionCapability capability = WaylandDetection.Probe();
        return new SessionPreflight(capability.IsWayland, capability.X11Available, capability.CanTag);
    }

    /// <summary>Projects an already-detected <see cref="SessionCapability"/> so the host does not probe twice.</summary>
    public static SessionPreflight From(SessionCapability capability) =>
        new(capability.IsWayland, capability.X11Available, capability.CanTag);

    /// <summary>
    /// The explainer for the session checkpoint: what tagging needs on this session.
    /// </summary>
    public string Explainer
    {
        get
        {
            // A missing X server is checked before Wayland, so a Wayland session with no XWayland
            // gets this text.
            if (!X11Available)
                return "Terminal Tags pins its labels through the X window system, and this session has no X server reachable. "
                     + "Start an X11 session, or turn on XWayland, and tagging is available with nothing else to set up.\n\n"
                     + "There is no permission to grant and nothing to install.";

            if (IsWayland)
                return "There is nothing to set up and no permission to grant.\n\n"
                     + "One thing to know: on a Wayland session Terminal Tags can tag terminals running under XWayland, "
                     + "and native-Wayland windows are invisible to it. Run a terminal in X11 mode and it becomes taggable:\n"
                     + "  kitty: set  linux_display_server x11  in kitty.conf\n"
                     + "  wezterm: set  enable_wayland = false  in wezterm.lua\n"
                     + "  alacritty / foot: launch with  WINIT_UNIX_BACKEND=x11  (or GDK_BACKEND=x11)\n\n"
                     + "Native-Wayland tagging arrives in a later release.";

            // Neither Wayland nor missing X: a plain X11 session where every window can be tagged.
            return "There is nothing to set up and no permission to grant. "
                 + "This is an X11 session, so every window on it can carry a tag.";
        }
    }
}

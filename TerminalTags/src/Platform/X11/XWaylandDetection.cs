using System;

namespace TerminalTags.Platform.X11;

/// <summary>
/// Wayland / XWayland session probing for Terminal Tags.
///
/// <para>
/// This answers a single question up front: can the tagging plugin actually run
/// in this session? It reports two related facts that the UI then translates
/// into behaviour:
/// </para>
///
/// <list type="bullet">
///   <item>
///     <description>
///     <b>Are we on Wayland at all?</b>
///     </description>
///   </item>
///   <item>
///     <description>
///     <b>Is an X server reachable at all?</b> That's the practical requirement
///     for forcing terminals to run under XWayland and for the per-terminal overrides
///     (<c>linux_display_server x11</c>, <c>WINIT_UNIX_BACKEND=x11</c>,
///     etc.) to actually take effect.
///     </description>
///   </item>
/// </list>
///
/// <para>
/// This does <i>not</i> try to detect the compositor.
/// </para>
/// </summary>
public static class WaylandDetection
{
    /// <summary>
    /// Inline copy describing why a terminal can't be tagged under native Wayland
    /// and what the user can do about it.
    /// </summary>
    public const string NativeWaylandHint =
        "This terminal is running in native Wayland mode, so it can't be tagged yet. " +
        "Run it in X11/XWayland mode to tag it:\n" +
        "  • kitty:   set  linux_display_server x11  in kitty.conf\n" +
        "  • wezterm: set  enable_wayland = false     in wezterm.lua\n" +
        "  • alacritty / foot: launch with  WINIT_UNIX_BACKEND=x11  (or GDK_BACKEND=x11)\n" +
        "Native-Wayland tagging arrives via per-compositor plugins in a later release.";

    /// <summary>
    /// Banner copy shown when XWayland (rather than outright blocking) is in
    /// play. Tagging works, but users may still hit per-terminal limitations on
    /// native Wayland.
    /// </summary>
    public const string WaylandSessionBanner =
        "Wayland session detected — tagging works for terminals running under " +
        "XWayland (X11). Native-Wayland windows aren't taggable yet.";

    /// <summary>
    /// Returns true when the current process looks like it lives in a Wayland
    /// desktop session: the <c>XDG_SESSION_TYPE=wayland</c> environment
    /// variable, or <c>WAYLAND_DISPLAY</c> being set.
    /// </summary>
    public static bool IsWaylandSession()
    {
        // The very first thing we look at is the env var the session sets — it's the
        // cheapest signal we have without touching the X connection at all.
        if (string.Equals(
            Environment.GetEnvironmentVariable("XDG_SESSION_TYPE"),
            "wayland",
            StringComparison.OrdinalIgnoreCase))
        {
            // The comparison ignores case, so "Wayland" also matches. Any other value, or an unset
            // variable, falls through to the WAYLAND_DISPLAY check instead of returning false.
            return true;
        }

        // Fallback: a Wayland compositor exports WAYLAND_DISPLAY (a display
        // socket name) regardless of whether there's also an Xwayland sidecar.
        return !string.IsNullOrWhiteSpace(
            Environment.GetEnvironmentVariable("WAYLAND_DISPLAY"));
    }

    /// <summary>
    /// Returns true when an X server is reachable for this process. We use
    /// <c>DISPLAY</c> rather than an actual connection probe because the probe
    /// must not require a live X session to construct.
    ///
    /// <para>
    /// Under XWayland the compositor sets <c>DISPLAY</c> alongside
    /// <c>WAYLAND_DISPLAY</c>, so this is the signal that
    /// "Wayland-with-XWayland works".
    /// </para>
    /// </summary>
    public static bool IsX11Available() =>
        !string.IsNullOrWhiteSpace(Environment.GetEnvironmentVariable("DISPLAY"));

    /// <summary>
    /// Composite capability the rest of the plugin can branch on: without an
    /// X server we can't tag anything.
    /// </summary>
    public static SessionCapability Probe()
    {
        // Both probes only read environment variables, so Probe never opens a connection. Its
        // result reflects the environment at the moment of the call.
        bool wayland = IsWaylandSession();
        // A DISPLAY made only of whitespace counts as unset. Every other value counts as a
        // reachable X server, even if nothing is listening on it.
        bool x11 = IsX11Available();

        // CanTag always equals x11 here. IsWayland never blocks tagging on its own; it only
        // chooses which advice AdvisoryHint returns.
        if (!x11)
        {
            // No X server reachable: every tagging method becomes unavailable.
            // IsWayland still tells us the kind of session the user is in.
            return new SessionCapability(IsWayland: wayland, X11Available: false, CanTag: false);
        }

        // Tagging works in any session that has X reachable.
        return new SessionCapability(IsWayland: wayland, X11Available: true, CanTag: true);
    }
}

/// <summary>
/// Immutable display-session capability snapshot.
/// </summary>
/// <param name="IsWayland">True when <c>$XDG_SESSION_TYPE</c> / <c>$WAYLAND_DISPLAY</c> indicate a Wayland session.</param>
/// <param name="X11Available">True when <c>$DISPLAY</c> is set (Xwayland counts).</param>
/// <param name="CanTag">Overall: can the plugin hope to tag a terminal at all?</param>
public readonly record struct SessionCapability(
    bool IsWayland,
    bool X11Available,
    bool CanTag)
{
    /// <summary>
    /// One-line, user-facing copy describing what the plugin expects.
    /// <b>null</b> when the session is unambiguously fine — no banner needed.
    /// </summary>
    public string? AdvisoryHint
    {
        // The hint is recomputed on each read from the three stored flags. It never depends on
        // CanTag.
        get
        {
            // X11Available decides the outcome before IsWayland is looked at: with no DISPLAY the
            // no-X-server text is returned whether or not the session is Wayland.
            if (X11Available)
            {
                // A plain X11 session with DISPLAY set gets no hint at all, so the UI shows
                // nothing in the common case.
                if (!IsWayland) return null;
                // Wayland with XWayland: tagging is supported, but say so now
                // rather than later via a surprising per-window verdict.
                return WaylandDetection.WaylandSessionBanner;
            }

            // This is also the text for a Wayland session with no Xwayland. In that case
            // WAYLAND_DISPLAY is set and DISPLAY is empty or whitespace.
            return "No X server is reachable, so window tagging is unavailable in this session. " +
                   "Start an X11 session (or enable XWayland) to use Terminal Tags.";
        }
    }
}

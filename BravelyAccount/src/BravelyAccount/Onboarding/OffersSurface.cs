namespace BravelyAccount.Onboarding;

/// <summary>
/// One reason the offers surface was opened. Wire value on
/// <c>checkout.*</c> events is the serial name, never the .NET name.
/// </summary>
public enum OffersOrigin
{
    /// <summary>Trial chooser (first run, idle free tier, or a continuing trial who ran down).</summary>
    Chooser,
    /// <summary>Trial-end nudge, reached by way of the chooser.</summary>
    Nudge,
    /// <summary>Paid subscription's own wall (the expiry chooser opens it directly).</summary>
    Expiry,
    /// <summary>Free chip's chooser.</summary>
    Chip,
    /// <summary>Post-trial final wall.</summary>
    Final,
    /// <summary>
    /// The host's settings window, via the app-bound surface reserved from
    /// the service row and carrying its authored skip (the desktop's
    /// <c>CheckoutParams.InAppSurface</c> route, AS-15). Foreground: the host
    /// installs the pending card, opens the window, and the offers surface
    /// comes up on the window's own slot. Never returns to the chooser.
    /// </summary>
    InApp,
    /// <summary>
    /// The host's own controls, no onboarding screen at all: Settings' Go Pro
    /// item, the tray item, a deep link. The host opens
    /// it directly and routes its decline to its own window.
    /// </summary>
    Direct,
}

/// <summary>Stable wire vocabulary for <see cref="OffersOrigin"/>.</summary>
public static class OffersOriginExtensions
{
    /// <summary>
    /// These strings are a wire contract and must not be renamed together with the enum members. An
    /// undefined value falls back to "chooser".
    /// </summary>
    public static string WireValue(this OffersOrigin origin) => origin switch
    {
        OffersOrigin.Chooser => "chooser",
        OffersOrigin.Nudge => "nudge",
        OffersOrigin.Expiry => "expiry",
        OffersOrigin.Chip => "chip",
        OffersOrigin.Final => "final",
        OffersOrigin.InApp => "in_app",
        OffersOrigin.Direct => "direct",
        _ => "chooser"
    };

    /// <summary>
    /// Whether a back cue is shown. Only the chooser, nudge and expiry
    /// origins show one.
    /// </summary>
    public static bool ShowsBack(this OffersOrigin origin) => origin switch
    {
        OffersOrigin.Chip => false,
        OffersOrigin.Final => false,
        OffersOrigin.InApp => false,
        OffersOrigin.Direct => false,
        _ => true,
    };

    /// <summary>
    /// Whether the modal grows a close cue. The chip's origins alone: a
    /// paying user's tray must close and keep its hamburger. Every other
    /// origin declines back to a surface and leaves by Quit.
    /// </summary>
    public static bool ShowsClose(this OffersOrigin origin) => origin is OffersOrigin.Chip or OffersOrigin.InApp;

    /// <summary>Quit shows on every origin except the chip's and the in-app one.</summary>
    public static bool ShowsQuit(this OffersOrigin origin) => origin is not OffersOrigin.Chip and not OffersOrigin.InApp;

    /// <summary>
    /// Which screen a decline routes to. Null for the final wall, the in-app
    /// and the direct origins, which have no screen behind them, so a Not now
    /// closes out.
    /// </summary>
    public static string? BackTarget(this OffersOrigin origin) => origin switch
    {
        OffersOrigin.Chooser => "chooser",
        OffersOrigin.Nudge => "nudge",
        OffersOrigin.Expiry => "expiry",
        OffersOrigin.Chip => "app",
        _ => null,
    };
}

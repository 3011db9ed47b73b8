namespace BravelyAccount.Onboarding;

/// <summary>
/// The OS facts the offers surface renders per card, carried as plain values
/// by the desktop host's <c>DesktopVersionInfo</c>: flavor line, <c>current_platform</c>
/// label, asset target. Nothing here resolves an OS or picks a download; that
/// stays on the host side of the boundary.
/// A non-desktop host passes <c>null</c> and every <c>desktop_flavor</c>
/// window falls through to the card's body (the two-flavor contract).
/// </summary>
public enum DesktopPlatform
{
    /// <summary>
    /// Unspecified is first, so an unset platform never names a real one. Both extension switches
    /// map by name, and All lists the three real members.
    /// </summary>
    Unspecified,
    Mac,
    Windows,
    Linux
}

/// <summary>
/// The documented build-manifest target each platform downloads:
/// <c>{base}/download/build/{app}/{version}/{target}/release</c>,
/// <c>target in {mac,windows,linux}</c>. Cross-platform builds fall back to
/// the host OS server-side.
/// </summary>
public static class DesktopPlatformExtensions
{
    /// <summary>
    /// "desktop" is reached only by a value cast from outside the three members.
    /// </summary>
    public static string TargetPlatformValue(this DesktopPlatform platform) => platform switch
    {
        DesktopPlatform.Mac => "mac",
        DesktopPlatform.Windows => "windows",
        DesktopPlatform.Linux => "linux",
        _ => "desktop",
    };

    /// <summary>
    /// The human name the <c>current_platform</c> runtime value carries,
    /// the comparison side for <c>type: current_platform, is: true</c>.
    /// </summary>
    public static string Label(this DesktopPlatform platform) => platform switch
    {
        DesktopPlatform.Mac => "Mac",
        DesktopPlatform.Windows => "Windows",
        DesktopPlatform.Linux => "Linux",
        _ => string.Empty,
    };

    /// <summary>The closed set, shared by the render layers and the policy's callers.</summary>
    public static readonly IReadOnlyList<DesktopPlatform> All = [DesktopPlatform.Mac, DesktopPlatform.Windows, DesktopPlatform.Linux];
}

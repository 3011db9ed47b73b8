namespace TerminalTags.Services.Updates;

// The manage_pro_stable_downgrade defect, the product stance
// decided for beta and the published contract.
//
// Beta and Stable are two separately supported update channels following the
// same Velopack contract. Switching between them never downgrades. The update
// system moves forward along a release line, never backward across the
// beta/stable boundary:
//   * Beta -> Stable moves forward only once Stable's version >= the beta's.
//   * Stable -> Beta moves forward only once the beta version > Stable's.
// A mismatched cross-channel target is rejected, not downgraded.
//
// The UpdateManager is built with AllowVersionDowngrade = false below, so
// Velopack itself rejects any release whose version is not strictly greater
// than the installed one. That is the enforcement. This policy carries the
// decision that Velopack cannot see: WHICH channel the user wants.
public static class UpdateChannelPolicy
{
    /// <summary>
    /// Always off. A lower-versioned release never installs, so the process can
    /// never restart into an older shell. This is the enforcement half, and it
    /// is what makes the RestartToApplyStaged install path safe: even a
    /// mis-gated click cannot reach a downgrade.
    /// </summary>
    public const bool AllowVersionDowngrade = false;

    /// <summary>
    /// Resolves a released-release choice to a concrete channel.
    ///
    /// A release that recorded "Beta releases? Yes/No" knows exactly what it
    /// wants and is never second-guessed.
    ///
    /// A 0.9.54-era build predates that choice: it records nothing, and is which
    /// channel it is by what Velopack installed. Pass that install's version as
    /// <paramref name="installedIsPrerelease"/>. Null there means even the
    /// install cannot be read, and the result is then null too.
    /// </summary>
    public static bool? Resolve(bool? recordedChoice, bool? installedIsPrerelease)
        => recordedChoice ?? installedIsPrerelease;

    /// <summary>
    /// Whether a concrete version string is a prerelease. Null when it cannot
    /// be read at all, which a caller must treat as unknowable rather than
    /// stable. Build metadata after '+' is ignored.
    /// </summary>
    public static bool? IsPrerelease(string version)
    {
        // Null, empty or whitespace input is unknowable, not stable, so it yields null and Resolve
        // can fall back further.
        if (string.IsNullOrWhiteSpace(version))
        {
            return null;
        }

        var value = version.Trim();
        var build = value.IndexOf('+');
        if (build >= 0)
        {
            // Build metadata is cut first so a '-' inside it is not read as a prerelease marker:
            // 1.0.0+a-b is stable.
            value = value[..build];
        }

        // A dash at index 0 or as the last character carries no label, so "-beta" and "1.0.0-"
        // both count as not prerelease.
        var dash = value.IndexOf('-');
        return dash > 0 && dash < value.Length - 1;
    }
}

namespace BravelyAccount;

/// <summary>
/// Where the app should send the user after the launch-time session restore.
/// </summary>
public enum LaunchRoute
{
    /// <summary>Main app window (signed in + entitled).</summary>
    App = 0,

    /// <summary>Sign-in window (no usable session, or signed in but not entitled).</summary>
    SignIn = 1,
}

/// <summary>
/// Pure decision logic shared by the Sign-In page and launch path of the
/// consumer apps.
/// </summary>
/// <remarks>
/// Only a user who is both signed in and entitled is routed to the app
/// window; every other combination goes to the sign-in window.
/// </remarks>
public static class BravelyLaunchRouter
{
    /// <summary>
    /// Route for the pure decision, given whether the restore produced a
    /// usable session and whether the user is entitled.
    /// </summary>
    public static LaunchRoute Route(bool isSignedIn, bool isEntitled)
        => isSignedIn && isEntitled ? LaunchRoute.App : LaunchRoute.SignIn;

    /// <summary>
    /// Convenience overload that derives <c>isSignedIn</c> from
    /// <see cref="RestoreResult.IsUsableSession"/>.
    /// </summary>
    public static LaunchRoute Route(RestoreResult restore, bool isEntitled)
    {
        // A null restore throws rather than being treated as "no session", so callers must pass
        // the real restore outcome.
        ArgumentNullException.ThrowIfNull(restore);
        // Both overloads go through one rule: being entitled without a usable session still routes
        // to sign-in.
        return Route(restore.IsUsableSession, isEntitled);
    }
}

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

    /// <summary>The first-run welcome (never signed in here before).</summary>
    Welcome,

    /// <summary>The guided experience steps (signed in, onboarding not finished).</summary>
    Experience,

    /// <summary>No access answer yet: hold until one arrives.</summary>
    Hold,

    /// <summary>The offers (signed in, no usable access).</summary>
    ShowOffers,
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

    /// <summary>
    /// The launch decision from everything known at launch: hold while access is unanswered;
    /// without a usable session the welcome on a first run, else sign-in; then the experience
    /// until onboarding has completed; then the app for an entitled user and sign-in otherwise.
    /// </summary>
    public static LaunchRoute Route(ref LaunchInputs inputs)
    {
        if (!inputs.AccessResolved) return LaunchRoute.Hold;
        if (!inputs.IsSignedIn || inputs.SessionStorageUnavailable)
            return inputs.FirstRunCompleted ? LaunchRoute.SignIn : LaunchRoute.Welcome;
        if (inputs.ConsentConfirmationRequired) return LaunchRoute.SignIn;
        if (inputs.HasExperienceSteps && !inputs.OnboardingCompleted) return LaunchRoute.Experience;
        return Route(inputs.IsSignedIn, inputs.IsEntitled);
    }

    /// <summary>Whether the route is the sign-in window.</summary>
    public static bool IsSignIn(LaunchRoute route) => route == LaunchRoute.SignIn;

    /// <summary>
    /// Where a signed-in user goes: the experience until onboarding has completed (when there are
    /// steps), a hold while access is unknown, the app with usable access, the offers otherwise.
    /// </summary>
    public static LaunchRoute RouteAfterAuth(Onboarding.AccessState access, Onboarding.OnboardingState state, bool hasSteps)
    {
        ArgumentNullException.ThrowIfNull(state);
        if (hasSteps && !state.OnboardingCompleted) return LaunchRoute.Experience;
        if (access.Kind is Onboarding.AccessStateKind.Unknown or Onboarding.AccessStateKind.ReconnectRequired) return LaunchRoute.Hold;
        return access.IsUsable ? LaunchRoute.App : LaunchRoute.ShowOffers;
    }

    /// <summary>An entitled user may skip any experience step.</summary>
    public static bool ExperienceStepsAreOptional(Onboarding.AccessState access) =>
        access.Kind == Onboarding.AccessStateKind.Entitled;
}

using System;
using BravelyAccount.Onboarding;

namespace TerminalTags.Onboarding;

/// <summary>What the launch gate should do.</summary>
internal enum LaunchGateDecision
{
    /// <summary>Continue startup: start tagging, build the panel, attach windows.</summary>
    Proceed,

    /// <summary>Do not start tagging. Wait for a live entitlement answer.</summary>
    Hold,
}

/// <summary>
/// Decides whether the app may start tagging at launch, combining the first-run flag, the
/// sign-in state, the entitlement answer and the cached unlock.
/// </summary>
internal static class LaunchGate
{
    /// <summary>What the user sees inside the window while access can't be confirmed.</summary>
    public const string HoldMessage = "We can't confirm your access right now.";

    /// <summary>Label for the re-check control on the hold screen.</summary>
    public const string TryAgain = "Try again";

    /// <summary>Text shown in the signed-in but not-yet-answered state.</summary>
    public const string Checking = "Checking your account…";

    /// <summary>
    /// Combines the persisted first-run flag with the entitlement answer.
    ///
    /// The cached unlock only counts while the answer is not Unpaid. When entry is still not
    /// allowed, the gate holds until an answer has arrived.
    /// </summary>
    public static LaunchGateDecision Decide(
        bool firstRunCompleted,
        bool isSignedIn,
        AccessState access,
        bool cachedUnlock,
        bool answered)
    {
        // First run and signed-out users always proceed.
        if (!firstRunCompleted || !isSignedIn) return LaunchGateDecision.Proceed;

        // An Unpaid answer overrides the cached unlock, so a stale cache cannot let that user in.
        bool localUnlock = cachedUnlock && access.Kind != AccessStateKind.Unentitled;
        if (TerminalTagsExperience.AppEntryAllowed(access, localUnlock)) return LaunchGateDecision.Proceed;

        // Once an answer has arrived, startup goes on even when entry is refused; only the wait
        // for an answer holds.
        return answered ? LaunchGateDecision.Proceed : LaunchGateDecision.Hold;
    }

    /// <summary>
    /// The longest the access check may take before the window switches from a spinner to
    /// <see cref="HoldMessage"/>.
    /// </summary>
    public static readonly TimeSpan Ceiling = TimeSpan.FromSeconds(3);
}

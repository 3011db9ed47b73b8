namespace BravelyAccount.Onboarding;

/// <summary>
/// When the trial-end nudge may appear. Deliberately one policy shared by
/// every app, so the trigger, the cooldown and the per-session latch cannot
/// drift between surfaces.
/// </summary>
public static class NudgePolicy
{
    /// <summary>
    /// Floor against a nudge inside the first launch a trial grants; the value
    /// a backend that sends no cadence runs on. Overridable per offer by
    /// <see cref="Offer.ResolvedOfferScreens.NudgeCadence.MinHoursIn"/>.
    /// </summary>
    public static readonly TimeSpan MinimumTrialAge = TimeSpan.FromHours(4);

    /// <summary>
    /// Spacing between nudges; the value a backend that sends no cadence runs on.
    /// </summary>
    public static readonly TimeSpan MinimumGap = TimeSpan.FromHours(4);

    /// <summary>One-per-session latch, then the trial window, then the cooldown.</summary>
    public static bool ShouldShow(
        DateTimeOffset now,
        DateTimeOffset? trialStartedAt,
        DateTimeOffset? lastNudgeAt,
        bool shownThisSession)
        => ShouldShow(now, trialStartedAt, lastNudgeAt, shownThisSession, cadence: null);

    /// <summary>
    /// The checks run in this order: session latch, then trial age, then gap. With no cadence and a
    /// trial started at 10:00, the earliest nudge is 14:00. A nudge last shown at 15:00 blocks any
    /// further nudge until 19:00.
    /// </summary>
    public static bool ShouldShow(
        DateTimeOffset now,
        DateTimeOffset? trialStartedAt,
        DateTimeOffset? lastNudgeAt,
        bool shownThisSession,
        Offer.ResolvedOfferScreens.NudgeCadence? cadence)
    {
        // "One explicit nudge per session": the panel is shown once, not once
        // per system wake from sleep. The caller flips
        // <paramref name="shownThisSession"/> when it shows, and a new
        // flag for the next app launch.
        if (shownThisSession)
            return false;
        // No recorded trial start means no nudge at all, whatever the other inputs say.
        if (trialStartedAt is not { } started)
            return false;
        if (now - started < Window(cadence?.MinHoursIn, MinimumTrialAge))
            return false;
        // A first nudge, with no earlier timestamp, skips the gap check entirely.
        if (lastNudgeAt is { } last && now - last < Window(cadence?.MinGapHours, MinimumGap))
            return false;
        return true;
    }

    /// <summary>The offer's hours, else the built-in window.</summary>
    private static TimeSpan Window(double? hours, TimeSpan builtIn) =>
        Offer.OfferScreens.Hours(hours) is { } value
            ? TimeSpan.FromHours(value)
            : builtIn;
}

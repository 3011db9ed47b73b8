using System;
using BravelyAccount.Onboarding;

namespace TerminalTags.Onboarding;

/// <summary>
/// Reconciles a loaded onboarding state at startup:
/// <list type="bullet">
///   <item><description>An <c>OnboardingCompleted = true</c> with nothing ever recorded (no
///       <c>StartedAt</c>, no completed, no skipped step) was set by a seed, not by the user;
///       it is wiped, together with its current step, so the user gets a full first run.</description></item>
///   <item><description>A completed tag demo is promoted to <c>FirstRunCompleted = true</c>.</description></item>
/// </list>
/// </summary>
internal static class OnboardingStateMigration
{
    /// <summary>
    /// Reconciles the loaded state against the tag-demo completion.
    /// Returns <paramref name="loaded"/> unchanged when there is nothing to change.
    /// </summary>
    public static OnboardingState Apply(OnboardingState loaded, bool hasCompletedTagDemo)
    {
        ArgumentNullException.ThrowIfNull(loaded);

        // Computed from the loaded state before anything changes.
        bool wasSeedMisread = WasMarkedCompleteBySeed(loaded);
        // Completion is the persisted first-run flag or a completed tag demo.
        bool completed = loaded.FirstRunCompleted || hasCompletedTagDemo;

        // Leaves the state untouched unless it is a seed or the tag demo newly sets the first-run
        // flag.
        if (!wasSeedMisread && loaded.FirstRunCompleted == completed) return loaded;

        // Only the first-run flag may be raised here; it is never cleared, since completion
        // already includes the loaded value.
        return loaded with
        {
            FirstRunCompleted = completed,
            OnboardingCompleted = loaded.OnboardingCompleted && !wasSeedMisread,
            // A seed-misread state has no real current step either.
            CurrentStep = wasSeedMisread ? null : loaded.CurrentStep,
        };
    }

    /// <summary>
    /// The seed pattern: flag set, never started, nothing recorded. A user who finished has
    /// <c>CompletedStepIds</c> entries; a user who skipped has skips — so this cannot fire on
    /// a real user.
    /// </summary>
    public static bool WasMarkedCompleteBySeed(OnboardingState state) =>
        state is { OnboardingCompleted: true, StartedAt: null }
        && state.CompletedStepIds.Count == 0
        && state.SkippedStepIds.Count == 0;
}

namespace BravelyAccount.Onboarding;

/// <summary>How one onboarding run ended and how many steps it skipped.</summary>
/// <param name="Outcome">How the run ended.</param>
/// <param name="Duration">How long the run took.</param>
/// <param name="SkippedCount">How many steps were skipped.</param>
public readonly record struct OnboardingResult(OnboardingRunOutcome Outcome, System.TimeSpan Duration, int SkippedCount);

namespace BravelyAccount.Onboarding
{
    /// <summary>A single step's verdict back to the runner.</summary>
    public enum ExperienceStepOutcome
    {
        /// <summary>Finished normally — play the success beat, advance.</summary>
        Completed,
        /// <summary>Deliberately skipped (e.g. not granted) — record it, advance, no beat.</summary>
        Skipped,
        /// <summary>User left mid-step — end the run, no beat.</summary>
        Aborted,
    }
}

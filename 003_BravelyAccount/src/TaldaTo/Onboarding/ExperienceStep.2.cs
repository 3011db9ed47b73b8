namespace TaldaTo.Onboarding
{
    /// <summary>The four step kinds the experience runner executes in order.</summary>
    public enum ExperienceStepKind
    {
        /// <summary>
        /// Card is the first member, so a default-initialised kind reads as Card rather than as an
        /// unset value.
        /// </summary>
        Card,
        Guided,
        Permission,
        CrossDevice,
    }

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

using System;
using System.Collections.Generic;

namespace BravelyAccount.Onboarding;

/// <summary>
/// Everything a rendered step template needs, other than the steps themselves —
/// where the anchor is, how far through the flow this is, and which app is being
/// consented to.
/// </summary>
public readonly record struct ExperienceStepContext(
    ExperienceStep Step,
    int Index,
    int Count,
    AnchorRect? Anchor,
    string AppName,
    string AppSlug,
    bool Optional = false)
{
    /// <summary>The progress line for this step.</summary>
    public string ProgressText => OnboardingCopy.StepProgress(Index, Count);

    /// <summary>
    /// The message shown once this step has been done, if any.
    /// </summary>
    public string SuccessMessage { get; init; }

    /// <summary>
    /// Figures, other than <see cref="Anchor"/>, that the card must stay clear of.
    /// Empty unless set.
    /// </summary>
    public IReadOnlyList<AnchorRect> KeepClear { get; init; } = Array.Empty<AnchorRect>();
}

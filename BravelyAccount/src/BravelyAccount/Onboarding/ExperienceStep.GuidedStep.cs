using System;
using System.Collections.Generic;
using System.Linq;

namespace BravelyAccount.Onboarding;

/// <summary>
/// A teachable moment the tour follows. The anchor and the signal that ends the
/// wait are required; a blank signal is rejected at construction.
/// </summary>
public sealed record GuidedExperienceStep : ExperienceStep
{
    internal GuidedExperienceStep(
        string id,
        string title,
        string ask,
        AnchorRef anchor,
        string signal,
        HotkeyRef hotkey,
        string? success = null,
        IReadOnlyList<AnchorRef>? keepClear = null)
        : base(id, title, optional: false)
    {
        // Only the signal is checked at construction; the anchor is taken as given, with no check
        // on whether it has a value.
        ArgumentException.ThrowIfNullOrWhiteSpace(signal);

        Ask = ask ?? string.Empty;
        Anchor = anchor;
        Signal = signal;
        Hotkey = hotkey;
        // A whitespace-only success line is stored as null, so callers need only test for null.
        Success = string.IsNullOrWhiteSpace(success) ? null : success;
        // The list is copied into a new array, so later changes to the caller's list do not reach
        // the step; anchors with no value are dropped, and a null list becomes empty.
        KeepClear = keepClear is null ? Array.Empty<AnchorRef>() : keepClear.Where(a => a.HasValue).ToArray();
    }

    /// <summary>
    /// A null ask is stored as an empty string.
    /// </summary>
    public string Ask { get; }

    /// <summary>The one anchor the bubble points at.</summary>
    public AnchorRef Anchor { get; }

    /// <summary>Anchors the placement must keep clear; entries without a value
    /// are dropped.</summary>
    public IReadOnlyList<AnchorRef> KeepClear { get; }

    /// <summary>Detection event name the runner subscribes to to complete the step.</summary>
    public string Signal { get; }

    public HotkeyRef Hotkey { get; }

    /// <summary>Closing confirmation played after detection, when the step carries one;
    /// null leaves the runner to advance on the signal alone.</summary>
    public string? Success { get; }

    public override ExperienceStepKind Kind => ExperienceStepKind.Guided;
}

using BravelyAccount.Onboarding;

namespace TerminalTags.Gtk;

/// <summary>
/// Wraps an onboarding host and adds rounded spotlight corners for one anchor.
/// The host logic depends only on the painter seam, so it is testable without
/// initializing a toolkit.
/// </summary>
internal sealed class RoundedAnchorOnboardingHost(
    IOnboardingHost inner,
    string anchorId,
    double controlCornerRadius,
    ISpotlightCornerPainter corners) : IOnboardingHost
{
    public void Resize(OnboardingStepSize size) => inner.Resize(size);

    public Task<ExperienceStepOutcome> PresentAsync(
        ExperienceStepContext context,
        CancellationToken ct)
    {
        // Only the configured guided step with a non-empty anchor frame gets rounded corners; all
        // other steps pass straight through.
        if (context.Step is GuidedExperienceStep guided
            && string.Equals(guided.Anchor.Id, anchorId, StringComparison.Ordinal)
            && context.Anchor is { IsEmpty: false } anchor)
        {
            return PresentRoundedAsync(context, anchor, ct);
        }
        return inner.PresentAsync(context, ct);
    }

    public Task ShowSuccessBeatAsync(
        ExperienceStepContext context,
        CancellationToken ct) =>
        inner.ShowSuccessBeatAsync(context, ct);

    /// <summary>
    /// For the configured anchor, the frame is reported without its corner radius.
    /// </summary>
    public AnchorRect? AnchorFrame(AnchorRef anchor)
    {
        var frame = inner.AnchorFrame(anchor);
        if (frame is not { } value || !string.Equals(anchor.Id, anchorId,
            StringComparison.Ordinal)) return frame;
        // Zeroing the radius makes the native scrim cut a square hole, which the corner fills then
        // round off.
        return value with { CornerRadius = 0 };
    }

    public void Dismiss()
    {
        // Corners are hidden before dismissing so they never outlive the scrim they sit on.
        corners.Hide();
        inner.Dismiss();
    }

    private async Task<ExperienceStepOutcome> PresentRoundedAsync(
        ExperienceStepContext context,
        AnchorRect anchor,
        CancellationToken ct)
    {
        corners.Show(anchor, controlCornerRadius);
        try
        {
            return await inner.PresentAsync(context, ct).ConfigureAwait(false);
        }
        finally
        {
            // Hiding in finally removes the corners even when presentation is cancelled or throws.
            corners.Hide();
        }
    }
}

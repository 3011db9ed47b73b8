namespace BravelyAccount.Onboarding;

/// <summary>
/// A step that hands the user across to the phone or laptop half. <see cref="Context"/>
/// names the handoff scenario (defaulting to "companion") so the same step kind can be
/// specialized by what brought the user here without a separate kind per scenario.
/// </summary>
public sealed record CrossDeviceExperienceStep : ExperienceStep
{
    internal CrossDeviceExperienceStep(string id, string title, CrossDeviceTarget target, string context, string? detail = null)
        : base(id, title, optional: false)
    {
        Target = target;
        // A blank context falls back to "companion", so Context is never empty; for example, "  "
        // becomes "companion".
        Context = string.IsNullOrWhiteSpace(context) ? "companion" : context;
        // Whitespace-only detail becomes null, so null alone means there is no detail.
        Detail = string.IsNullOrWhiteSpace(detail) ? null : detail;
    }

    public string? Detail { get; }

    public CrossDeviceTarget Target { get; }

    public string Context { get; }

    public override ExperienceStepKind Kind => ExperienceStepKind.CrossDevice;
}

namespace BravelyAccount.Onboarding;

/// <summary>
/// A content-only step: a card with no user input and no branching.
/// </summary>
public sealed record CardExperienceStep : ExperienceStep
{
    /// <summary>
    /// Optional is always passed as false here; the Card factory sets the real value afterwards.
    /// </summary>
    internal CardExperienceStep(string id, string title, string body, string? illustration)
        : base(id, title, optional: false)
    {
        // A null body is stored as empty, so readers never see null.
        Body = body ?? string.Empty;
        Illustration = illustration;
    }

    public string Body { get; }

    /// <summary>Bundled image or animation reference, if any.</summary>
    public string? Illustration { get; }

    public override ExperienceStepKind Kind => ExperienceStepKind.Card;
}

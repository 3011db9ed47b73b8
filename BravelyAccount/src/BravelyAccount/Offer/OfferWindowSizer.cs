using System.Diagnostics.CodeAnalysis;

namespace BravelyAccount.Offer;

/// <summary>
/// An immutable window size (pure-data helper result) with value equality and
/// <c>Deconstruct</c>.
/// </summary>
public readonly record struct OfferWindowSize(double Width, double Height);

/// <summary>
/// Pure shared window-preferred-size policy for every Bravely offer shell. It is a
/// PREFERRED size only: consumers keep their own MinWidth/MinHeight, minimize/maximize affordances,
/// and state-transition resize mechanisms. The same arithmetic must run at first present and on
/// every shell restore.
/// </summary>
public static class BravelyOfferWindowSizer
{
    public const double NaturalWidth = 1228d;
    public const double NaturalHeight = 960d;
    public const double MinWidth = 640d;
    public const double MinHeight = 480d;
    public const double WorkAreaFraction = 0.92d;
    public const double WidthCapFraction = 0.95d;
    public const double MinScale = 0.5d;
    public const double MaxScale = 3d;

    /// <summary>
    /// The sign-in step's compact preferred size: narrower than the offer and taller
    /// than wide, because the sign-in form is the dominant element.
    /// </summary>
    public const double SignInNaturalWidth = 520d;
    public const double SignInNaturalHeight = 600d;

    /// <summary>
    /// The preferred window size for a work area and the step it will host, using the package
    /// natural size for the offer step. Non-finite or non-positive work-area dimensions fall back
    /// to a fixed size instead of expanding beyond unknown display bounds.
    /// </summary>
    public static OfferWindowSize Preferred(
        double workAreaWidth,
        double workAreaHeight,
        OfferWindowStep step)
    {
        if (step == OfferWindowStep.SignIn)
            return SignInPreferred(workAreaWidth, workAreaHeight);

        return OfferPreferred(workAreaWidth, workAreaHeight, NaturalWidth, NaturalHeight);
    }

    /// <summary>
    /// Per-step work-area-aware preferred size using the shell's own natural size for the offer step.
    /// </summary>
    public static OfferWindowSize Preferred(
        double workAreaWidth,
        double workAreaHeight,
        OfferWindowStep step,
        double naturalWidth,
        double naturalHeight)
    {
        if (step == OfferWindowStep.SignIn)
            return SignInPreferred(workAreaWidth, workAreaHeight);

        return OfferPreferred(workAreaWidth, workAreaHeight, naturalWidth, naturalHeight);
    }

    [Obsolete("Login-first cutover D3 v1.2: window sizing is PER-STEP — call Preferred(workAreaWidth, workAreaHeight, OfferWindowStep.SignIn | OfferWindowStep.Offer). This alias returns the OFFER-step size.")]
    public static OfferWindowSize Preferred(double workAreaWidth, double workAreaHeight) =>
        OfferPreferred(workAreaWidth, workAreaHeight, NaturalWidth, NaturalHeight);

    [Obsolete("Login-first cutover D3 v1.2: window sizing is PER-STEP — call Preferred(workAreaWidth, workAreaHeight, OfferWindowStep.SignIn | OfferWindowStep.Offer, naturalWidth, naturalHeight). This alias returns the OFFER-step size.")]
    public static OfferWindowSize Preferred(
        double workAreaWidth,
        double workAreaHeight,
        double naturalWidth,
        double naturalHeight) =>
        OfferPreferred(workAreaWidth, workAreaHeight, naturalWidth, naturalHeight);

    /// <summary>
    /// The SIGN-IN step's preferred size: the compact 520x600 frame clamped to the
    /// work area with NO 640 floor (that floor is the offer's card geometry, not sign-in's).
    /// </summary>
    private static OfferWindowSize SignInPreferred(double workAreaWidth, double workAreaHeight)
    {
        var width = Degenerate(workAreaWidth) ? SignInNaturalWidth : Math.Min(SignInNaturalWidth, workAreaWidth);
        var height = Degenerate(workAreaHeight) ? SignInNaturalHeight : Math.Min(SignInNaturalHeight, workAreaHeight);
        return new OfferWindowSize(width, height);
    }

    /// <summary>
    /// The OFFER step's work-area/natural-size policy: height 92% of the work area with a 480
    /// floor; width capped at the natural width and 95% of the work area with a 640 floor; both
    /// never larger than the work area.
    /// </summary>
    private static OfferWindowSize OfferPreferred(
        double workAreaWidth,
        double workAreaHeight,
        double naturalWidth,
        double naturalHeight)
    {
        double preferredHeight;
        if (Degenerate(workAreaHeight))
        {
            preferredHeight = MinHeight;
        }
        else
        {
            preferredHeight = Math.Max(workAreaHeight * WorkAreaFraction, MinHeight);
            preferredHeight = Math.Min(preferredHeight, workAreaHeight);
        }

        double preferredWidth;
        if (Degenerate(workAreaWidth))
        {
            preferredWidth = MinWidth;
        }
        else
        {
            preferredWidth = Math.Min(naturalWidth, workAreaWidth * WidthCapFraction);
            preferredWidth = Math.Max(preferredWidth, MinWidth);
            preferredWidth = Math.Min(preferredWidth, workAreaWidth);
        }

        return new OfferWindowSize(preferredWidth, preferredHeight);
    }

    /// <summary>The window step an onboarding step size is drawn at.</summary>
    public static OfferWindowStep ToWindowStep(Onboarding.OnboardingStepSize size) => size switch
    {
        Onboarding.OnboardingStepSize.Welcome => OfferWindowStep.Welcome,
        Onboarding.OnboardingStepSize.Chooser => OfferWindowStep.TrialPicker,
        Onboarding.OnboardingStepSize.Experience => OfferWindowStep.Guided,
        _ => OfferWindowStep.Offer,
    };

    private static bool Degenerate(double value) => double.IsNaN(value) || value <= 0d;
}

/*
 * Declares run outcomes, step sizes and post-auth destinations; in each enum the first member
 * listed is its default value.
 */
namespace BravelyAccount.Onboarding
{
    public enum OnboardingRunOutcome
    {
        Completed,
        Empty,
        Aborted,
    }

    public enum OnboardingStepSize
    {
        Welcome,
        Chooser,
        Experience,
        Offers,
    }

    public enum PostAuthDestination
    {
        Experience,
        App,
        TrialChooser,
        Hold,
    }
}

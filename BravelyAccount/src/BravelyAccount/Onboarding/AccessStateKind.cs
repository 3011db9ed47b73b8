/*
 * Lists the account access states; Unknown, listed first, is the default value.
 */
namespace BravelyAccount.Onboarding
{
    public enum AccessStateKind
    {
        Unknown,
        Entitled,
        TrialActive,
        TrialExpired,
        OnboardingPass,
        Unentitled,
        ReconnectRequired,
    }
}

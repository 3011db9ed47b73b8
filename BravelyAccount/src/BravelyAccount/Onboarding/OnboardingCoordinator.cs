/*
 * Declares money surfaces and the choices offered on trial screens; None is the default surface.
 */
namespace BravelyAccount.Onboarding
{
    public enum MoneySurface { None, TrialChooser, ExpiryChooser, FinalWall }

    public enum TrialNudgeChoice { Plans, KeepTrying }

    public enum TrialExpiryChoice { SeeOffers, Extend }

    public enum TrialChooserChoice { SeeOffers, TryNow, ClaimGift }
}

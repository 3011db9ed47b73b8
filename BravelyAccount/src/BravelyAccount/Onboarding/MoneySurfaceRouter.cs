using BravelyAccount.Offer;

namespace BravelyAccount.Onboarding;

/// <summary>
/// Which money screen a resolved state should route to. Each state 1, 4a-4c
/// reaches by design route here; the host owns only how to present the chosen
/// surface. Hold and the signed-out/connection leaves host their own mode. 8a
/// is expressed by the chooser's skip config, not a separate surface.
/// </summary>
public static class MoneySurfaceRouter
{
    /// <summary>
    /// Only Unentitled, OnboardingPass and TrialExpired route to a surface; every other state
    /// yields None.
    /// </summary>
    public static MoneySurface For(AccessState access) => access.Kind switch
    {
        // First run and idle free tier: the fresh chooser. No trial has
        // started, so there is nothing to extend.
        AccessStateKind.Unentitled => MoneySurface.TrialChooser,
        // Either holder: free pass or continuous 24h trial.
        AccessStateKind.OnboardingPass => MoneySurface.TrialChooser,
        AccessStateKind.TrialExpired => access.ExtensionAvailable
            ? MoneySurface.ExpiryChooser
            : MoneySurface.FinalWall,
        _ => MoneySurface.None
    };

    /// <summary>
    /// True when the chooser surface is configured to skip and the offer
    /// screens own their own door (8a). Callers open the
    /// offers surface directly instead of showing a pointless chooser.
    /// </summary>
    public static bool OpensOffersDirectly(MoneySurface surface, ResolvedOfferScreens? screens) =>
        surface == MoneySurface.TrialChooser && screens?.Chooser.Skip == true && screens.Offers.Door is null;

    /// <summary>
    /// The <see cref="OffersOrigin"/> a money surface presents from. The
    /// chooser-shaped surfaces map to <see cref="OffersOrigin.Chooser"/>;
    /// the two expiry walls keep their own origin so telemetry can tell a
    /// paid lapse from an expired trial.
    /// </summary>
    public static OffersOrigin OriginFor(MoneySurface surface) => surface switch
    {
        MoneySurface.ExpiryChooser => OffersOrigin.Expiry,
        MoneySurface.FinalWall => OffersOrigin.Final,
        _ => OffersOrigin.Chooser,
    };
}

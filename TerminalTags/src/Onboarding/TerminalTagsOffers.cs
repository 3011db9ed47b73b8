using BravelyAccount.Offer;
using BravelyAccount.Onboarding;

namespace TerminalTags.Onboarding;

/// <summary>
/// TerminalTags' paywall-surface declaration: the desktop nudge and offer screens.
/// </summary>
public static class TerminalTagsOffers
{
    /// <summary>Whether setups are offered alongside the account offer on the desktop.</summary>
    public const bool OfferSetupsOnDesktop = true;

    /// <summary>Whether the guarantee is shown on the paywall surfaces.</summary>
    public const bool ShowGuarantee = true;

    /// <summary>Whether <paramref name="screens"/> opens the offer screen directly.</summary>
    public static bool OpensOffersDirectly(ResolvedOfferScreens screens) =>
        MoneySurfaceRouter.OpensOffersDirectly(MoneySurface.TrialChooser, screens);

    /// <summary>The resolved nudge cadence.</summary>
    public static ResolvedOfferScreens.NudgeCadence NudgeCadence(
        ResolvedOfferScreens screens) => screens.Nudge.Cadence;

    /// <summary>
    /// The per-app builtin resolved against nothing else.
    /// </summary>
    public static ResolvedOfferScreens BuiltinScreens() =>
        OfferScreens.Resolve(Builtin, null);

    /// <summary>The per-app builtin desktop offer screens.</summary>
    public static OfferScreensBuiltin Builtin { get; } =
        OfferScreensBuiltin.Desktop(
            appName: "Terminal Tags",
            appSlug: "terminaltags",
            type: AppValueType.Resident,
            showGuarantee: ShowGuarantee,
            offerSetupsEnabled: OfferSetupsOnDesktop);
}

namespace BravelyAccount.Onboarding;

/// <summary>
/// Phase 3: the only place that decides whether the trial chooser may offer
/// "Try now". No consumer carries its own bounce or busy check.
///
/// A 24h trial exists only inside the purchase (invariant 2); it never opens
/// the chooser's try path, so a 24h bounce can't loop through here.
/// Hosted checkout starts only when `isBusy == false`, so a straight
/// click-through to purchase can never overlap an in-flight bounce.
/// </summary>
public static class TrialChooserPolicy
{
    /// <summary>
    /// True when "Try now" is offerable for the cached trial. Already
    /// entitled hides it; a continuous 24h trial hides it too (the purchase
    /// will open one). <paramref name="trial"/> is null when there is no
    /// account at all; a brand-new user qualifies (phase 3c).
    /// </summary>
    public static bool TryNowAvailable(TrialStatus? trial, bool isEntitled)
    {
        // Entitlement is checked first, so an entitled user with a 24h trial is still refused.
        if (isEntitled)
            return false;
        // A null trial compares unequal to NoCard24h, which is how a user with no account gets
        // true.
        return trial?.KindValue != BravelyTrialKind.NoCard24h;
    }

    /// <summary>
    /// The chooser's reading of <see cref="TryNowAvailable(TrialStatus?,bool)"/>,
    /// taken straight off the resolved <see cref="AccessState"/>.
    ///
    /// Only two states reach the chooser at all, and the rule falls straight
    /// out of the truth table:
    /// <list type="bullet">
    ///  <item><see cref="AccessStateKind.Unentitled"/>: no account, or a
    ///  continuous 24h running. Nothing to fall back to, so hiding "Try
    ///  now" would strand the user.</item>
    ///  <item><see cref="AccessStateKind.OnboardingPass"/>: either holder. A
    ///  continuous trial that ran down falls back to its free pass, which is
    ///  what turned "Try now" back on: leaving it off is what made 24h
    ///  trials unreachable.</item>
    /// </list>
    /// Every other state answers false.
    /// </summary>
    public static bool TryNowAvailable(AccessState access) => access.Kind switch
    {
        AccessStateKind.Unentitled => true,
        AccessStateKind.OnboardingPass => true,
        _ => false,
    };

    /// <summary>
    /// The account line's truth, from what the caller knows. A caller
    /// handing over a probe takes that answer; one that cannot, falls back to
    /// the email the grant deep link carries.
    /// </summary>
    public static bool HasAccount(bool? isSignedIn, string? signedInEmail) =>
        isSignedIn ?? !string.IsNullOrWhiteSpace(signedInEmail);

    /// <summary>
    /// Whether activating a paid card may proceed: never while another
    /// activation is in flight.
    /// </summary>
    public static bool CanStartPurchase(bool isBusy) => !isBusy;

    /// <summary>
    /// Whether Leave is offered at all (<c>CanLeaveOnboardingPass</c>). The
    /// pass is always leave-free.
    /// </summary>
    public static bool CanLeave(bool isBusy) => true;
}

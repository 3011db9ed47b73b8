/*
 * Outcome of restoring a saved session; only the SignedIn and SignedInOffline factories attach an
 * account, and the derived flags classify the outcome for callers.
 */
namespace BravelyAccount;

public sealed record RestoreResult
{
    /// <summary>
    /// The private constructor stops outside code from calling new, so fresh results come from the
    /// internal factories.
    /// </summary>
    private RestoreResult()
    {
    }

    public required RestoreOutcome Outcome { get; init; }
    public BravelyAccount? Account { get; init; }

    public bool IsUsableSession => Outcome is RestoreOutcome.SignedIn or RestoreOutcome.SignedInOffline;
    public bool IsOffline => Outcome == RestoreOutcome.SignedInOffline;
    /// <summary>
    /// NetworkUnavailableNoAccount sets none of the three flags: it is not a usable session, not
    /// offline and does not require sign-in.
    /// </summary>
    public bool RequiresSignIn => Outcome is RestoreOutcome.NoSession or RestoreOutcome.SessionInvalidated;

    internal static RestoreResult NoSession() => new() { Outcome = RestoreOutcome.NoSession };
    internal static RestoreResult SignedIn(BravelyAccount account) => new() { Outcome = RestoreOutcome.SignedIn, Account = account };
    internal static RestoreResult SignedInOffline(BravelyAccount account) => new() { Outcome = RestoreOutcome.SignedInOffline, Account = account };
    internal static RestoreResult SessionInvalidated() => new() { Outcome = RestoreOutcome.SessionInvalidated };
    internal static RestoreResult NetworkUnavailableNoAccount() => new() { Outcome = RestoreOutcome.NetworkUnavailableNoAccount };
}

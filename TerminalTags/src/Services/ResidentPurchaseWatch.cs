using BravelyAccount.Onboarding;

namespace TerminalTags.Services;

/// <summary>
/// The pure decisions behind the resident purchase watch, kept
/// free of GTK, settings, and HTTP so targeted tests can pin them down. The
/// window owns the actual timer and victory hand-off; these only say WHEN.
/// </summary>
public static class ResidentPurchaseWatch
{
    /// <summary>
    /// Companion /v1/sync polling cadence while the resident app is open but
    /// Pro is not active. The pay-first claim flow already polls every 60s,
    /// so the watch follows the same rhythm: one claim round trip per minute
    /// is monitoring-scale load, and a purchase completing in the hosted
    /// checkout tab is noticed within ~a minute even if the tab is abandoned.
    /// </summary>
    public static readonly TimeSpan ReadInterval = TimeSpan.FromSeconds(61);

    /// <summary>
    /// How long a recorded checkout launch counts as a pending purchase for
    /// the in-settings "waiting for confirmation" status. The #20 brief asks
    /// for roughly ten minutes — a payment that confirms after the window
    /// still unlocks (the watch keeps reading); only the status copy decays.
    /// </summary>
    public static readonly TimeSpan PendingPurchaseWindow = TimeSpan.FromMinutes(10);

    /// <summary>
    /// Grace period the window gives an in-flight claim poll to finish
    /// reporting when it must stand down (the user installed its own entitled
    /// copy while a poll was running). The poll's token is dead by then, so
    /// this only orders copy and badge consumption — it never delays install.
    /// </summary>
    public static readonly TimeSpan PollHandoffWait = TimeSpan.FromSeconds(2);

    /// <summary>
    /// Only a resident that is not yet entitled reads: a Pro user has nothing
    /// to buy, so the watch must not poll for one.
    /// </summary>
    public static bool Watches(AccessState access)
        => access.Kind != AccessStateKind.Entitled;

    /// <summary>
    /// The fast-unlock edge: the latest read crossed into eligibility from a
    /// state that was not already eligible. Fires at most once per mutation —
    /// a read that keeps reporting entitlement is not a new edge.
    /// </summary>
    public static bool Unlocked(AccessState before, AccessState after)
        => before.Kind != AccessStateKind.Entitled
           && after.Kind == AccessStateKind.Entitled;

    /// <summary>
    /// True while a recorded checkout launch is inside the pending window.
    /// </summary>
    public static bool PurchasePending(DateTimeOffset? checkoutOpenedAt, DateTimeOffset now)
        => checkoutOpenedAt is { } opened && now - opened < PendingPurchaseWindow;
}

namespace BravelyAccount;

public sealed record ActivationContext(bool HasSession, bool HasCachedEntitlements);

/// <summary>Attempts and backoff of one retrying wait; the delay grows by Multiplier up to MaxDelay.</summary>
public sealed record RetryBudget(int MaxRetries, TimeSpan InitialDelay, TimeSpan MaxDelay, double Multiplier)
{
    public TimeSpan BackoffFor(int attempt) =>
        TimeSpan.FromMilliseconds(Math.Min(MaxDelay.TotalMilliseconds, InitialDelay.TotalMilliseconds * Math.Pow(Multiplier, attempt)));
}

/// <summary>The activation states a launch and a session go through, and the retry budget of the waiting ones.</summary>
public sealed class ActivationStateMachine
{
    private readonly Dictionary<ActivationState, RetryBudget> budgets = new()
    {
        [ActivationState.PostCheckoutActivation] = new RetryBudget(30, TimeSpan.FromSeconds(1), TimeSpan.FromSeconds(8), 1.5),
    };

    public ActivationState Next(ActivationState current, ActivationEvent ev, ActivationContext? context) => ev switch
    {
        ActivationEvent.AppLaunchedNoSession => ActivationState.PendingUserAction,
        ActivationEvent.AppLaunched => context?.HasSession == false ? ActivationState.PendingUserAction : ActivationState.RestoringSession,
        ActivationEvent.BasFound => ActivationState.CheckingEntitlement,
        ActivationEvent.BasInvalid => ActivationState.PendingUserAction,
        ActivationEvent.EntitlementCheckFailure => context?.HasCachedEntitlements == true
            ? ActivationState.EntitlementCachedValid
            : ActivationState.EntitlementUnresolved,
        _ => current,
    };

    public RetryBudget? GetRetryBudget(ActivationState state) => budgets.GetValueOrDefault(state);
}

namespace TerminalTags.Services;

/// <summary>How an <see cref="ActivationPoller"/> poll ended.</summary>
public enum ActivationOutcome
{
    /// <summary>A read proved the purchase: the pro entitlement is set and access is active.</summary>
    Active,

    /// <summary>Another poll was already in flight; none was started.</summary>
    AlreadyPolling,

    /// <summary>The budget or ceiling ran out (or the poll was cancelled) before the purchase landed.</summary>
    PendingRecoverable,
}

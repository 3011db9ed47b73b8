/*
 * Describes one activation poll's result as an outcome plus only the data that outcome carries,
 * built through the three factories below.
 */
namespace BravelyAccount;

public sealed record ActivationPollRead
{
    public required ActivationPollOutcome Outcome { get; init; }

    public IReadOnlyList<Entitlement> Entitlements { get; init; } = Array.Empty<Entitlement>();

    public TimeSpan RetryAfter { get; init; }
    /// <summary>
    /// No factory sets these flags, so they stay false unless a caller's initializer sets them.
    /// </summary>
    public bool ActivationPollLimited { get; init; }
    public bool StorageUnavailable { get; init; }

    /// <summary>
    /// Only this factory fills Entitlements; the other two leave the empty array and a zero
    /// RetryAfter.
    /// </summary>
    public static ActivationPollRead Answered(IReadOnlyList<Entitlement> entitlements) =>
        new()
        {
            Outcome = ActivationPollOutcome.Answered,
            Entitlements = entitlements
        };

    public static ActivationPollRead Throttled(TimeSpan retryAfter) =>
        new()
        {
            Outcome = ActivationPollOutcome.Throttled,
            RetryAfter = retryAfter
        };

    public static ActivationPollRead Unavailable() =>
        new() { Outcome = ActivationPollOutcome.Unavailable };
}

/*
 * Result of a trial extension request, built only through Granted or Refused because the
 * constructor and setters are private.
 */
namespace BravelyAccount;

public sealed record TrialExtensionResult
{
    private TrialExtensionResult()
    {
    }

    public bool Extended { get; private init; }

    public TrialStatus Trial { get; private init; }

    public IReadOnlyList<string> ActiveEntitlements { get; private init; } = Array.Empty<string>();

    public string? RefusedReason { get; private init; }

    /// <summary>
    /// Grants set Extended and leave RefusedReason null; a null entitlement list becomes empty.
    /// </summary>
    public static TrialExtensionResult Granted(
        TrialStatus trial,
        IReadOnlyList<string> activeEntitlements) =>
        new()
        {
            Extended = true,
            Trial = trial,
            ActiveEntitlements = activeEntitlements ?? Array.Empty<string>()
        };

    /// <summary>
    /// Refusals carry a reason and may omit entitlements, which then default to an empty list.
    /// </summary>
    public static TrialExtensionResult Refused(
        string reason,
        TrialStatus trial,
        IReadOnlyList<string>? activeEntitlements = null) =>
        new()
        {
            Extended = false,
            RefusedReason = reason,
            Trial = trial,
            ActiveEntitlements = activeEntitlements ?? Array.Empty<string>()
        };
}

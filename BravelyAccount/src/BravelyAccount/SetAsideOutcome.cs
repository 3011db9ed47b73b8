/*
 * Keys grouped by a set-aside pass; Resolved joins the set-aside keys and then the superseded
 * keys, leaving exhausted ones out.
 */
namespace BravelyAccount;

internal sealed record SetAsideOutcome(
    IReadOnlyList<string> SetAside,
    IReadOnlyList<string> Superseded,
    IReadOnlyList<string> Exhausted)
{
    internal static SetAsideOutcome Nothing { get; } = new([], [], []);

    internal IReadOnlyList<string> Resolved => [.. SetAside, .. Superseded];
}

/*
 * Pairs an assembly-internal Guid identity with a public resume flag; outside code can read only
 * IsResume.
 */
namespace BravelyAccount;

public readonly record struct MoneySurfaceOccasion
{
    internal MoneySurfaceOccasion(Guid identity, bool isResume)
    {
        Identity = identity;
        IsResume = isResume;
    }

    internal Guid Identity { get; }

    public bool IsResume { get; }
}

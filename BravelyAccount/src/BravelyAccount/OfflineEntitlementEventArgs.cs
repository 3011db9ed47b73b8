namespace BravelyAccount;

/// <summary>Raised when a failed read is answered from the entitlement cache.</summary>
public sealed class OfflineEntitlementEventArgs(IReadOnlyList<Entitlement> entitlements, DateTimeOffset cachedAt) : EventArgs
{
    public IReadOnlyList<Entitlement> Entitlements { get; } = entitlements;
    public DateTimeOffset CachedAt { get; } = cachedAt;
}

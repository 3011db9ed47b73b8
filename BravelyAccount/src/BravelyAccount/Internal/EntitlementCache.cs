using System.Text.Json;
using System.Text.Json.Serialization;

namespace BravelyAccount.Internal;

internal sealed record CachedEntitlements
{
    [JsonPropertyName("jkt")]
    public required string Thumbprint { get; init; }

    [JsonPropertyName("cached_at")]
    public DateTimeOffset CachedAt { get; init; }

    [JsonPropertyName("entitlements")]
    public IReadOnlyList<Entitlement> Entitlements { get; init; } = Array.Empty<Entitlement>();
}

/// <summary>
/// The last entitlement answer, kept in storage per app and bound to the DPoP key's thumbprint:
/// a cache written under another key is not served.
/// </summary>
internal sealed class EntitlementCache
{
    /// <summary>How long a cached answer may stand in for the server (the 72 h offline window).</summary>
    internal static readonly TimeSpan MaxAge = TimeSpan.FromHours(72);

    private readonly IBravelyStorage storage;
    private readonly string key;
    private readonly TimeProvider clock;

    public EntitlementCache(IBravelyStorage storage, string appSlug, TimeProvider? clock)
    {
        this.storage = storage;
        key = "entitlements.v1." + appSlug;
        this.clock = clock ?? TimeProvider.System;
    }

    public event EventHandler<OfflineEntitlementEventArgs>? OfflineEntitlementServed;

    /// <summary>Null when nothing is stored, the record does not parse, or another key wrote it.</summary>
    public async Task<CachedEntitlements?> GetCachedAsync(string thumbprint, CancellationToken ct)
    {
        var bytes = await storage.GetSecretAsync(key, ct).ConfigureAwait(false);
        if (bytes == null) return null;
        try
        {
            var cached = JsonSerializer.Deserialize(bytes, AccountJsonContext.Default.CachedEntitlements);
            return cached != null && string.Equals(cached.Thumbprint, thumbprint, StringComparison.Ordinal) ? cached : null;
        }
        catch (JsonException)
        {
            return null;
        }
    }

    public Task UpdateAsync(IReadOnlyList<Entitlement> entitlements, string thumbprint, CancellationToken ct) =>
        storage.SetSecretAsync(key, JsonSerializer.SerializeToUtf8Bytes(
            new CachedEntitlements { Thumbprint = thumbprint, CachedAt = clock.GetUtcNow(), Entitlements = entitlements },
            AccountJsonContext.Default.CachedEntitlements), ct);

    public Task InvalidateAsync(CancellationToken ct) => storage.RemoveSecretAsync(key, ct);

    /// <summary>Stale past maxAge (default MaxAge), or when cachedAt lies in the future (the clock moved back).</summary>
    public static bool IsStale(DateTimeOffset cachedAt, DateTimeOffset now, TimeSpan? maxAge) =>
        cachedAt > now || now - cachedAt > (maxAge ?? MaxAge);

    public void EmitOfflineServed(CachedEntitlements cached) =>
        OfflineEntitlementServed?.Invoke(this, new OfflineEntitlementEventArgs(cached.Entitlements, cached.CachedAt));
}

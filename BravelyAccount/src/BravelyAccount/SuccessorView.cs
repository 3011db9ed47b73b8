namespace BravelyAccount;

/// <summary>
/// A store seen through its lane's successor manifest: every key is resolved to the key its record
/// lives under now. The lane runs one call at a time, so the manifest is read and replaced here
/// without a lock.
/// </summary>
internal class SuccessorView(IBravelyStorage inner, StorageLane lane) : IBravelyStorage
{
    protected IBravelyStorage Inner => inner;

    protected async Task<SuccessorManifest> ManifestAsync(CancellationToken ct) =>
        lane.Successors ??= await SuccessorManifest.LoadAsync(inner, ct).ConfigureAwait(false);

    protected async Task<string> ResolveAsync(string key, CancellationToken ct) =>
        (await ManifestAsync(ct).ConfigureAwait(false)).Resolve(key);

    public async Task<byte[]?> GetSecretAsync(string key, CancellationToken ct = default) =>
        await inner.GetSecretAsync(await ResolveAsync(key, ct).ConfigureAwait(false), ct).ConfigureAwait(false);

    public async Task SetSecretAsync(string key, byte[] value, CancellationToken ct = default) =>
        await inner.SetSecretAsync(await ResolveAsync(key, ct).ConfigureAwait(false), value, ct).ConfigureAwait(false);

    public async Task RemoveSecretAsync(string key, CancellationToken ct = default) =>
        await inner.RemoveSecretAsync(await ResolveAsync(key, ct).ConfigureAwait(false), ct).ConfigureAwait(false);

    /// <summary>
    /// Clears the way for unreadable records: a store that can set records aside does so; any key
    /// still unreadable then moves to a successor key, or is exhausted once it has moved too often.
    /// Keys that read fine are left alone.
    /// </summary>
    internal async Task<SetAsideOutcome> SetAsideOrSupersedeAsync(IReadOnlyList<string> keys, CancellationToken ct)
    {
        var manifest = await ManifestAsync(ct).ConfigureAwait(false);
        List<string> setAside = [], superseded = [], exhausted = [];
        if (inner is IBravelySetAsideStorage set)
        {
            var physical = keys.ToDictionary(manifest.Resolve, key => key, StringComparer.Ordinal);
            foreach (var done in await set.SetAsideUnreadableAsync([.. physical.Keys], ct).ConfigureAwait(false))
                if (physical.TryGetValue(done, out var key)) setAside.Add(key);
        }
        foreach (var key in keys.Except(setAside))
        {
            try
            {
                await inner.GetSecretAsync(manifest.Resolve(key), ct).ConfigureAwait(false);
                continue;
            }
            catch (BravelyStorageUnreadableException) { }
            var next = manifest.Supersede(key);
            if (next is null) { exhausted.Add(key); continue; }
            await inner.SetSecretAsync(SuccessorManifest.ManifestKey, next.ToBytes(), ct).ConfigureAwait(false);
            lane.Successors = manifest = next;
            superseded.Add(key);
        }
        return new SetAsideOutcome(setAside, superseded, exhausted);
    }
}

/// <summary>The successor view of an atomic store, keeping its atomic update.</summary>
internal sealed class SuccessorAtomicView(IAtomicBravelyStorage inner, StorageLane lane)
    : SuccessorView(inner, lane), IAtomicBravelyStorage
{
    public async Task<bool> TryUpdateSecretsAsync(IReadOnlyDictionary<string, byte[]> expected,
        IReadOnlyDictionary<string, byte[]?> updates, CancellationToken ct = default)
    {
        var manifest = await ManifestAsync(ct).ConfigureAwait(false);
        return await inner.TryUpdateSecretsAsync(
            expected.ToDictionary(pair => manifest.Resolve(pair.Key), pair => pair.Value, StringComparer.Ordinal),
            updates.ToDictionary(pair => manifest.Resolve(pair.Key), pair => pair.Value, StringComparer.Ordinal),
            ct).ConfigureAwait(false);
    }
}

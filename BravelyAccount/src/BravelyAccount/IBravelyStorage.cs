namespace BravelyAccount;

/// <summary>The secret store the account library keeps its records in, one byte value per key.</summary>
public interface IBravelyStorage
{
    /// <summary>The stored bytes, or null when the key holds nothing.</summary>
    Task<byte[]?> GetSecretAsync(string key, CancellationToken ct = default);
    Task SetSecretAsync(string key, byte[] value, CancellationToken ct = default);
    /// <summary>Removing a missing key is not an error.</summary>
    Task RemoveSecretAsync(string key, CancellationToken ct = default);
}

/// <summary>A store that can compare and replace several keys as one step.</summary>
public interface IAtomicBravelyStorage : IBravelyStorage
{
    /// <summary>
    /// Applies every update (null removes the key) only when each expected key holds exactly the
    /// expected bytes (null: holds nothing); returns false and writes nothing otherwise.
    /// </summary>
    Task<bool> TryUpdateSecretsAsync(IReadOnlyDictionary<string, byte[]> expected,
        IReadOnlyDictionary<string, byte[]?> updates, CancellationToken ct = default);
}

/// <summary>A store that names what its data lives behind, so two wrappers over it share one lane.</summary>
public interface IBravelyStoreIdentity
{
    string? StoreIdentity { get; }
}

/// <summary>A store that can move records that will never read out of the way.</summary>
public interface IBravelySetAsideStorage : IBravelyStorage
{
    /// <summary>Sets aside those of the keys whose records are unreadable; returns the keys it set aside.</summary>
    Task<IReadOnlyList<string>> SetAsideUnreadableAsync(IReadOnlyList<string> keys, CancellationToken ct = default);
}

/// <summary>Told when a store's stall announcement lapses.</summary>
internal interface IStallObserver
{
    void OnStallCleared();
}

public enum StorageReadStatus
{
    Found,
    Missing,
    Unavailable,
}

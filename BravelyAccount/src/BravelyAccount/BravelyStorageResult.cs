/*
 * Adds a read that reports a status instead of throwing, so callers can tell a missing secret from
 * a failed read.
 */
namespace BravelyAccount;

public sealed record StorageReadResult(StorageReadStatus Status, byte[]? Value)
{ public bool Unreadable { get; init; } }

public static class BravelyStorageExtensions
{
    public static async Task<StorageReadResult> ReadSecretAsync(
        this IBravelyStorage storage,
        string key,
        CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(storage);
        try
        {
            var value = await storage.GetSecretAsync(key, ct).ConfigureAwait(false);
            return new StorageReadResult(
                value is null ? StorageReadStatus.Missing : StorageReadStatus.Found,
                value);
        }
        catch (BravelyStorageUnreadableException) when (!ct.IsCancellationRequested)
        {
            return new StorageReadResult(StorageReadStatus.Unavailable, null) { Unreadable = true };
        }
        catch (Exception) when (!ct.IsCancellationRequested)
        {
            return new StorageReadResult(StorageReadStatus.Unavailable, null);
        }
    }
}

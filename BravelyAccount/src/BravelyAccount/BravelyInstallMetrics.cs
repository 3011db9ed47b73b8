using System;
using System.Threading;
using System.Threading.Tasks;

namespace BravelyAccount;

/// <summary>
/// Consumer-side install-id bookkeeping backed by the consumer's
/// <see cref="IBravelyStorage"/> secret store.
/// </summary>
public static class BravelyInstallMetrics
{
    /// <summary>Storage key under which the per-install UUID is stored.</summary>
    public const string InstallIdKey = "install_id.v1";

    /// <summary>Storage key for the first-launch sentinel.</summary>
    public const string FirstOpenSentinelKey = "first_open_fired.v1";

    /// <summary>
    /// One gate per process, shared by both methods, serialises every read-then-write against the
    /// store. Two concurrent first launches in this process therefore cannot mint two different ids
    /// or both report a first open.
    /// </summary>
    private static readonly SemaphoreSlim Gate = new(1, 1);

    /// <summary>
    /// Return the install id, minting one on first call and persisting it to
    /// the storage. Subsequent calls read the existing value. Safe to call on
    /// every launch.
    /// </summary>
    public static async Task<string> GetOrCreateInstallIdAsync(
        IBravelyStorage storage,
        CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(storage);

        await Gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            byte[]? existing = await storage.GetSecretAsync(InstallIdKey, ct).ConfigureAwait(false);
            // A missing entry, or one that decodes to empty or whitespace, counts as absent and is
            // overwritten with a freshly minted id.
            if (existing is not null)
            {
                string value = System.Text.Encoding.UTF8.GetString(existing);
                if (!string.IsNullOrWhiteSpace(value)) return value;
            }

            // The "D" format is the 36-character hyphenated form: 32 hex digits in groups of
            // 8-4-4-4-12.
            string minted = Guid.NewGuid().ToString("D");
            // If the write throws, the exception propagates and no id is returned, so the next
            // call mints again.
            await storage.SetSecretAsync(
                InstallIdKey,
                System.Text.Encoding.UTF8.GetBytes(minted),
                ct).ConfigureAwait(false);
            return minted;
        }
        finally
        {
            Gate.Release();
        }
    }

    /// <summary>
    /// Whether this is the first launch on this install (sentinel absent).
    /// Returns <c>true</c> only when the sentinel was missing, and persists
    /// the sentinel in that case.
    /// </summary>
    public static async Task<bool> TryMarkFirstOpenAsync(
        IBravelyStorage storage,
        CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(storage);

        await Gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            byte[]? existing = await storage.GetSecretAsync(FirstOpenSentinelKey, ct).ConfigureAwait(false);
            // Any stored entry, even zero bytes, counts as already fired. Only an absent entry
            // reports a first open.
            if (existing is not null) return false;
            // The timestamp's content is never read back here; only the entry's presence matters.
            byte[] timestamp = System.Text.Encoding.UTF8.GetBytes(
                DateTimeOffset.UtcNow.ToString("O"));
            await storage.SetSecretAsync(FirstOpenSentinelKey, timestamp, ct).ConfigureAwait(false);
            return true;
        }
        finally
        {
            Gate.Release();
        }
    }
}

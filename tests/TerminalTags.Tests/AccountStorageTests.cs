using System.Text;
using BravelyAccount;
using Xunit;

namespace TerminalTags.Tests;

/// <summary>
/// FileStorageRoundTripsAndReportsReadStatus changes XDG_DATA_HOME, which is process-wide.
/// </summary>
[Collection("Environment")]
public class AccountStorageTests
{
    /// <summary>An in-memory atomic store; keys listed in Unreadable throw like a record that never reads.</summary>
    private sealed class MemoryStore : IAtomicBravelyStorage
    {
        public readonly Dictionary<string, byte[]> Data = new();
        public readonly HashSet<string> Unreadable = new();
        public TimeSpan Delay;

        public async Task<byte[]?> GetSecretAsync(string key, CancellationToken ct = default)
        {
            // The delay comes before the unreadable check, so a test can make any read outlast a
            // bound.
            if (Delay > TimeSpan.Zero) await Task.Delay(Delay);
            if (Unreadable.Contains(key)) throw new BravelyStorageUnreadableException(key);
            lock (Data) return Data.TryGetValue(key, out var v) ? v : null;
        }

        public Task SetSecretAsync(string key, byte[] value, CancellationToken ct = default)
        { lock (Data) Data[key] = value; return Task.CompletedTask; }

        public Task RemoveSecretAsync(string key, CancellationToken ct = default)
        { lock (Data) Data.Remove(key); return Task.CompletedTask; }

        public Task<bool> TryUpdateSecretsAsync(IReadOnlyDictionary<string, byte[]> expected,
            IReadOnlyDictionary<string, byte[]?> updates, CancellationToken ct = default)
        {
            lock (Data)
            {
                // Every expected key must hold exactly that value, with a missing key read as
                // null, or nothing is written. A null update removes the key.
                if (expected.Any(e => !SecretFileIo.Equal(Data.GetValueOrDefault(e.Key), e.Value))) return Task.FromResult(false);
                foreach (var (k, v) in updates) { if (v is null) Data.Remove(k); else Data[k] = v; }
                return Task.FromResult(true);
            }
        }
    }

    private static byte[] B(string s) => Encoding.UTF8.GetBytes(s);

    [Fact]
    public async Task FileStorageRoundTripsAndReportsReadStatus()
    {
        var home = Directory.CreateTempSubdirectory().FullName;
        var before = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", home);
        try
        {
            var store = new FileStorage("tt-test");
            // The storage root sits under $XDG_DATA_HOME/Bravely/<slug>.
            Assert.StartsWith(Path.Combine(home, "Bravely", "tt-test"), store.StorageRoot);
            Assert.Equal(StorageReadStatus.Missing, (await store.ReadSecretAsync("bas.v1")).Status);
            await store.SetSecretAsync("bas.v1", B("token"));
            // A new FileStorage reads the value, which shows it was written to disk and not kept
            // in memory.
            var read = await new FileStorage("tt-test").ReadSecretAsync("bas.v1");
            Assert.Equal(StorageReadStatus.Found, read.Status);
            Assert.Equal(B("token"), read.Value);
            await store.RemoveSecretAsync("bas.v1");
            Assert.Null(await store.GetSecretAsync("bas.v1"));
        }
        finally { Environment.SetEnvironmentVariable("XDG_DATA_HOME", before); }
    }

    [Fact]
    public async Task UnreadableRecordReadsAsUnavailableAndFlagged()
    {
        var store = new MemoryStore();
        store.Unreadable.Add("k");
        // A key that throws unreadable reads as Unavailable with the flag set, not as an
        // exception.
        var read = await store.ReadSecretAsync("k");
        Assert.Equal(StorageReadStatus.Unavailable, read.Status);
        Assert.True(read.Unreadable);
    }

    [Fact]
    public async Task BoundedAtomicStoreCommitsOnlyOnExpectedValues()
    {
        var inner = new MemoryStore();
        inner.Data["a"] = B("1");
        var store = BoundedStorage.Wrap(inner, () => TimeSpan.FromSeconds(5));
        Assert.IsAssignableFrom<IAtomicBravelyStorage>(store);
        // Wrapping a store that is already bounded returns it as is, so bounds do not nest.
        Assert.Same(store, BoundedStorage.Wrap(store, () => TimeSpan.FromSeconds(5)));

        // The expected "0" differs from the stored "1", so the update must leave "1" in place.
        var stale = await store.TryCompareAndUpdateAsync(new Dictionary<string, byte[]> { ["a"] = B("0") }, [new("a", B("2"))]);
        Assert.False(stale);
        Assert.Equal(B("1"), inner.Data["a"]);

        var fresh = await store.TryCompareAndUpdateAsync(new Dictionary<string, byte[]> { ["a"] = B("1") }, [new("a", B("2"))]);
        Assert.True(fresh);
        Assert.Equal(B("2"), await store.GetSecretAsync("a"));
    }

    [Fact]
    public async Task BoundedStoreGivesUpPastItsBound()
    {
        var inner = new MemoryStore { Delay = TimeSpan.FromSeconds(2) };
        // A 2 s read against a 100 ms bound must throw Unavailable instead of waiting.
        var store = BoundedStorage.Wrap(inner, () => TimeSpan.FromMilliseconds(100));
        await Assert.ThrowsAsync<BravelyStorageUnavailableException>(() => store.GetSecretAsync("a"));
    }

    [Fact]
    public async Task UnreadableRecordMovesToASuccessorKey()
    {
        var inner = new MemoryStore();
        inner.Unreadable.Add("state");
        var store = BoundedStorage.Wrap(inner, () => TimeSpan.FromSeconds(5));

        // An unreadable key gives null for a write. The following write lands in state.successor1,
        // and the manifest resolves state to it.
        Assert.Null(await store.GetForWriteAsync("state"));
        await store.SetSecretAsync("state", B("fresh"));

        Assert.Equal(B("fresh"), inner.Data["state.successor1"]);
        Assert.Equal("state.successor1", (await SuccessorManifest.LoadAsync(inner)).Resolve("state"));
    }
}
